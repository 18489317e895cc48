/*
 * Shows the login state inside an AuthorizeView. Signed-out users get a login link, and signed-in
 * users get their name, an initial avatar and a log-out menu. Clicking the avatar frame flips
 * collapseLoginMenu, which adds or removes the collapse class on that menu; the event callback
 * re-renders the component so the change shows. The log-out button records the sign-out state and
 * then navigates to the logout route.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;

namespace Welrodex.Ada.Client.Lib.Shared;

public class LoginDisplay : ComponentBase
{
    /// <summary>
    /// Starts true, so the menu renders collapsed until the first click.
    /// </summary>
    private bool collapseLoginMenu = true;

    [Inject] private SignOutSessionStateManager SignOutManager { get; set; } = default!;

    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// When the menu is open this is null, and the class becomes "loginMenu " with a trailing
    /// space.
    /// </summary>
    private string? LoginMenuCssClass => collapseLoginMenu ? "collapse" : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthorizeView>(0);
        builder.AddAttribute(1, "Authorized",
            (RenderFragment<AuthenticationState>)(context => authorizedBuilder => BuildAuthorized(authorizedBuilder, context)));
        builder.AddAttribute(2, "NotAuthorized",
            (RenderFragment<AuthenticationState>)(context => notAuthorizedBuilder =>
                notAuthorizedBuilder.AddMarkupContent(0, "<a href=\"authentication/login\">Log in</a>")));
        builder.CloseComponent();
    }

    private void BuildAuthorized(RenderTreeBuilder builder, AuthenticationState context)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "createnew-frame2");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "createnew-text02 smsm-Regular onlyBig");
        builder.AddContent(4, context.User.Identity?.Name);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "createnew-frame1");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLoginInfo));
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "createnew-avatar");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "createnew-text03 xsxs-Caption");
        // Shows the first character of the user name in upper case; a null name yields no text.
        builder.AddContent(12, context.User.Identity?.Name?[0].ToString().ToUpper());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "<img src=\"_content/Welrodex.Ada.Client.Lib/assets/icon_arrowdown.svg\" alt=\"16arrowsmdownI26940392662155\" class=\"createnew-image16arrowsmdown\">");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "loginMenu " + LoginMenuCssClass);
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "nav-link btn btn-link");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginSignOut));
        builder.AddContent(19, "Log out");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void OpenLoginInfo()
    {
        collapseLoginMenu = !collapseLoginMenu;
    }

    private async Task BeginSignOut(MouseEventArgs args)
    {
        // Setting the sign-out state must come before the navigation, because the authentication
        // library's logout page checks for it before signing out.
        await SignOutManager.SetSignOutState();

        Navigation.NavigateTo("authentication/logout");
    }
}
