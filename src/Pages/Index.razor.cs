/*
 * Renders the landing page at "/" with a header, a hero, the how-it-works steps, two lists of
 * accountants and a footer. On initialization it first resolves the user's authentication result
 * and then fetches the accountant list for that result. Until the authentication result exists,
 * BuildRenderTree emits only the page title; once it exists, the full page is drawn. Accountants
 * are split by whether IsMine reports true, and each one is shown as a linked row that may carry
 * an invoice badge. The "Add new" button navigates to setup, and a log-in link is added only for
 * users who are not authenticated.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Welrodex.Ada.App.Model;
using Welrodex.Ada.Client.Lib.Helpers;
using Welrodex.Ada.Client.Lib.Shared;
using Welrodex.Lib.Helpers;

namespace Welrodex.Ada.Client.Lib.Pages
{
	[Route("/")]
	[Layout(typeof(IndexLayout))]
	public class Index : ComponentBase
	{
		/// <summary>
		/// Extra attribute added to every element opened through the builder. It is the same token
		/// that appears inside each literal markup string, so dynamically built elements and static
		/// markup carry matching attributes. If one changes, the other must change with it.
		/// </summary>
		private const string Scope = "b-vczikxkigu";

		/// <summary>
		/// Injected services are filled in by dependency injection before OnInitializedAsync runs,
		/// which is why null! is enough to silence the nullable warning.
		/// </summary>
		[Inject] AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;
		[Inject] AccountServiceClient Client { get; set; } = null!;
		[Inject] NavigationManager NavigationManager { get; set; } = null!;

		/// <summary>
		/// Stays null until GetList returns. If it is null or empty, both accountant sections are
		/// skipped entirely.
		/// </summary>
		Accountant[]? AccountantList;
		/// <summary>
		/// Null until Authenticate completes. BuildRenderTree relies on this field to tell the
		/// first render, which happens while initialization is still awaiting, apart from the
		/// complete page.
		/// </summary>
		AuthenticationResult? AuthState;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// The title is emitted before the early return, so the browser tab has its text even
			// during the short render that shows nothing else.
			builder.OpenComponent<PageTitle>(0);
			builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Ada, your autonomous decentralized accountant")));
			builder.CloseComponent();

			// Blazor renders once when OnInitializedAsync first yields and again when it finishes.
			// Returning here keeps the page body, and the AuthState dereferences below, out of
			// that first pass.
			if (AuthState == null)
			{
				return;
			}

			builder.AddMarkupContent(3, "<div class=\"topWhite\" b-vczikxkigu></div>\r\n");

			// Opens the header: section > row > col-5 > posterInfo > row > col-md-auto > button.
			// The CloseElement calls that follow must unwind this nesting in exactly that order.
			builder.OpenElement(4, "section");
			builder.AddAttribute(5, "class", "header wideSection");
			builder.AddAttribute(6, Scope);
			builder.OpenElement(7, "div");
			builder.AddAttribute(8, "class", "row");
			builder.AddAttribute(9, Scope);

			builder.OpenElement(10, "div");
			builder.AddAttribute(11, "class", "col col-5");
			builder.AddAttribute(12, Scope);
			builder.AddMarkupContent(13, "<div b-vczikxkigu><img alt=\"Ada big logo\" class=\"bigLogo\" src=\"_content/Welrodex.Ada.Client.Lib/assets/big_logo.svg\" b-vczikxkigu></div>\r\n\t\t\t");
			builder.OpenElement(14, "div");
			builder.AddAttribute(15, "class", "posterInfo");
			builder.AddAttribute(16, Scope);
			builder.AddMarkupContent(17, "<div class=\"onlyBig\" b-vczikxkigu><h1 b-vczikxkigu>Autonomous decentralized accountant.</h1>\r\n\t\t\t\t\t<span b-vczikxkigu>\r\n\t\t\t\t\t\tAda listens for Blockchain events and creates invoices for you.\r\n\t\t\t\t\t\tUse blockchain while staying compliant and safe!\r\n\t\t\t\t\t</span></div>\r\n\t\t\t\t");
			builder.OpenElement(18, "div");
			builder.AddAttribute(19, "class", "row");
			builder.AddAttribute(20, Scope);
			builder.OpenElement(21, "div");
			builder.AddAttribute(22, "class", "col-md-auto");
			builder.AddAttribute(23, Scope);
			builder.OpenElement(24, "button");
			builder.AddAttribute(25, "type", "button");
			builder.AddAttribute(26, "class", "btnPrimary likeAButton btnBig");
			// EventCallback.Factory.Create binds Next to this component, so Blazor re-renders it
			// after the click is handled.
			builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
			builder.AddAttribute(28, Scope);
			builder.AddContent(29, "Add new");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			// Closes col-5, so the spacer column and the labels column below become siblings
			// inside the header row.
			builder.CloseElement();

			builder.AddMarkupContent(30, "\r\n\t\t");
			builder.AddMarkupContent(31, "<div class=\"col col-5\" b-vczikxkigu>\r\n\t\t\t&nbsp;\r\n\t\t</div>\r\n\t\t");
			builder.AddMarkupContent(32, "<div class=\"col col-2\" b-vczikxkigu><div class=\"row labels\" b-vczikxkigu><div class=\"col col-12 \" b-vczikxkigu><img alt=\"EU Mica ready\" class=\"nearLogo\" src=\"_content/Welrodex.Ada.Client.Lib/assets/label_eu.svg\" b-vczikxkigu>\r\n\t\t\t\t\t<img alt=\"Hosted in Switzerland\" class=\"nearLogo\" src=\"_content/Welrodex.Ada.Client.Lib/assets/label_swiss.svg\" b-vczikxkigu>\r\n\t\t\t\t\t<img alt=\"Made with Welrodex\" class=\"nearLogo\" src=\"_content/Welrodex.Ada.Client.Lib/assets/label_welrodex.svg\" b-vczikxkigu></div></div></div>");
			// These two calls close the header row and then the header section.
			builder.CloseElement();
			builder.CloseElement();

			builder.AddMarkupContent(33, "\r\n");
			builder.AddMarkupContent(34, "<div class=\"hero\" b-vczikxkigu><div class=\"section wideSection\" b-vczikxkigu><div class=\"row\" b-vczikxkigu><div class=\"col col-5\" b-vczikxkigu></div>\r\n\t\t\t<div class=\"col col-5 bigAccountant\" b-vczikxkigu><img alt=\"big accountant\" src=\"_content/Welrodex.Ada.Client.Lib/assets/accountant.webp\" b-vczikxkigu></div>\r\n\t\t\t<div class=\"col col-2\" b-vczikxkigu></div></div></div>\r\n\t<div class=\"sliderrow\" b-vczikxkigu></div></div>");

			// AuthState is non-null at this point because of the early return above.
			if (!AuthState.IsAuthenticated)
			{
				builder.AddMarkupContent(35, "<a class=\"login btnTertiary btnSmall\" href=\"/authentication/login\" b-vczikxkigu>Log-in</a>");
			}

			builder.AddMarkupContent(36, "<section class=\"howItWorksSection\" b-vczikxkigu><div class=\"row\" b-vczikxkigu><div class=\"col col-12\" b-vczikxkigu><h1 class=\"subheader\" b-vczikxkigu>How it works?</h1></div>\r\n\t\t<div class=\"col col-4 stepsCol\" b-vczikxkigu><div class=\"stepsImage\" b-vczikxkigu><img alt=\"step 1\" src=\"_content/Welrodex.Ada.Client.Lib/assets/step1.webp\" b-vczikxkigu></div>\r\n\t\t\t<div class=\"stepsText\" b-vczikxkigu><h2 b-vczikxkigu>Create accountant</h2></div></div>\r\n\t\t<div class=\"col col-4 stepsCol\" b-vczikxkigu><div class=\"stepsImage\" b-vczikxkigu><img alt=\"step 2\" src=\"_content/Welrodex.Ada.Client.Lib/assets/step2.webp\" b-vczikxkigu></div>\r\n\t\t\t<div class=\"stepsText\" b-vczikxkigu><h2 b-vczikxkigu>Link your address book</h2></div></div>\r\n\t\t<div class=\"col col-4 stepsCol\" b-vczikxkigu><div class=\"stepsImage\" b-vczikxkigu><img alt=\"step 3\" src=\"_content/Welrodex.Ada.Client.Lib/assets/step3.webp\" b-vczikxkigu></div>\r\n\t\t\t<div class=\"stepsText\" b-vczikxkigu><h2 b-vczikxkigu>Get invoices and reports</h2></div></div></div></section>");

			// The lists only render after GetList has produced at least one accountant.
			if (AccountantList != null && AccountantList.Any())
			{
				// ToLookup returns an empty sequence for a key that has no items, so both
				// byOwnership[true] and byOwnership[false] are safe to query. For example, with
				// three accountants where IsMine is true for one, "My accountants" shows one row
				// and "Public accountants" shows two.
				var byOwnership = AccountantList.ToLookup(accountant => accountant.IsMine(AuthState));

				if (byOwnership[true].Any())
				{
					builder.OpenElement(37, "section");
					builder.AddAttribute(38, Scope);
					builder.AddMarkupContent(39, "<div class=\"row\" b-vczikxkigu><div class=\"col col-12\" b-vczikxkigu><h1 class=\"subheader\" b-vczikxkigu>My accountants</h1></div></div>");
					// Every iteration reuses sequence numbers 40–64. Blazor diffs by these fixed
					// positions, and with no key attribute, rows are matched to the previous
					// render by their order.
					foreach (var accountant in byOwnership[true])
					{
						builder.OpenElement(40, "div");
						builder.AddAttribute(41, "class", "row");
						builder.AddAttribute(42, Scope);
						builder.OpenElement(43, "div");
						builder.AddAttribute(44, "class", "col col-12");
						builder.AddAttribute(45, Scope);
						builder.OpenElement(46, "a");
						builder.AddAttribute(47, "class", "accountantPoster row");
						// Each row links to the URL that GetUrl builds for that accountant.
						builder.AddAttribute(48, "href", NavigationManager.GetUrl(accountant));
						builder.AddAttribute(49, Scope);
						builder.OpenElement(50, "div");
						builder.AddAttribute(51, "class", "col");
						builder.AddAttribute(52, Scope);
						builder.OpenElement(53, "span");
						builder.AddAttribute(54, "class", "name");
						builder.AddAttribute(55, Scope);
						// AddContent writes the name as text, not as markup, so any HTML
						// characters in a name are not interpreted.
						builder.AddContent(56, accountant.Name);
						builder.CloseElement();
						builder.CloseElement();
						builder.AddMarkupContent(57, "\r\n\t\t\t\t\t\t\t");
						builder.OpenElement(58, "div");
						builder.AddAttribute(59, "class", "col right");
						builder.AddAttribute(60, Scope);
						// The badge is shown whenever InvoiceCount has a value, including zero.
						// Only a null count hides it.
						if (accountant.InvoiceCount.HasValue)
						{
							builder.OpenElement(61, "span");
							builder.AddAttribute(62, "class", "badge rounded-pill bg-danger");
							builder.AddAttribute(63, Scope);
							builder.AddContent(64, accountant.InvoiceCount);
							builder.CloseElement();
						}
						builder.CloseElement();
						builder.CloseElement();
						builder.CloseElement();
						builder.CloseElement();
					}
					builder.CloseElement();
				}

				if (byOwnership[false].Any())
				{
					builder.OpenElement(65, "section");
					builder.AddAttribute(66, Scope);
					builder.AddMarkupContent(67, "<div class=\"row\" b-vczikxkigu><div class=\"col col-12\" b-vczikxkigu><h1 class=\"subheader\" b-vczikxkigu>Public accountants</h1></div></div>");
					// Follows the owned-section layout but uses its own range of sequence numbers,
					// 65–91, so the two loops never share diff positions.
					foreach (var accountant in byOwnership[false])
					{
						builder.OpenElement(68, "div");
						builder.AddAttribute(69, "class", "row");
						builder.AddAttribute(70, Scope);
						builder.OpenElement(71, "div");
						builder.AddAttribute(72, "class", "col col-12");
						builder.AddAttribute(73, Scope);
						builder.OpenElement(74, "a");
						builder.AddAttribute(75, "class", "accountantPoster row");
						builder.AddAttribute(76, "href", NavigationManager.GetUrl(accountant));
						builder.AddAttribute(77, Scope);
						builder.OpenElement(78, "div");
						builder.AddAttribute(79, "class", "col");
						builder.AddAttribute(80, Scope);
						builder.OpenElement(81, "span");
						// This name span gets only the scope attribute, with no class, unlike the
						// span in the owned section.
						builder.AddAttribute(82, Scope);
						builder.AddContent(83, accountant.Name);
						builder.CloseElement();
						builder.CloseElement();
						builder.AddMarkupContent(84, "\r\n\t\t\t\t\t\t\t");
						builder.OpenElement(85, "div");
						builder.AddAttribute(86, "class", "col right");
						builder.AddAttribute(87, Scope);
						// Same rule as above: a count of 0 still shows a badge, and only null
						// hides it.
						if (accountant.InvoiceCount.HasValue)
						{
							builder.OpenElement(88, "span");
							builder.AddAttribute(89, "class", "badge rounded-pill bg-danger");
							builder.AddAttribute(90, Scope);
							builder.AddContent(91, accountant.InvoiceCount);
							builder.CloseElement();
						}
						builder.CloseElement();
						builder.CloseElement();
						builder.CloseElement();
						builder.CloseElement();
					}
					builder.CloseElement();
				}
			}

			// Static closing content follows: a screenshot, a repeat of the tagline (carrying the
			// onlySmall class), and explanatory text. It is rendered for every user whatever the
			// list state.
			builder.AddMarkupContent(92, "<section class=\"darker furtherReading\" b-vczikxkigu><div class=\"row\" b-vczikxkigu><div class=\"col col-12 screenshotRow\" b-vczikxkigu><div b-vczikxkigu><img src=\"_content/Welrodex.Ada.Client.Lib/assets/screen1.png\" b-vczikxkigu></div></div>\r\n\t\t<div class=\"col col-12 onlySmall\" b-vczikxkigu><h1 class=\"subheader\" b-vczikxkigu>Autonomous decentralized accountant.</h1>\r\n\t\t\t<p class=\"font-weight-bold\" b-vczikxkigu>\r\n\t\t\t\tAda listens for Blockchain events and creates invoices for you.\r\n\t\t\t\tUse blockchain while staying compliant and safe!\r\n\t\t\t</p></div>\r\n\t\t<div class=\"col col-12\" b-vczikxkigu><p b-vczikxkigu><b b-vczikxkigu>\r\n\t\t\t\t\tMerging the blockchain world with traditional accounting can get complex.\r\n\t\t\t\t</b>\r\n\t\t\t\t<br b-vczikxkigu>\r\n\t\t\t\tProblems like uncounted cashflow from unknown addresses, differentiating between corporate and end-user addresses,\r\n\t\t\t\tmanaging large amounts of recurring payments can all lead to a disaster if not properly accounted.\r\n\t\t\t</p>\r\n\t\t\t<p b-vczikxkigu><b b-vczikxkigu>\r\n\t\t\t\t\tAda helps by keeping track of all incoming and outgoing invoices and your address book.\r\n\t\t\t\t\tIt also sends invoices for you by email and provides some neat statistics and aggregations.\r\n\t\t\t\t</b></p>\r\n\t\t\t<p b-vczikxkigu><a href=\"https://articles.example/ada-introduction\" b-vczikxkigu>Read more →</a></p></div></div></section>\r\n\r\n");
			// Footer link tree and small logo, rendered as fixed markup with no event handlers.
			builder.AddMarkupContent(93, "<section class=\"linktree\" b-vczikxkigu><div class=\"row\" b-vczikxkigu><div class=\"col col-3\" b-vczikxkigu><ul b-vczikxkigu><li b-vczikxkigu>\r\n\t\t\t\t\tMain page\r\n\t\t\t\t</li>\r\n\t\t\t\t<li b-vczikxkigu>\r\n\t\t\t\t\tAdd new accountant\r\n\t\t\t\t</li>\r\n\t\t\t\t<li b-vczikxkigu>\r\n\t\t\t\t\tBrowse accountants\r\n\t\t\t\t</li></ul></div>\r\n\t\t<div class=\"col col-3\" b-vczikxkigu><ul b-vczikxkigu><li b-vczikxkigu>\r\n\t\t\t\t\tHow it works?\r\n\t\t\t\t</li>\r\n\t\t\t\t<li b-vczikxkigu>\r\n\t\t\t\t\tWhat is MiCA?\r\n\t\t\t\t</li>\r\n\t\t\t\t<li b-vczikxkigu>\r\n\t\t\t\t\tWhat is Welrodex?\r\n\t\t\t\t</li></ul></div>\r\n\t\t<div class=\"col col-3\" b-vczikxkigu><ul b-vczikxkigu><li b-vczikxkigu>\r\n\t\t\t\t\tTeam\r\n\t\t\t\t</li>\r\n\t\t\t\t<li b-vczikxkigu>\r\n\t\t\t\t\tAbout\r\n\t\t\t\t</li>\r\n\t\t\t\t<li b-vczikxkigu>\r\n\t\t\t\t\tPrivacy\r\n\t\t\t\t</li></ul></div>\r\n\t\t<div class=\"col col-3\" b-vczikxkigu><img alt=\"Ada small logo\" class=\"smallLogo\" src=\"_content/Welrodex.Ada.Client.Lib/assets/big_logo.svg\" b-vczikxkigu>\r\n\t\t\t<div b-vczikxkigu>Copyright &copy;2022 Ada</div></div></div></section>");
		}

		/// <summary>
		/// Handler for "Add new". The relative "setup" is resolved against the app's base URI by
		/// NavigationManager.
		/// </summary>
		private void Next()
		{
			NavigationManager.NavigateTo("setup");
		}

		/// <summary>
		/// The order matters: GetList takes the authentication result, so it can only run after
		/// Authenticate. Blazor triggers the second render once both awaits finish, which is when
		/// the full page appears.
		/// </summary>
		protected override async Task OnInitializedAsync()
		{
			await base.OnInitializedAsync();
			AuthState = await AuthenticationStateProvider!.Authenticate();
			AccountantList = await Client.GetList(AuthState);
		}
	}
}
