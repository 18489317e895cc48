/*
 * Shows one accountant's dashboard: it loads the accountant named by the route Id and, until
 * unlocked, renders only an unlocker child component; once unlocked it shows header panels,
 * revenue figures, a sparkline of recent days and either an invoice list or a report grid.
 * OnParametersSetAsync fetches the accountant, parses its contact card, then runs SetState to
 * fetch the decrypted address book and LoadInvoices to fetch invoices and derive the totals and
 * chart. The unlocker is captured by reference while rendering, and after the next render its lock
 * event is wired to SetState. The contact lookup built in SetState feeds both the client names in
 * invoice rows and the report presenter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Welrodex.Ada.App.Model;
using Welrodex.Ada.App.Model.Helpers;
using Welrodex.Ada.Client.Lib.Helpers;
using Welrodex.Ada.Client.Lib.Shared;
using Welrodex.Cryptography;
using Welrodex.Lib;
using Welrodex.Lib.Helpers;
using VCards;

namespace Welrodex.Ada.Client.Lib.Pages;

/// <summary>
/// Requires an authenticated user; the optional Id segment selects the accountant, and with no Id
/// and nothing cached the page sends the user to the root.
/// </summary>
[Authorize]
[Route("/accountant/{Id?}")]
public class AccountantDetails : ComponentBase
{
	[Parameter] public string Id { set; get; }

	[Inject] private IJSRuntime JsRunTime { set; get; }
	[Inject] private AuthenticationStateProvider AuthenticationStateProvider { set; get; }
	[Inject] private NavigationManager NavigationManager { set; get; }
	[Inject] private MnemonicServiceClient Mnemonics { set; get; }
	[Inject] private EncryptionServiceClient Encryption { set; get; }
	[Inject] private AccountServiceClient Client { set; get; }

	/// <summary>
	/// Cached accountant, compared with Id on each parameter set to decide whether to fetch again;
	/// while null nothing is rendered.
	/// </summary>
	private Accountant _accountant;
	/// <summary>
	/// Parsed from the accountant's ContactInfo card on every parameter set; its Organization fills
	/// the first header panel.
	/// </summary>
	private VCard _contactInfo;
	/// <summary>
	/// Set by the unlocker's UnlockedChanged callback; it selects the render branch and gates all
	/// work in SetState.
	/// </summary>
	private bool _unlocked;
	/// <summary>
	/// Null means the address book has not been fetched for this accountant; an empty list means it
	/// was unavailable or failed, and SetState then does not try again.
	/// </summary>
	private List<VCard> _contacts;
	/// <summary>
	/// Built from _contacts only after a successful fetch; while null, GetContactInfo falls back to
	/// the raw address.
	/// </summary>
	private ILookup<string, VCard> _contactFinder;
	/// <summary>
	/// Newest invoice first once loaded; null before loading or when the service returns null.
	/// </summary>
	private List<Invoice> _invoices = null;
	private AccountantUnlocker _unlocker;
	/// <summary>
	/// Makes the unlocker event subscription happen at most once per component instance.
	/// </summary>
	private bool _initialized = false;
	/// <summary>
	/// Fifteen daily totals, oldest day first, today last.
	/// </summary>
	private int[] _chart;
	/// <summary>
	/// The sparkline script is invoked once per component instance, the first time the chart can be
	/// in the page.
	/// </summary>
	private bool _chartInitialized = false;
	private bool _showReport;

	/// <summary>
	/// Totals are in the alternative currency shown with "$"; the two over-periods are growth
	/// percentages computed in LoadInvoices.
	/// </summary>
	private double monthToDate = 0;
	private double yearToDate = 0;
	private double monthOverMonth = 0;
	private double yearOverYear = 0;

	/// <summary>
	/// Sequence numbers are fixed per source position so the renderer can diff frames; when adding
	/// elements, give them new unique numbers rather than renumbering existing ones.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		if (_accountant == null)
		{
			return;
		}

		if (_unlocked)
		{
			builder.OpenElement(0, "section");
			builder.AddAttribute(1, "class", "headerPanelSection");

			builder.OpenElement(2, "div");
			builder.AddAttribute(3, "class", "row");

			builder.OpenElement(4, "div");
			builder.AddAttribute(5, "class", "col col-6");
			builder.OpenElement(6, "h1");
			builder.AddContent(7, _accountant.Name);
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(8, "div");
			builder.AddAttribute(9, "class", "col col-6 right");
			builder.OpenElement(10, "img");
			builder.AddAttribute(11, "src", _accountant.Logo);
			builder.AddAttribute(12, "alt", "logo");
			builder.AddAttribute(13, "class", "logo");
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(14, "div");
			builder.AddAttribute(15, "class", "col col-4");
			builder.OpenElement(16, "div");
			builder.AddAttribute(17, "class", "row orgRow");
			builder.OpenElement(18, "div");
			builder.AddAttribute(19, "class", "col");
			builder.OpenElement(20, "a");
			builder.AddAttribute(21, "class", "panel likeAButton");
			builder.AddAttribute(22, "href", "/contacts/" + _accountant.Id);
			builder.AddMarkupContent(23, "Organization:<br>");
			builder.OpenElement(24, "span");
			builder.AddAttribute(25, "class", "fw-bold");
			builder.AddContent(26, _contactInfo.Organization);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(27, "div");
			builder.AddAttribute(28, "class", "row wfRow");
			builder.OpenElement(29, "div");
			builder.AddAttribute(30, "class", "col");
			builder.OpenElement(31, "a");
			builder.AddAttribute(32, "class", "panel likeAButton");
			// Hyphens in the Id become underscores in the workflow link, e.g. "a-b-c" becomes
			// "a_b_c".
			builder.AddAttribute(33, "href", "https://app.workflows.example/flow/ada_accountant_" + _accountant.Id.Replace("-", "_"));
			builder.AddAttribute(34, "target", "_blank");
			builder.AddMarkupContent(35, "Invoice workflow:<br>");
			builder.OpenElement(36, "span");
			builder.AddAttribute(37, "class", "fw-bold");
			builder.AddContent(38, _accountant.Id);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(39, "div");
			builder.AddAttribute(40, "class", "col col-4");
			builder.OpenElement(41, "a");
			builder.AddAttribute(42, "class", "panel likeAButton countPanel");
			builder.AddAttribute(43, "href", "/automation/" + _accountant.Id);
			builder.OpenElement(44, "div");
			builder.AddAttribute(45, "class", "row");
			builder.AddMarkupContent(46, "<div class>Tasks</div>");
			builder.OpenElement(47, "div");
			builder.AddAttribute(48, "class");
			builder.OpenElement(49, "span");
			builder.AddAttribute(50, "class", "likeAButton btnTertiary");
			builder.AddContent(51, _accountant.Tasks.Count);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(52, "div");
			builder.AddAttribute(53, "class", "col col-4");
			builder.OpenElement(54, "a");
			builder.AddAttribute(55, "class", "panel likeAButton countPanel");
			builder.AddAttribute(56, "href", "/contacts/" + _accountant.Id);
			builder.OpenElement(57, "div");
			builder.AddAttribute(58, "class", "row");
			builder.AddMarkupContent(59, "<div class>Contacts</div>");
			builder.OpenElement(60, "div");
			builder.AddAttribute(61, "class");
			builder.OpenElement(62, "span");
			builder.AddAttribute(63, "class", "likeAButton btnTertiary");
			// Before the address book is fetched _contacts is null and the count renders as
			// nothing.
			builder.AddContent(64, _contacts?.Count);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(65, "div");
			builder.AddAttribute(66, "class", "row");
			builder.OpenElement(67, "div");
			builder.AddAttribute(68, "class", "col col-12");
			builder.OpenElement(69, "div");
			builder.AddAttribute(70, "class", "panel");
			builder.OpenElement(71, "div");
			builder.AddAttribute(72, "class", "row");

			builder.OpenElement(73, "div");
			builder.AddAttribute(74, "class", "col col-4");
			builder.AddMarkupContent(75, "<span>Month to date: </span>");
			builder.OpenElement(76, "span");
			builder.AddAttribute(77, "class", "fw-bold");
			builder.AddContent(78, "$");
			// The "0" format rounds to a whole number, e.g. 1234.6 shows as 1235.
			builder.AddContent(79, monthToDate.ToString("0"));
			builder.CloseElement();
			builder.AddMarkupContent(80, "<br>");
			builder.AddMarkupContent(81, "<span>Year to date: </span>");
			builder.OpenElement(82, "span");
			builder.AddAttribute(83, "class", "fw-bold");
			builder.AddContent(84, "$");
			builder.AddContent(85, yearToDate.ToString("0"));
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(86, "div");
			builder.AddAttribute(87, "class", "col col-4");
			builder.AddMarkupContent(88, "<span>Year over year: </span>");
			builder.OpenElement(89, "span");
			// Zero counts as positive and gets the posNr style.
			builder.AddAttribute(90, "class", "fw-bold " + (yearOverYear >= 0 ? "posNr" : "negNr"));
			builder.AddContent(91, yearOverYear.ToString("0"));
			builder.AddContent(92, "%");
			builder.CloseElement();
			builder.AddMarkupContent(93, "<br>");
			builder.AddMarkupContent(94, "<span>Month over month: </span>");
			builder.OpenElement(95, "span");
			builder.AddAttribute(96, "class", "fw-bold " + (monthOverMonth >= 0 ? "posNr" : "negNr"));
			builder.AddContent(97, monthOverMonth.ToString("0"));
			builder.AddContent(98, "%");
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(99, "div");
			builder.AddAttribute(100, "class", "col col-4");
			// The span holds comma-joined values such as "0,120,0"; OnAfterRenderAsync asks the
			// page script to draw them as a sparkline.
			if (_invoices != null && _chart != null)
			{
				builder.OpenElement(101, "span");
				builder.AddAttribute(102, "class", "inlinesparkline");
				builder.AddContent(103, string.Join(",", _chart));
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(104, "div");
			builder.AddAttribute(105, "class", "row");
			builder.AddMarkupContent(106, "<div class=\"col col-6\"><h1>Invoices</h1></div>");
			builder.OpenElement(107, "div");
			builder.AddAttribute(108, "class", "col col-6 right");
			builder.OpenElement(109, "button");
			builder.AddAttribute(110, "class", "likeAButton btnSecondary btnSmall");
			// Refresh reruns LoadInvoices; the event callback re-renders once the task completes,
			// showing new totals and rows.
			builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadInvoices));
			builder.AddContent(112, "Refresh");
			builder.CloseElement();
			builder.AddMarkupContent(113, " &nbsp; ");
			builder.OpenElement(114, "button");
			builder.AddAttribute(115, "class", "likeAButton btnSecondary btnSmall");
			// Flips between the row list and the report grid; the callback triggers the re-render.
			builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showReport = !_showReport));
			builder.AddContent(117, "Reporting");
			builder.CloseElement();
			builder.CloseElement();

			if (_invoices != null)
			{
				if (_showReport)
				{
					// Year and Month form the grid rows, Buyer and Article the columns, and
					// AmountValue the measure; Filters starts empty.
					var fields = new[] { "Year", "Month", "Buyer", "Article", "AmountValue" }.ToList();
					var dimensions = new[] { "Year", "Month", "Buyer" }.ToList();
					var rows = new[] { "Year", "Month" }.ToList();
					var columns = new[] { "Buyer", "Article" }.ToList();
					var measures = new[] { "AmountValue" }.ToList();
					var filters = new List<string>();
					// Each invoice is wrapped with the accountant and contact lookup so the grid's
					// delegates below can read fields by name.
					var items = _invoices.Select(i => new InvoicePresenter(i, _accountant, _contactFinder)).ToList();

					builder.OpenComponent<DataGrid<InvoicePresenter>>(118);
					builder.AddAttribute(119, "Items", items);
					builder.AddAttribute(120, "Fields", fields);
					builder.AddAttribute(121, "Dimensions", dimensions);
					builder.AddAttribute(122, "Rows", rows);
					builder.AddAttribute(123, "Columns", columns);
					builder.AddAttribute(124, "Filters", filters);
					builder.AddAttribute(125, "Measures", measures);
					builder.AddAttribute(126, "GetString", new Func<InvoicePresenter, string, string>((item, field) => item.GetString(field)));
					builder.AddAttribute(127, "GetLong", new Func<InvoicePresenter, string, long>((item, field) => item.GetLong(field)));
					builder.AddAttribute(128, "GetFloat", new Func<InvoicePresenter, string, decimal>((item, field) => item.GetFloat(field)));
					builder.CloseComponent();
				}
				else
				{
					// Each row shows a status icon, the article, the client, an action button and
					// both amounts.
					foreach (var invoice in _invoices)
					{
						builder.OpenElement(129, "div");
						builder.AddAttribute(130, "class", "col col-12");
						builder.OpenElement(131, "div");
						builder.AddAttribute(132, "class", "row invoiceRow");

						builder.OpenElement(133, "div");
						builder.AddAttribute(134, "class", "col col-4");
						builder.OpenElement(135, "div");
						builder.AddAttribute(136, "class", "row");
						builder.OpenElement(137, "div");
						builder.AddAttribute(138, "class", "col-md-auto");
						// An error takes precedence over processing state; the ok icon appears
						// only for an error-free invoice whose automation has finished.
						if (!string.IsNullOrWhiteSpace(invoice.Error))
						{
							builder.OpenElement(139, "img");
							builder.AddAttribute(140, "src", "_content/Welrodex.Ada.Client.Lib/assets/invoice_nok.svg");
							builder.AddAttribute(141, "alt", invoice.Error);
							builder.CloseElement();
						}
						else if (!invoice.AutomationFinishedAt.HasValue)
						{
							builder.AddMarkupContent(142, "<img src=\"_content/Welrodex.Ada.Client.Lib/assets/invoice_maybe.svg\" alt=\"In processing\">");
						}
						else
						{
							builder.AddMarkupContent(143, "<img src=\"_content/Welrodex.Ada.Client.Lib/assets/invoice_ok.svg\" alt=\"All tasks done!\">");
						}
						builder.CloseElement();
						builder.OpenElement(144, "div");
						builder.AddAttribute(145, "class", "col onlyBig");
						builder.AddMarkupContent(146, "<div>Article:</div>");
						builder.OpenElement(147, "div");
						builder.AddAttribute(148, "class", "fw-bold");
						builder.AddContent(149, invoice.Article);
						builder.CloseElement();
						builder.CloseElement();
						builder.CloseElement();
						builder.CloseElement();

						builder.OpenElement(150, "div");
						builder.AddAttribute(151, "class", "col col-4");
						builder.OpenElement(152, "div");
						builder.AddAttribute(153, "class", "row onlyBig");
						builder.AddMarkupContent(154, "<div class=\"col-md-auto\"><img src=\"_content/Welrodex.Ada.Client.Lib/assets/invoice_contact.svg\"></div>");
						builder.OpenElement(155, "div");
						builder.AddAttribute(156, "class", "col onlyBig");
						builder.AddMarkupContent(157, "<div>Client:</div>");
						builder.OpenElement(158, "div");
						builder.AddAttribute(159, "class", "fw-bold");
						// Shows the matching contact's organization, or the raw address when no
						// contact is found.
						builder.AddContent(160, GetContactInfo(invoice.To));
						builder.CloseElement();
						builder.CloseElement();
						builder.CloseElement();
						builder.CloseElement();

						builder.OpenElement(161, "div");
						builder.AddAttribute(162, "class", "col col-4 right");
						builder.OpenElement(163, "div");
						builder.AddAttribute(164, "class", "row right");
						builder.OpenElement(165, "div");
						builder.AddAttribute(166, "class", "col");
						// The same precedence picks the action: reprocess for an error, print for
						// a finished invoice, a disabled icon otherwise.
						if (!string.IsNullOrWhiteSpace(invoice.Error))
						{
							builder.OpenElement(167, "span");
							builder.AddAttribute(168, "class", "likeAButton");
							// The foreach variable is fresh on each iteration, so each button's
							// lambda targets its own invoice.
							builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reprocess(invoice)));
							builder.AddMarkupContent(170, "<img src=\"_content/Welrodex.Ada.Client.Lib/assets/button_round_refresh.svg\" alt=\"Reprocess\">");
							builder.CloseElement();
						}
						else if (invoice.AutomationFinishedAt.HasValue)
						{
							builder.OpenElement(171, "span");
							builder.AddAttribute(172, "class", "likeAButton");
							builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PrintPdf(invoice)));
							builder.AddMarkupContent(174, "<img src=\"_content/Welrodex.Ada.Client.Lib/assets/button_round_pdf.svg\" alt=\"Print invoice\">");
							builder.CloseElement();
						}
						else
						{
							builder.AddMarkupContent(175, "<span><img src=\"_content/Welrodex.Ada.Client.Lib/assets/button_round_disabled.svg\"></span>");
						}
						builder.CloseElement();
						builder.OpenElement(176, "div");
						builder.AddAttribute(177, "class", "col");
						builder.OpenElement(178, "div");
						builder.AddAttribute(179, "class", "pricePrimary");
						// Amount in the invoice's own currency with two decimals, then a
						// non-breaking space and the currency code; the line below repeats it in
						// the alternative currency.
						builder.AddContent(180, invoice.GetAmount().ToString("0.00"));
						builder.OpenElement(181, "span");
						builder.AddContent(182, "\u00A0");
						builder.AddContent(183, invoice.Currency);
						builder.CloseElement();
						builder.CloseElement();
						builder.OpenElement(184, "div");
						builder.AddAttribute(185, "class", "priceSecondary right");
						builder.AddMarkupContent(186, "$ ");
						builder.AddContent(187, invoice.GetAmountInAlternativeCurrency().ToString("0.00"));
						builder.CloseElement();
						builder.CloseElement();
						builder.CloseElement();
						builder.CloseElement();
						builder.CloseElement();
						builder.CloseElement();
					}
				}
			}
			else
			{
				// Shown before invoices load and when the service returned null.
				builder.AddMarkupContent(188, "<span>Nothing yet!</span>");
			}
			builder.CloseElement();
			builder.CloseElement();
		}
		else
		{
			// The unlocker gets the accountant and current state, and reports changes through
			// UnlockedChanged, which flips this page to the unlocked branch.
			builder.OpenComponent<AccountantUnlocker>(189);
			builder.AddAttribute(190, "Accountant", _accountant);
			builder.AddAttribute(191, "Unlocked", _unlocked);
			builder.AddAttribute(192, "UnlockedChanged", EventCallback.Factory.Create<bool>(this, value => _unlocked = value));
			// The captured reference is what OnAfterRenderAsync uses to subscribe to lock changes.
			builder.AddComponentReferenceCapture(193, value => _unlocker = (AccountantUnlocker)value);
			builder.CloseComponent();
		}
	}

	/// <summary>
	/// The unlocker reference only exists after a render, so the subscription happens here rather
	/// than in OnParametersSetAsync.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		await base.OnAfterRenderAsync(firstRender);
		if (_unlocker != null && !_initialized)
		{
			_unlocker.LockUpdateAsync += LockUpdate;
			_initialized = true;
		}

		// Requires _unlocked because only then is the sparkline span in the page; the script call
		// runs once, after the span has been rendered.
		if (!_chartInitialized && _chart != null && _unlocked)
		{
			_chartInitialized = true;
			await JsRunTime.InvokeVoidAsync("MyLib.UpdateSparkLines");
		}
	}
	
	/// <summary>
	/// Loads the accountant on the first parameter set and again when Id changes, together with
	/// its address book. Later parameter sets with the same Id reuse the cached instance.
	/// </summary>
	protected override async Task OnParametersSetAsync()
	{
		await base.OnParametersSetAsync();
		// A blank Id keeps whatever is cached; a new accountant clears the contacts so SetState
		// fetches its own address book.
		if (!string.IsNullOrWhiteSpace(Id) && _accountant?.Id != Id)
		{
			_accountant = await Client.GetAccountantById(Id);
			_contacts = null;
			_contactFinder = null;
		}

		// Reached when the fetch yields nothing or no Id was ever given; the home page takes over.
		if (_accountant == null)
		{
			NavigationManager.NavigateTo("/", false, false);
			return;
		}

		// Inactive accountants are handed to a NavigateTo overload taking the accountant; the
		// method does not return here, so loading continues.
		if (!_accountant.IsActive)
		{
			NavigationManager.NavigateTo(_accountant);
		}

		_contactInfo = VCards.Deserializer.GetVCard(_accountant.ContactInfo);

		// SetState runs before LoadInvoices so contacts, when available, are ready for client
		// names.
		await SetState();
		await LoadInvoices();
	}

	/// <summary>
	/// Authenticates first and passes the result to the invoice request; the list is then sorted
	/// newest first and every figure and the chart are derived from it.
	/// </summary>
	private async Task LoadInvoices()
	{
		var authenticationResult = await AuthenticationStateProvider.Authenticate();
		_invoices = (await Client.GetInvoicesByAccountant(Id, authenticationResult))?.OrderByDescending(x => x.CreatedAt).ToList();
		
		_chart = GetChart();

		monthToDate = _invoices
			.Where(x => x.CreatedAt.Year == DateTime.Now.Year && x.CreatedAt.Month == DateTime.Now.Month)
			.Sum(x => x.GetAmountInAlternativeCurrency());
		// The previous month is compared only up to today's day number, e.g. on 15 March it sums
		// February 1 to 15.
		var monthToDatePrevious = _invoices
			.Where(x => x.CreatedAt.Year == DateTime.Now.AddMonths(-1).Year && x.CreatedAt.Month == DateTime.Now.AddMonths(-1).Month && x.CreatedAt.Day <= DateTime.Now.AddMonths(-1).Day)
			.Sum(x => x.GetAmountInAlternativeCurrency());
		yearToDate = _invoices
			.Where(x => x.CreatedAt.Year == DateTime.Now.Year)
			.Sum(x => x.GetAmountInAlternativeCurrency());
		// The previous year is cut off at this same moment one year ago, giving a like-for-like
		// year to date.
		var yearToDatePrevious = _invoices
			.Where(x => x.CreatedAt.Year == DateTime.Now.AddYears(-1).Year && x.CreatedAt <= DateTime.Now.AddYears(-1))
			.Sum(x => x.GetAmountInAlternativeCurrency());
		// Growth in percent, e.g. 150 now against 120 before gives 150 * 100 / 120 - 100 = 25; a
		// zero previous total yields 100.
		monthOverMonth = monthToDatePrevious == 0 ? 100 : monthToDate * 100 / monthToDatePrevious - 100;
		yearOverYear = yearToDatePrevious == 0 ? 100 : yearToDate * 100 / yearToDatePrevious - 100;
	}

	/// <summary>
	/// Returns null when no invoices are loaded, which hides the sparkline.
	/// </summary>
	private int[] GetChart()
	{
		if (_invoices == null)
		{
			return null;
		}

		const int days = 15;
		var chart = new int[days];
		// Invoices are grouped by short date text in the current culture; both the keys and the
		// lookups below use the same format, so they match.
		var invoiceLookup = _invoices.ToLookup(x => x.CreatedAt.Date.ToShortDateString());
		var now = DateTime.Now.Date;
		// Day i counts back from today: i = 0 lands at index 14 and i = 14 at index 0, so the
		// array reads oldest to newest.
		for (var i = 0; i < days; i++)
		{
			var date = now.AddDays(-i).ToShortDateString();
			var invoicesOnDate = invoiceLookup[date].ToList();
			var amountOnDate = invoicesOnDate.Sum(x => x.GetAmountInAlternativeCurrency());
			// Rounds the day's total to the nearest whole number, e.g. 12.6 becomes 13.
			var value = Convert.ToInt32(amountOnDate);
			chart[days - i - 1] = value;
		}
		
		return chart;
	}

	/// <summary>
	/// Also called when the unlocker reports a lock change, so it must be safe to run repeatedly.
	/// The address book is fetched at most once per accountant shown.
	/// </summary>
	private async Task SetState()
	{
		if (_unlocked && _accountant != null)
		{
			if (_contacts == null)
			{
				// The address book is fetched only when a URL exists and one of its access rights
				// carries the accountant's own public key; otherwise an empty list is stored.
				if (!string.IsNullOrWhiteSpace(_accountant.AddressBookUrl)
					&& _accountant.AddressBookAccessRights.Any(x => x.PublicKey == _accountant.PublicKey))
				{
					// The mnemonic and password are obtained before the spinner is shown and are
					// used to decrypt the address book.
					var mnemonic = await Mnemonics.GetMnemonic(_accountant);
					var password = await Mnemonics.GetPassword(_accountant);

					await JsRunTime.InvokeVoidAsync("MyLib.ShowSpinner", "Loading encrypted address book from IPFS");
					try
					{
						_contacts =
							await Encryption.GetAddressBook(_accountant, new Mnemonic(mnemonic), password);
						// The lookup is built from the decrypted contacts keyed for this
						// accountant and is what FindContact searches.
						_contactFinder = _contacts.ToLookup(_accountant);
						// Modals close about one second later in the background; this task is not
						// awaited, so SetState continues immediately.
						Task.Run(async () =>
						{
							await Task.Delay(1000);
							await JsRunTime.InvokeVoidAsync("MyLib.CloseAllModals");
						});
					}
					catch (Exception e)
					{
						// Storing an empty list on failure stops later calls from retrying; the
						// spinner is replaced by the error message.
						_contacts = new List<VCard>();
						await JsRunTime.InvokeVoidAsync("MyLib.HideSpinner", e.Message, false);
					}
				}
				else
				{
					_contacts =  new List<VCard>();
				}
			}

			// Requested on every unlocked call so counts and client names refresh even when
			// contacts were already loaded.
			StateHasChanged();
		}
	}
	
	/// <summary>
	/// For example, an address with no matching contact is shown as the address itself.
	/// </summary>
	private string GetContactInfo(string address)
	{
		var contact = _contactFinder?.FindContact(address, false);
		return contact?.Organization ?? address;
	}

	/// <summary>
	/// The lockState argument is not used; SetState reads _unlocked instead.
	/// </summary>
	private async Task LockUpdate(bool lockState)
	{
		await SetState();
	}

	/// <summary>
	/// Builds printable HTML from the invoice, accountant and contacts and passes it to the page
	/// script for printing.
	/// </summary>
	private async Task PrintPdf(Invoice invoice)
	{
		JsRunTime.InvokeVoidAsync("MyLib.OpenForPrint",
			invoice.GetInvoiceAsHtml(_accountant, _contacts));
	}
	
	private async Task Reprocess(Invoice invoice)
	{
		// Uses the browser's confirm dialog; cancelling returns before anything is sent.
		var confirmed = await JsRunTime.InvokeAsync<bool>("confirm", "Are you sure you wish to re-run automations for this invoice? This might send duplicate emails if emails were already sent out.");
		if (!confirmed)
		{
			return;
		}

		await JsRunTime.InvokeVoidAsync("MyLib.ShowSpinner",
			"Starting reprocessing of invoice");

		// The server call runs while the spinner is shown; modals are then closed about one second
		// later in the background.
		await Client.Reprocess(_accountant, invoice);
		
		Task.Run(async () =>
		{
			await Task.Delay(1000);
			await JsRunTime.InvokeVoidAsync("MyLib.CloseAllModals");
		});
	}
}
