/*
 * Renders a two-step gate for an Accountant. The first step is a textarea for storing a recovery
 * phrase, and the second is a password field that is checked against that phrase. Once both are
 * stored, nothing is rendered. Each step saves through MnemonicServiceClient and then calls
 * SetState, which re-reads the stored phrase and password to choose the step to show and to decide
 * whether the component counts as unlocked. A change in unlocked state reaches both the bound
 * UnlockedChanged callback and LockUpdateAsync.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Welrodex.Ada.App.Model;
using Welrodex.Ada.Client.Lib.Helpers;
using Welrodex.Cryptography;
using Welrodex.Lib.Services;

namespace Welrodex.Ada.Client.Lib.Shared
{
	public class AccountantUnlocker : ComponentBase
	{
		/// <summary>
		/// Added to every element and also written literally inside the static markup strings, so
		/// changing it means editing those strings too.
		/// </summary>
		private const string ScopeAttribute = "b-edmczts303";

		private bool _hasMnemonic;
		private string _mnemonic;
		
		private string _password;
		private bool _hasPassword;
		private bool _unlocked;
		
		[Inject]
		private IJSRuntime JsRunTime { get; set; }
		[Inject]
		private MnemonicServiceClient Mnemonics { get; set; }

		[Parameter]
		public Accountant Accountant { get; set; }
		[Parameter]
		public bool Unlocked
		{
			get => _unlocked;
			set
			{
				// UnlockedChanged fires only on a real change, so a parent binding back the same
				// value does not cause a loop. The returned task is not awaited.
				if (_unlocked == value) return;
				_unlocked = value;
				UnlockedChanged.InvokeAsync(value);
			}
		}
		[Parameter]
		public EventCallback<bool> UnlockedChanged { get; set; }

		/// <summary>
		/// An optional extra listener that SetState calls only when the unlocked state flips. A
		/// null value means no listener.
		/// </summary>
		public AsyncEventHandler LockUpdateAsync;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Nothing renders until an Accountant is supplied.
			if (Accountant == null) return;
			// The phrase step takes priority over the password step. When both flags are true,
			// neither branch runs and the output is empty.
			if (!_hasMnemonic)
			{
				builder.OpenElement(0, "section");
				builder.AddAttribute(1, ScopeAttribute);
				builder.OpenElement(2, "div");
				builder.AddAttribute(3, "class", "row");
				builder.AddAttribute(4, ScopeAttribute);
				builder.AddMarkupContent(5, "<div class=\"col col-12\" b-edmczts303><h2 b-edmczts303>Restore recovery phrase</h2></div>\r\n\t\t\t\t");
				builder.OpenElement(6, "div");
				builder.AddAttribute(7, "class", "col col-12");
				builder.AddAttribute(8, ScopeAttribute);
				builder.OpenElement(9, "textarea");
				builder.AddAttribute(10, "rows", "3");
				builder.AddAttribute(11, "value", BindConverter.FormatValue(_mnemonic));
				// The binder updates _mnemonic on the change event, which fires when the field
				// loses focus, not on every keystroke.
				builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, value => _mnemonic = value, _mnemonic));
				builder.SetUpdatesAttributeName("value");
				builder.AddAttribute(13, ScopeAttribute);
				builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(14, "\r\n\t\t\t\t");
				builder.OpenElement(15, "div");
				builder.AddAttribute(16, "class", "col col-12");
				builder.AddAttribute(17, ScopeAttribute);
				builder.OpenElement(18, "button");
				builder.AddAttribute(19, "class", "btnPrimary likeAButton");
				builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveMnemonic));
				builder.AddAttribute(21, ScopeAttribute);
				builder.AddContent(22, "Save");
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();
				return;
			}
			// Sequence numbers continue from 23 so the two branches never reuse a number.
			if (!_hasPassword)
			{
				builder.OpenElement(23, "section");
				builder.AddAttribute(24, ScopeAttribute);
				builder.OpenElement(25, "div");
				builder.AddAttribute(26, "class", "row");
				builder.AddAttribute(27, ScopeAttribute);
				builder.AddMarkupContent(28, "<div class=\"col col-12\" b-edmczts303><h2 b-edmczts303>Password</h2></div>\r\n\t\t\t\t");
				builder.AddMarkupContent(29, "<div class=\"col col-12\" b-edmczts303><div class=\"frame111-frame127\" b-edmczts303><img src=\"_content/Welrodex.Ada.Client.Lib/assets/icon_info.svg\" alt=\"24generalinfo2761953\" class=\"frame111-image24generalinfo\" b-edmczts303>\r\n\t\t\t\t\t\t<span class=\"frame111-text10 smsm-Regular\" b-edmczts303>\r\n\t\t\t\t\t\t\tPlease provide the password you set when you created a new recovery phrase to unlock the address book.\r\n\t\t\t\t\t\t</span></div></div>\r\n\t\t\t\t");
				builder.OpenElement(30, "div");
				builder.AddAttribute(31, "class", "col col-12");
				builder.AddAttribute(32, ScopeAttribute);
				builder.OpenElement(33, "input");
				builder.AddAttribute(34, "type", "password");
				builder.AddAttribute(35, "value", BindConverter.FormatValue(_password));
				builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this, value => _password = value, _password));
				builder.SetUpdatesAttributeName("value");
				builder.AddAttribute(37, ScopeAttribute);
				builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(38, "\r\n\t\t\t\t");
				builder.OpenElement(39, "div");
				builder.AddAttribute(40, "class", "col col-12 py-2");
				builder.AddAttribute(41, ScopeAttribute);
				builder.OpenElement(42, "button");
				builder.AddAttribute(43, "class", "btnPrimary likeAButton");
				builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePassword));
				builder.AddAttribute(45, ScopeAttribute);
				builder.AddContent(46, "Unlock");
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();
			}
		}

		protected override async Task OnParametersSetAsync()
		{
			// Running SetState on every parameter update means a new Accountant re-evaluates both
			// flags.
			await base.OnParametersSetAsync();
			await SetState();
		}

		private async Task SaveMnemonic()
		{
			// The phrase is stored as typed, with no check here. SetState moves to the password
			// step only if the stored value is not blank.
			await Mnemonics.SetMnemonic(Accountant, _mnemonic);
			await SetState();
		}

		private async Task SavePassword()
		{
			// The password is accepted only if the public key derived from the stored phrase and
			// this password equals Accountant.PublicKey. On a mismatch, a message is shown and
			// nothing is stored.
			var mnemonic = new Mnemonic(await Mnemonics.GetMnemonic(Accountant));
			if (mnemonic.GetPublicKey(_password) != Accountant.PublicKey)
			{
				await JsRunTime.InvokeVoidAsync("MyLib.ShowMessage", "Password does not match recovery phrase");
				return;
			}
			await Mnemonics.SetPassword(Accountant, _password);
			await SetState();
		}
		
		private async Task SetState()
		{
			var mnemonic = await Mnemonics.GetMnemonic(Accountant);
			// Null, empty or whitespace-only values count as missing.
			_hasMnemonic = !string.IsNullOrWhiteSpace(mnemonic);
			var password = await Mnemonics.GetPassword(Accountant);
			_hasPassword = !string.IsNullOrWhiteSpace(password);
			// Read before assigning, because the setter overwrites _unlocked.
			var oldUnlocked = Unlocked;
			var newUnlocked = _hasMnemonic && _hasPassword;
			Unlocked = newUnlocked;
			// For example, on first load with both values stored, old is false and new is true, so
			// both the bound callback and LockUpdateAsync fire. A repeated call with the same
			// result fires neither.
			if (newUnlocked != oldUnlocked && LockUpdateAsync != null)
			{
				await LockUpdateAsync(newUnlocked);
			}
		}
	}
}
