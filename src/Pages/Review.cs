/*
 * Shows a final summary of an accountant being edited and lets the user go back or activate it.
 * OnParametersSetAsync loads the accountant for the route Id and redirects away when none is found
 * or when its edit step comes before Review. BuildRenderTree renders nothing until that field is
 * set. The summary lists the name, the address for the selected blockchain kind, the accountant
 * page path and the encoded task summaries. Next marks the accountant active when it is at the
 * Review step, saves it through Save and then opens its accountant page.
 */
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Welrodex.Model;
using Welrodex.Lib.Helpers;
using Welrodex.Ada.App.Model;
using Welrodex.Ada.Client.Lib.Helpers;
using Welrodex.Ada.Client.Lib.Shared;
using Microsoft.AspNetCore.Components.Authorization;

namespace Welrodex.Ada.Client.Lib.Pages;

[Authorize]
[Route("/review/{Id?}")]
public class Review : ComponentBase
{
    /// <summary>
    /// Scope attribute put on every element built here so the component's isolated styles apply;
    /// the static markup strings carry the same attribute inline.
    /// </summary>
    private const string CssScope = "b-o4z6vz7j5d";

    [Inject] private IClipboardService Clipboard { get; set; } = default!;
    [Inject] private IJSRuntime JsRunTime { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;
    [Inject] private MnemonicServiceClient Mnemonics { get; set; } = default!;

    [Inject] private AccountServiceClient Client { get; set; } = default!;
    private Accountant? _accountant;

    [Parameter]
    public string? Id { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing renders until OnParametersSetAsync has loaded an accountant, so the code below
        // can dereference it without checks.
        if (_accountant == null)
        {
            return;
        }

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, CssScope);
        // OpenScoped consumes three sequence numbers, so the next call starts three higher: 2 for
        // the div, 3 for its class, 4 for the scope, then the markup at 5.
        OpenScoped(builder, 2, "div", "row");
        builder.AddMarkupContent(5, "<div class=\"col col-6\" b-o4z6vz7j5d><h1 b-o4z6vz7j5d>Almost finished!</h1></div>\r\n\t\t");
        OpenScoped(builder, 6, "div", "col col-6 right");
        builder.OpenComponent<EditorSteps>(9);
        builder.AddAttribute(10, "Accountant", _accountant);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n\t\t");
        builder.AddMarkupContent(12, "<div class=\"row\" b-o4z6vz7j5d><div class=\"col col-12\" b-o4z6vz7j5d><div class=\"frame111-frame127\" b-o4z6vz7j5d><img src=\"_content/Welrodex.Ada.Client.Lib/assets/icon_info.svg\" alt=\"24generalinfo2761953\" class=\"frame111-image24generalinfo\" b-o4z6vz7j5d>\r\n\t\t\t\t\t<span class=\"frame111-text10 smsm-Regular\" b-o4z6vz7j5d>\r\n\t\t\t\t\t\tBy clicking Finish you agree to Terms of Ada. Ada is a work in progress and gives no warranty of any kind in terms of data security, correctness and output. That said, Ada source code is publicly available and audits of smart contracts are ongoing - we aim to provide a secure and trustworthy service.\r\n\t\t\t\t\t</span></div></div></div>\r\n\t\t");
        builder.AddMarkupContent(13, "<div class=\"col col-12\" b-o4z6vz7j5d><h2 b-o4z6vz7j5d>Summary</h2></div>\r\n\t\t");

        builder.AddMarkupContent(14, "<div class=\"col col-6\" b-o4z6vz7j5d><h3 b-o4z6vz7j5d>Nickname</h3></div>\r\n\t\t");
        OpenScoped(builder, 15, "div", "col col-6");
        builder.AddContent(18, _accountant.Name);
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n\t\t");

        builder.AddMarkupContent(20, "<div class=\"col col-6\" b-o4z6vz7j5d><h3 b-o4z6vz7j5d>Invoice workflow contract</h3></div>\r\n\t\t");
        OpenScoped(builder, 21, "div", "col col-6");
        builder.AddContent(24, _accountant.GetAddress(_accountant.SelectedBlockchainKind));
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n\t\t");

        builder.AddMarkupContent(26, "<div class=\"col col-6\" b-o4z6vz7j5d><h3 b-o4z6vz7j5d>Url</h3></div>\r\n\t\t");
        OpenScoped(builder, 27, "div", "col col-6");
        builder.AddMarkupContent(30, "\r\n\t\t\thttp://app.example/accountant/");
        builder.AddContent(31, _accountant.Id);
        builder.CloseElement();
        builder.AddMarkupContent(32, "\r\n\t\t");

        builder.AddMarkupContent(33, "<div class=\"col col-6\" b-o4z6vz7j5d><h3 b-o4z6vz7j5d>Automations</h3></div>\r\n\t\t");
        OpenScoped(builder, 34, "div", "col col-6");
        // Each summary is HTML-encoded before joining, so only the separators stay raw markup;
        // summaries "a<b" and "c" become "a&lt;b<br/>c".
        builder.AddContent(37, (MarkupString)string.Join("<br/>", _accountant.Tasks.Select(task => WebUtility.HtmlEncode(task.GetSummary()))));
        builder.CloseElement();

        // These two closes end the row div opened at sequence 2 and the outer section opened at 0.
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n\r\n");

        OpenScoped(builder, 39, "section", "footer");
        OpenScoped(builder, 42, "div", "row");
        OpenScoped(builder, 45, "div", "col col-6");
        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "class", "btnSecondary likeAButton");
        builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        builder.AddAttribute(51, CssScope);
        builder.AddContent(52, "Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(53, "\r\n\t\t");
        OpenScoped(builder, 54, "div", "col col-6 right");
        builder.OpenElement(57, "button");
        builder.AddAttribute(58, "class", "btnPrimary likeAButton");
        builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
        builder.AddAttribute(60, CssScope);
        builder.AddContent(61, "Activate accountant");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Opens an element with a class and the scope attribute at sequence, sequence + 1 and sequence
    /// + 2; the caller must close the element and must not reuse the two following numbers.
    /// </summary>
    private static void OpenScoped(RenderTreeBuilder builder, int sequence, string element, string cssClass)
    {
        builder.OpenElement(sequence, element);
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddAttribute(sequence + 2, CssScope);
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        // Blazor awaits the initialization task before calling OnParametersSetAsync, so this
        // finishes before the accountant is fetched.
        await AuthenticationStateProvider.Authenticate();
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();


        // The fetch happens again only when the Id changes, so a later parameter change with a
        // different Id shows that accountant.
        if (!string.IsNullOrWhiteSpace(Id) && _accountant?.Id != Id)
        {
            _accountant = await Client.GetAccountantById(Id);
        }

        // Reached when the Id is blank on first load or the client returned no accountant; the
        // user is sent to the root path.
        if (_accountant == null)
        {
            //redirect
            NavigationManager.NavigateTo("/");
            return;
        }

        // The enum comparison relies on step order: any step before Review hands the accountant to
        // a NavigateTo overload instead of staying on the review.
        if (_accountant!.EditStep < AccountantEditStep.Review)
        {
            NavigationManager.NavigateTo(_accountant);
        }
    }

    private void Back()
    {
        // Returns to the automation page of the same accountant without saving anything.
        NavigationManager.NavigateTo($"/automation/{_accountant!.Id}");
    }

    private async Task Save()
    {
        await Client.SaveAccountant(_accountant);

        // Only when the route had no Id does saving move to the review route that carries the
        // accountant's Id.
        if (string.IsNullOrWhiteSpace(Id))
        {
            NavigationManager.NavigateTo($"/review/{_accountant!.Id}");
        }
    }

    private async Task Next()
    {
        // Activation fields are set only at the Review step; at any other step the accountant is
        // saved as it is.
        if (_accountant!.EditStep == AccountantEditStep.Review)
        {
            _accountant!.IsActive = true;
            _accountant!.ActivatedAt = DateTimeOffset.Now;
        }

        // Save is awaited before navigating, so the activation is stored before the accountant
        // page loads.
        await Save();
        NavigationManager.NavigateTo($"/accountant/{_accountant!.Id}");
    }
}
