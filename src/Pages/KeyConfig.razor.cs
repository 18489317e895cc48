/*
 * Renders a four-step key setup wizard for the accountant named by the route Id: show a newly
 * generated recovery phrase, confirm one of its words, set a password, and a finished state.
 * BuildRenderTree draws a shared header and then the one step chosen by Process, building elements
 * through OpenScoped, AddButton and AddInput, each of which uses a fixed range of sequence
 * numbers. Button callbacks move Process forward or back. SetPassword stores the password, derives
 * the public key, saves the accountant and goes on to the contacts page. Nothing renders until
 * OnParametersSetAsync has loaded the accountant.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Welrodex.Ada.App.Model;
using Welrodex.Ada.Client.Lib.Helpers;
using Welrodex.Ada.Client.Lib.Shared;
using Welrodex.Cryptography;
using Welrodex.Lib.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;

namespace Welrodex.Ada.Client.Lib.Pages;

[Authorize]
[Route("/keyconfig/{Id?}")]
public class KeyConfig : ComponentBase
{
	[Inject] private IClipboardService Clipboard { get; set; }
	[Inject] private IJSRuntime JsRunTime { get; set; }
	[Inject] private NavigationManager NavigationManager { get; set; }
	[Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
	[Inject] private MnemonicServiceClient Mnemonics { get; set; }
	[Inject] private AccountServiceClient Client { get; set; }
	private Accountant _accountant;
	[Parameter]
	public string Id { get; set; }
	/// <summary>
	/// Wizard steps in display order; the Next and Back buttons use ++ and -- on Process, so the
	/// member order is the step order: Mnemonic, Confirmation, Password, Done.
	/// </summary>
	public enum KeyProcess
	{
		Mnemonic,
		Confirmation,
		Password,
		Done
	}
	/// <summary>
	/// Generated words joined by single spaces; ConfirmPhrase splits on the same separator to find
	/// a word.
	/// </summary>
	private string _mnemonic;
	/// <summary>
	/// 1-based position of the word the user must type back; ConfirmPhrase subtracts one to index
	/// the split phrase.
	/// </summary>
	private int _wordToConfirm;
	private string _confirmationWord, _password1, _password2;
	/// <summary>
	/// Current step; set by OnParametersSetAsync and ClearKey, and changed by the step buttons.
	/// </summary>
	private KeyProcess Process;

	/// <summary>
	/// Valueless attribute added to every element built here; it matches the attribute written
	/// inside the literal markup strings, so all output carries it.
	/// </summary>
	private const string Scope = "b-dnkc37qeoi";

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// The accountant is loaded asynchronously in OnParametersSetAsync, so renders before that
		// point produce an empty tree.
		if (_accountant == null)
		{
			return;
		}
		RenderHeader(builder);
		switch (Process)
		{
			case KeyProcess.Mnemonic:
				RenderMnemonicStep(builder);
				break;
			case KeyProcess.Confirmation:
				RenderConfirmationStep(builder);
				break;
			case KeyProcess.Password:
				RenderPasswordStep(builder);
				break;
			// Also covers Done, the only member not listed above.
			default:
				RenderDoneStep(builder);
				break;
		}
	}

	private void RenderHeader(RenderTreeBuilder builder)
	{
		// Sequence numbers are constants per call site and rise through the method so the renderer
		// can diff renders; OpenScoped uses 0 and 1 here, which is why the next call starts at 2.
		OpenScoped(builder, 0, "section");
		OpenScoped(builder, 2, "div", "row");
		builder.AddMarkupContent(5, "<div class=\"col col-6\" b-dnkc37qeoi><h1 b-dnkc37qeoi>Key configuration</h1></div>\r\n\t\t");
		OpenScoped(builder, 6, "div", "col col-6 right");
		builder.OpenComponent<EditorSteps>(9);
		builder.AddAttribute(10, "Accountant", _accountant);
		builder.CloseComponent();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	private void RenderMnemonicStep(RenderTreeBuilder builder)
	{
		OpenScoped(builder, 11, "section");
		OpenScoped(builder, 13, "div", "row");
		builder.AddMarkupContent(16, "<div class=\"col col-12\" b-dnkc37qeoi><h2 b-dnkc37qeoi>Secret recovery phrase</h2></div>\r\n\t\t\t");
		builder.AddMarkupContent(17, InfoMarkup("This is your secret key phrase. It will be used to encrypt your address book for the purpose of generating invoices. Please copy it and store it somewhere safe and hidden."));
		OpenScoped(builder, 18, "div", "col col-12");
		builder.OpenElement(21, "textarea");
		builder.AddAttribute(22, "disabled", "disabled");
		builder.AddAttribute(23, "rows", "3");
		builder.AddAttribute(24, Scope);
		builder.AddContent(25, _mnemonic);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(26, "\r\n\t\t\t");
		OpenScoped(builder, 27, "div", "col col-12");
		AddButton(builder, 30, "btnSecondary likeAButton", EventCallback.Factory.Create(this, () => Clipboard.CopyToClipboard(_mnemonic)), "Copy");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(35, "\r\n\t");
		OpenScoped(builder, 36, "section", "footer");
		OpenScoped(builder, 39, "div", "row");
		OpenScoped(builder, 42, "div", "col col-12 right");
		// Moves from Mnemonic to Confirmation.
		AddButton(builder, 45, "btnPrimary likeAButton", EventCallback.Factory.Create(this, () => { Process++; }), "Next");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	private void RenderConfirmationStep(RenderTreeBuilder builder)
	{
		OpenScoped(builder, 50, "section");
		OpenScoped(builder, 52, "div", "row");
		builder.AddMarkupContent(55, "<div class=\"col col-12\" b-dnkc37qeoi><h2 b-dnkc37qeoi>Confirm secret recovery phrase</h2></div>\r\n\t\t\t");
		OpenScoped(builder, 56, "div", "col col-6");
		OpenScoped(builder, 59, "h2");
		builder.AddContent(61, "#");
		// Shows the 1-based position, e.g. "#3 word".
		builder.AddContent(62, _wordToConfirm);
		builder.AddContent(63, " word");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(64, "\r\n\t\t\t");
		OpenScoped(builder, 65, "div", "col col-6");
		AddInput(builder, 68, "text", _confirmationWord, (string value) => _confirmationWord = value);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(73, "\r\n\t");
		OpenScoped(builder, 74, "section", "footer");
		OpenScoped(builder, 77, "div", "row");
		OpenScoped(builder, 80, "div", "col col-6");
		// Returns to Mnemonic without generating a new phrase, so the same words are shown again.
		AddButton(builder, 83, "btnSecondary likeAButton", EventCallback.Factory.Create(this, () => { Process--; }), "Back to phrase");
		builder.CloseElement();
		builder.AddMarkupContent(88, "\r\n\t\t\t");
		OpenScoped(builder, 89, "div", "col col-6 right");
		AddButton(builder, 92, "btnPrimary likeAButton", EventCallback.Factory.Create(this, ConfirmPhrase), "Confirm");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	private void RenderPasswordStep(RenderTreeBuilder builder)
	{
		OpenScoped(builder, 97, "section");
		OpenScoped(builder, 99, "div", "row");
		builder.AddMarkupContent(102, "<div class=\"col col-12\" b-dnkc37qeoi><h2 b-dnkc37qeoi>Set password</h2></div>\r\n\t\t\t");
		builder.AddMarkupContent(103, InfoMarkup("Password will be used to unlock the data on the client side for the duration of one session. Every time you open Ada you have to enter your password. This is different from the secret key phrase which stays in browser memory and does not need to be entered again. Both are needed to decrypt data such as your address book."));
		builder.AddMarkupContent(104, "<div class=\"col col-6\" b-dnkc37qeoi><h2 b-dnkc37qeoi>Password</h2></div>\r\n\t\t\t");
		OpenScoped(builder, 105, "div", "col col-6");
		AddInput(builder, 108, "password", _password1, (string value) => _password1 = value);
		builder.CloseElement();
		builder.AddMarkupContent(113, "\r\n\t\t\t");
		builder.AddMarkupContent(114, "<div class=\"col col-6\" b-dnkc37qeoi><h2 b-dnkc37qeoi>Confirm password</h2></div>\r\n\t\t\t");
		OpenScoped(builder, 115, "div", "col col-6");
		AddInput(builder, 118, "password", _password2, (string value) => _password2 = value);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(123, "\r\n\t");
		OpenScoped(builder, 124, "section", "footer");
		OpenScoped(builder, 127, "div", "row");
		OpenScoped(builder, 130, "div", "col col-12 right");
		AddButton(builder, 133, "btnPrimary likeAButton", EventCallback.Factory.Create(this, SetPassword), "Set password");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	private void RenderDoneStep(RenderTreeBuilder builder)
	{
		OpenScoped(builder, 138, "section");
		OpenScoped(builder, 140, "div", "row");
		builder.AddMarkupContent(143, "<div class=\"col col-12\" b-dnkc37qeoi><h2 b-dnkc37qeoi>Secret key phrase</h2></div>\r\n\t\t\t");
		builder.AddMarkupContent(144, InfoMarkup("Secret key phrase already generated."));
		OpenScoped(builder, 145, "div", "col col-12");
		// Restarts the wizard with a new phrase through ClearKey; EditStep is not changed here.
		AddButton(builder, 148, "btnSecondary likeAButton", EventCallback.Factory.Create(this, ClearKey), "Abandon address book and create new key phrase");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(153, "\r\n\t");
		OpenScoped(builder, 154, "section", "footer");
		OpenScoped(builder, 157, "div", "row");
		OpenScoped(builder, 160, "div", "col col-6");
		AddButton(builder, 163, "btnSecondary likeAButton", EventCallback.Factory.Create(this, () => NavigationManager.NavigateTo($"/setup/{_accountant.Id}")), "Details");
		builder.CloseElement();
		builder.AddMarkupContent(168, "\r\n\t\t\t");
		OpenScoped(builder, 169, "div", "col col-6 right");
		AddButton(builder, 172, "btnPrimary likeAButton", EventCallback.Factory.Create(this, Next), "Next");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>
	/// Opens an element and adds an optional class plus the Scope attribute. It uses sequence,
	/// sequence+1 and sequence+2 with a class, or two numbers without one. Example: (2, "div",
	/// "row") takes 2, 3 and 4, so the next call starts at 5.
	/// </summary>
	private static void OpenScoped(RenderTreeBuilder builder, int sequence, string element, string cssClass = null)
	{
		builder.OpenElement(sequence, element);
		if (cssClass != null)
		{
			builder.AddAttribute(++sequence, "class", cssClass);
		}
		builder.AddAttribute(++sequence, Scope);
	}

	/// <summary>
	/// Always uses five numbers, sequence through sequence+4. Example: 30 takes 30 to 34, and the
	/// following markup uses 35.
	/// </summary>
	private static void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, EventCallback onClick, string text)
	{
		builder.OpenElement(sequence, "button");
		builder.AddAttribute(sequence + 1, "class", cssClass);
		builder.AddAttribute(sequence + 2, "onclick", onClick);
		builder.AddAttribute(sequence + 3, Scope);
		builder.AddContent(sequence + 4, text);
		builder.CloseElement();
	}

	/// <summary>
	/// Writes a text-like input whose onchange event passes the new string to setter. The value
	/// attribute shows the current field, and SetUpdatesAttributeName tells the renderer that the
	/// event updates value. It uses sequence through sequence+4.
	/// </summary>
	private void AddInput(RenderTreeBuilder builder, int sequence, string type, string value, Action<string> setter)
	{
		builder.OpenElement(sequence, "input");
		builder.AddAttribute(sequence + 1, "type", type);
		builder.AddAttribute(sequence + 2, "value", BindConverter.FormatValue(value));
		builder.AddAttribute(sequence + 3, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
		builder.SetUpdatesAttributeName("value");
		builder.AddAttribute(sequence + 4, Scope);
		builder.CloseElement();
	}

	/// <summary>
	/// Wraps the given text in the info frame with its icon; the text is placed into the markup as
	/// it is.
	/// </summary>
	private static string InfoMarkup(string text) =>
		"<div class=\"col col-12\" b-dnkc37qeoi><div class=\"frame111-frame127\" b-dnkc37qeoi><img src=\"_content/Welrodex.Ada.Client.Lib/assets/icon_info.svg\" alt=\"24generalinfo2761953\" class=\"frame111-image24generalinfo\" b-dnkc37qeoi>\r\n\t\t\t\t\t<span class=\"frame111-text10 smsm-Regular\" b-dnkc37qeoi>\r\n\t\t\t\t\t\t"
		+ text
		+ "\r\n\t\t\t\t\t</span></div></div>\r\n\t\t\t";

	/// <summary>
	/// Runs before OnParametersSetAsync in the component lifecycle, so authentication is awaited
	/// before the accountant is loaded.
	/// </summary>
	protected override async Task OnInitializedAsync()
	{
		await base.OnInitializedAsync();
		await AuthenticationStateProvider.Authenticate();
	}
	protected override async Task OnParametersSetAsync()
	{
		await base.OnParametersSetAsync();
		// The accountant is loaded again only when the Id changes, so later parameter sets with the
		// same Id reuse the instance and keep its in-memory edits.
		if (!string.IsNullOrWhiteSpace(Id) && _accountant?.Id != Id)
		{
			_accountant = await Client.GetAccountantById(Id);
		}
		// Reached when Id is blank and nothing was loaded, or when the lookup returned null; the
		// user is sent to the root page.
		if (_accountant == null)
		{
			NavigationManager.NavigateTo("/");
			return;
		}
		if (_accountant.EditStep < AccountantEditStep.KeyConfig)
		{
			NavigationManager.NavigateTo(_accountant);
		}
		// At exactly KeyConfig the wizard starts at the phrase; any later step shows Done. Because
		// this runs on every parameter set, a KeyConfig accountant gets a new phrase each time and
		// the wizard restarts.
		Process = _accountant.EditStep == AccountantEditStep.KeyConfig ? KeyProcess.Mnemonic : KeyProcess.Done;
		if (Process == KeyProcess.Mnemonic)
		{
			await GenerateMnemonic();
		}
	}
	private async Task GenerateMnemonic()
	{
		// The phrase is passed to Mnemonics before the confirmation position is chosen, so the
		// stored phrase and the displayed one are the same string.
		_mnemonic = string.Join(" ", new Mnemonic().Words);
		await Mnemonics.SetMnemonic(_accountant, _mnemonic);
		// Random.Next's upper bound is exclusive, so the position is from 1 to 11.
		_wordToConfirm = new Random().Next(1, 12);
	}
	private async Task Save()
	{
		await Client.SaveAccountant(_accountant);
		// Without a route Id the page was reached by the bare path, so it navigates to the same
		// page with the saved accountant's Id.
		if (string.IsNullOrWhiteSpace(Id))
		{
			NavigationManager.NavigateTo($"/keyconfig/{_accountant.Id}");
		}
	}

	private async Task Next()
	{
		NavigationManager.NavigateTo($"/contacts/{_accountant.Id}");
		// Yields once after starting navigation, so the method finishes asynchronously.
		await Task.Yield();
	}
	private async Task ClearKey()
	{
		// Goes back to the first step with a fresh phrase. A later SetPassword keeps EditStep,
		// because it only advances from KeyConfig.
		Process = KeyProcess.Mnemonic;
		await GenerateMnemonic();
	}
	private void ConfirmPhrase()
	{
		// Exact, case-sensitive match against the chosen word. Example: with _wordToConfirm 3 and
		// phrase "a b c d", index 2 gives "c". A null or wrong entry leaves Process unchanged.
		if (_confirmationWord == _mnemonic.Split(" ")[_wordToConfirm - 1])
		{
			Process++;
		}
	}
	private async Task SetPassword()
	{
		// Blank passwords or ones that differ do nothing, and the user stays on this step.
		if (!string.IsNullOrWhiteSpace(_password1) && _password1 == _password2)
		{
			await Mnemonics.SetPassword(_accountant, _password1);
			// Derives the key from the phrase shown in this wizard together with the new password,
			// after Mnemonics has received the password.
			_accountant.PublicKey = new Mnemonic(_mnemonic).GetPublicKey(_password1);
			// Only an accountant still at KeyConfig is advanced, so running the wizard again from
			// Done does not change EditStep.
			if (_accountant.EditStep == AccountantEditStep.KeyConfig)
			{
				_accountant.EditStep = AccountantEditStep.Contacts;
			}
			// Save runs before Next, so the new public key and step are persisted before
			// navigating to contacts.
			await Save();
			await Next();
		}
	}

}
