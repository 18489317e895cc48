/*
 * Blazor page for an authenticated user that edits the tasks an accountant runs on each incoming
 * invoice, such as sending the invoice by e-mail. OnParametersSetAsync loads the accountant from
 * the route Id and redirects when it is missing or has not yet reached the automation step.
 * BuildRenderTree shows the task list and add-task modal only while the wallet is unlocked or
 * there are no tasks; otherwise an AccountantUnlocker sets _unlocked through a callback. Edits
 * change the in-memory accountant only. Next grants address book access to a server key when tasks
 * exist, advances the edit step, saves and moves on to review.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Threading.Tasks;
using Welrodex.Ada.App.Model;
using Welrodex.Ada.Client.Lib.Helpers;
using Welrodex.Ada.Client.Lib.Shared;
using Welrodex.Cryptography;
using Welrodex.Lib.Helpers;
using Welrodex.Model;

namespace Welrodex.Ada.Client.Lib.Pages
{
	[Route("/automation/{Id?}")]
	[Authorize]
	public class Automation : ComponentBase
	{
		/// <summary>
		/// Attribute name added to every rendered element, and written inline in each markup
		/// string, so that style rules scoped with this attribute match the page's elements.
		/// </summary>
		private const string CssScope = "b-o9j516ynwu";

		/// <summary>
		/// Null until OnParametersSetAsync loads it. Tasks are added and removed on this object
		/// directly and reach the server only through Save.
		/// </summary>
		private Accountant _accountant;

		[Parameter]
		public string? Id { get; set; }

		[Inject]
		private IJSRuntime JsRunTime { get; set; }

		[Inject]
		private NavigationManager NavigationManager { get; set; }

		[Inject]
		private AuthenticationStateProvider AuthenticationStateProvider { get; set; }

		[Inject]
		private MnemonicServiceClient Mnemonics { get; set; }

		[Inject]
		private EncryptionServiceClient Encryption { get; set; }
		[Inject]
		private AccountServiceClient Client { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// The first render can happen before the asynchronous load finishes, so nothing is
			// drawn until the accountant exists.
			if (_accountant == null)
			{
				return;
			}

			// Regions give each helper its own sequence numbering, so the helpers can each start
			// at 0 without their numbers colliding.
			builder.OpenRegion(0);
			RenderHeader(builder);
			builder.CloseRegion();

			// Existing tasks stay hidden until the wallet is unlocked. For example, an accountant
			// with one e-mail task and _unlocked false shows the unlocker, while one with no tasks
			// shows the list straight away.
			if (_unlocked || !_accountant.Tasks.Any())
			{
				builder.OpenRegion(1);
				RenderTasks(builder);
				builder.CloseRegion();

				builder.OpenRegion(2);
				RenderAddTaskModal(builder);
				builder.CloseRegion();
			}
			else
			{
				builder.OpenComponent<AccountantUnlocker>(3);
				builder.AddAttribute(4, "Accountant", _accountant);
				builder.AddAttribute(5, "Unlocked", _unlocked);
				// The unlocker reports back through this callback. Because it is an EventCallback
				// on this component, setting _unlocked also re-renders the page and swaps the
				// unlocker for the task list.
				builder.AddAttribute(6, "UnlockedChanged", EventCallback.Factory.Create<bool>(this, value => _unlocked = value));
				builder.CloseComponent();
			}

			builder.OpenRegion(7);
			RenderFooter(builder);
			builder.CloseRegion();
		}

		private void RenderHeader(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "section");
			builder.AddAttribute(1, CssScope);
			builder.OpenElement(2, "div");
			builder.AddAttribute(3, "class", "row");
			builder.AddAttribute(4, CssScope);
			builder.AddMarkupContent(5, "<div class=\"col col-6\" b-o9j516ynwu><h1 b-o9j516ynwu>Automation</h1>\r\n\t\t\t<h3 b-o9j516ynwu>Add steps to take with every incoming invoice</h3></div>\r\n\t\t");
			builder.OpenElement(6, "div");
			builder.AddAttribute(7, "class", "col col-6 right");
			builder.AddAttribute(8, CssScope);
			builder.OpenComponent<EditorSteps>(9);
			builder.AddAttribute(10, "Accountant", _accountant);
			builder.CloseComponent();
			builder.CloseElement();
			builder.AddMarkupContent(11, "\r\n\t\t<div class=\"col col-12\" b-o9j516ynwu><div class=\"frame111-frame127\" b-o9j516ynwu><img src=\"_content/Welrodex.Ada.Client.Lib/assets/icon_info.svg\" alt=\"24generalinfo2761953\" class=\"frame111-image24generalinfo\" b-o9j516ynwu>\r\n\t\t\t\t<span class=\"frame111-text10 smsm-Regular\" b-o9j516ynwu>\r\n\t\t\t\t\tAdding automation will mean giving address book access to Ada. Technically it means Ada will generate a new key pair and will use it to encrypt address book on the server while generating invoice. Address book will at no point be stored anywhere unencrypted.\r\n\t\t\t\t</span></div></div>");
			builder.CloseElement();
			builder.CloseElement();
		}

		private void RenderTasks(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "section");
			builder.AddAttribute(1, CssScope);
			// Only e-mail tasks get a row. Tasks of any other type stay in the list and still
			// count for Any() elsewhere.
			foreach (var task in _accountant.Tasks)
			{
				if (task is SendEmailAccountingTask emailTask)
				{
					builder.OpenRegion(2);
					RenderEmailTask(builder, emailTask);
					builder.CloseRegion();
				}
			}
			// The button opens the modal through Bootstrap data attributes and has no C# handler.
			builder.AddMarkupContent(3, "<div class=\"row\" b-o9j516ynwu><div class=\"col col-12\" b-o9j516ynwu><button class=\"btnSecondary likeAButton\" data-bs-toggle=\"modal\" data-bs-target=\"#addTaskModal\" b-o9j516ynwu>Add task</button></div></div>");
			builder.CloseElement();
		}

		private void RenderEmailTask(RenderTreeBuilder builder, SendEmailAccountingTask emailTask)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "row taskRow");
			builder.AddAttribute(2, CssScope);
			builder.AddMarkupContent(3, "<div class=\"col col-6\" b-o9j516ynwu><h2 b-o9j516ynwu><img src=\"_content/Welrodex.Ada.Client.Lib/assets/task_obj_email.svg\" b-o9j516ynwu>Send email with invoice</h2></div>\r\n\t\t\t\t\t\t");
			builder.OpenElement(4, "div");
			builder.AddAttribute(5, "class", "col col-6 right");
			builder.AddAttribute(6, CssScope);
			builder.OpenElement(7, "button");
			builder.AddAttribute(8, "class", "btnSmall btnSecondary likeASmallButton likeAButton btnRound");
			// Removal changes only the in-memory list. It is persisted when Next calls Save.
			builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _accountant.Tasks.Remove(emailTask)));
			builder.AddAttribute(10, CssScope);
			builder.AddContent(11, "Remove");
			builder.CloseElement();
			builder.CloseElement();
			builder.AddMarkupContent(12, "\r\n\t\t\t\t\t\t<div class=\"col col-6\" b-o9j516ynwu><h3 b-o9j516ynwu>To</h3></div>\r\n\t\t\t\t\t\t");
			builder.OpenElement(13, "div");
			builder.AddAttribute(14, "class", "col col-6");
			builder.AddAttribute(15, CssScope);
			builder.OpenElement(16, "select");
			builder.AddAttribute(17, "value", emailTask.Type);
			// The option text is the enum name, so the selected value parses back to the same
			// SendEmailTaskType.
			builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => emailTask.Type = Enum.Parse<SendEmailTaskType>(e.Value?.ToString())));
			builder.AddAttribute(19, CssScope);
			foreach (var type in new[] { SendEmailTaskType.Buyer, SendEmailTaskType.Seller, SendEmailTaskType.Custom })
			{
				builder.OpenElement(20, "option");
				builder.AddAttribute(21, CssScope);
				builder.AddContent(22, type);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
			// The address field appears only for Custom. Switching to another type leaves any
			// typed Email value on the task.
			if (emailTask.Type == SendEmailTaskType.Custom)
			{
				builder.AddMarkupContent(23, "<div class=\"col col-6\" b-o9j516ynwu><h3 b-o9j516ynwu>Specify custom address</h3></div>\r\n\t\t\t\t\t\t\t");
				builder.OpenElement(24, "div");
				builder.AddAttribute(25, "class", "col col-6");
				builder.AddAttribute(26, CssScope);
				builder.OpenElement(27, "input");
				builder.AddAttribute(28, "type", "text");
				builder.AddAttribute(29, "value", BindConverter.FormatValue(emailTask.Email));
				// The binder writes the typed text into emailTask.Email on change.
				// SetUpdatesAttributeName marks value as changed by the browser, so re-rendering
				// keeps the user's input.
				builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => emailTask.Email = value, emailTask.Email));
				builder.SetUpdatesAttributeName("value");
				builder.AddAttribute(31, CssScope);
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();
		}

		private void RenderAddTaskModal(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "modal fade");
			builder.AddAttribute(2, "id", "addTaskModal");
			builder.AddAttribute(3, "tabindex", "-1");
			builder.AddAttribute(4, "role", "dialog");
			builder.AddAttribute(5, "aria-labelledby", "exampleModalLabel");
			builder.AddAttribute(6, "aria-hidden", "true");
			builder.AddAttribute(7, CssScope);
			builder.OpenElement(8, "div");
			builder.AddAttribute(9, "class", "modal-dialog");
			builder.AddAttribute(10, "role", "document");
			builder.AddAttribute(11, CssScope);
			builder.OpenElement(12, "div");
			builder.AddAttribute(13, "class", "modal-content");
			builder.AddAttribute(14, CssScope);
			builder.AddMarkupContent(15, "<div class=\"modal-header\" b-o9j516ynwu><h5 class=\"modal-title\" id=\"exampleModalLabel\" b-o9j516ynwu>Add task</h5>\r\n\t\t\t\t\t<button type=\"button\" class=\"close\" data-bs-dismiss=\"modal\" aria-label=\"Close\" b-o9j516ynwu><span aria-hidden=\"true\" b-o9j516ynwu>&times;</span></button></div>\r\n\t\t\t\t");
			builder.OpenElement(16, "div");
			builder.AddAttribute(17, "class", "modal-body row");
			builder.AddAttribute(18, CssScope);
			builder.OpenElement(19, "div");
			builder.AddAttribute(20, "class", "col col-4 py-2 likeAButton");
			// Each click appends a new, empty e-mail task, so repeated clicks add several tasks.
			builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddTask(new SendEmailAccountingTask())));
			builder.AddAttribute(22, CssScope);
			builder.AddMarkupContent(23, "<img src=\"_content/Welrodex.Ada.Client.Lib/assets/task_email.svg\" b-o9j516ynwu>\r\n\t\t\t\t\t\t<br b-o9j516ynwu>\r\n\t\t\t\t\t\tSend e-mail\r\n\t\t\t\t\t");
			builder.CloseElement();
			builder.CloseElement();
			builder.AddMarkupContent(24, "\r\n\t\t\t\t<div class=\"modal-footer\" b-o9j516ynwu><button type=\"button\" class=\"btn btn-secondary\" data-bs-dismiss=\"modal\" b-o9j516ynwu>Close</button></div>");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		private void RenderFooter(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "section");
			builder.AddAttribute(1, "class", "footer");
			builder.AddAttribute(2, CssScope);
			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "row");
			builder.AddAttribute(5, CssScope);
			builder.OpenElement(6, "div");
			builder.AddAttribute(7, "class", "col col-6");
			builder.AddAttribute(8, CssScope);
			builder.OpenElement(9, "button");
			builder.AddAttribute(10, "class", "btnSecondary likeAButton");
			// Leaves for the contacts page without calling Save.
			builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigationManager.NavigateTo("/contacts/" + _accountant.Id)));
			builder.AddAttribute(12, CssScope);
			builder.AddContent(13, "Contacts");
			builder.CloseElement();
			builder.CloseElement();
			builder.AddMarkupContent(14, "\r\n\t\t");
			builder.OpenElement(15, "div");
			builder.AddAttribute(16, "class", "col col-6 right");
			builder.AddAttribute(17, CssScope);
			builder.OpenElement(18, "button");
			builder.AddAttribute(19, "class", "btnPrimary likeAButton");
			builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
			builder.AddAttribute(21, CssScope);
			builder.AddContent(22, "Next");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		protected override async Task OnInitializedAsync()
		{
			await base.OnInitializedAsync();
			// Runs once, before the first OnParametersSetAsync call.
			await AuthenticationStateProvider.Authenticate();
		}

		protected override async Task OnParametersSetAsync()
		{
			await base.OnParametersSetAsync();

			// The accountant is fetched again only when the Id changes, so a later parameter change
			// with the same Id does not overwrite edits made on this page.
			if (!string.IsNullOrWhiteSpace(Id) && _accountant?.Id != Id)
			{
				_accountant = await this.Client.GetAccountantById(Id);
			}
			// Reached without an Id, or when the lookup returns null, so the page is left for the
			// root.
			if (_accountant == null)
			{
				NavigationManager.NavigateTo("/");
				return;
			}

			// An accountant that has not reached the automation step is sent to the page for its
			// current step, using the NavigationManager overload that takes the accountant.
			if (_accountant.EditStep < AccountantEditStep.Automation)
			{
				NavigationManager.NavigateTo(_accountant);
			}
		}
		/// <summary>
		/// Persists the current accountant. When the page was opened without an Id, it then moves
		/// to the URL that carries the saved accountant's Id.
		/// </summary>
		private async Task Save()
		{
			await Client.SaveAccountant(_accountant);

			if (string.IsNullOrWhiteSpace(Id))
			{
				NavigationManager.NavigateTo("/automation/" + _accountant.Id);
			}
		}

		/// <summary>
		/// Finishes this step. With tasks present it first needs the unlocked wallet, then grants
		/// Ada access to the address book, then advances, saves and navigates. Any exception skips
		/// the remaining steps, so the edit step is not advanced and nothing is saved.
		/// </summary>
		async Task Next()
		{

			try
			{
				if (_accountant.Tasks.Any())
				{
					// Key material comes from the unlocked wallet, so saving tasks while locked is
					// refused with a message and no other change.
					if (!_unlocked)
					{
						await JsRunTime.InvokeVoidAsync("MyLib.ShowMessage", "Please unlock wallet before saving tasks.");
						return;
					}
					// The spinner is hidden explicitly only in the catch block below.
					await JsRunTime.InvokeVoidAsync("MyLib.ShowSpinner", "Creating access key for Ada");
					var mnemonic = await Mnemonics.GetMnemonic(_accountant);
					var userMnemonic = new Mnemonic(mnemonic);
					var password = await Mnemonics.GetPassword(_accountant);
					// The master key is derived from the user's mnemonic and password. It is then
					// shared with a public key the server generates for this accountant, and that
					// order is why both are fetched first.
					var masterKey = await Encryption.GetAddressBookMasterKey(_accountant,userMnemonic, password);
                    var adaPublicKey = await Client.GeneratePublicKey(_accountant);
					await Encryption.GiveAccessToAddressBook(_accountant, masterKey, adaPublicKey);
				}

				// EditStep only moves forward from Automation to Review. An accountant already past
				// this step keeps its current step when the user edits automation again.
				if (_accountant.EditStep == AccountantEditStep.Automation)
				{
					_accountant.EditStep = AccountantEditStep.Review;
				}

				// Save runs before navigating so that the review page loads the updated
				// accountant.
				await Save();
				NavigationManager.NavigateTo("/review/" + _accountant.Id);
				await JsRunTime.InvokeVoidAsync("MyLib.CloseAllModals");

			}
			catch (Exception ex)
			{
				// The exception message is passed to the script along with false, and the user
				// stays on this page with unsaved edits intact.
				await JsRunTime.InvokeVoidAsync("MyLib.HideSpinner",ex.Message,false);
			}
		}

		/// <summary>
		/// Appends the task to the in-memory list, then closes the add-task modal through script.
		/// </summary>
		private async Task AddTask(AccountingTaskBase task)
		{
			_accountant.Tasks.Add(task);

			await JsRunTime.InvokeVoidAsync("MyLib.CloseAllModals");
		}

		/// <summary>
		/// False at start and set only by the AccountantUnlocker callback. BuildRenderTree reads it
		/// to choose between list and unlocker, and Next reads it to refuse saving while locked.
		/// </summary>
		private bool _unlocked;
	}
}
