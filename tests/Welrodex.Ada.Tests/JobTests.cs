/*
 * Drives the app's pages end to end with bUnit. Each test builds an AdaContext, seeds data through
 * the service clients or the test servers' HTTP API, renders a page and acts on its inputs and
 * buttons. It then checks both the navigation URI and what the service clients and server stores
 * hold afterwards. context.Browser supplies return values for named JavaScript calls through
 * Answers and logs the calls with their arguments for the tests to read back. Saved and
 * ShareWithAda build an accountant at a given editing step, so each test starts at its own page
 * instead of replaying the earlier ones.
 */
using System.Net.Http.Json;
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using NBitcoin.DataEncoders;
using VCards;
using VCards.Serializer;
using Welrodex.Ada.App.Model;
using Welrodex.Ada.App.Model.Helpers;
using Welrodex.Ada.Client.Lib.Helpers;
using Welrodex.Ada.Client.Lib.Pages;
using Welrodex.Ada.Client.Lib.Shared;
using Welrodex.Lib.Shared.Blockchain;
using Welrodex.Model;
using Welrodex.Stubs.Servers;
using Welrodex.Stubs.SignIn;
using IndexPage = Welrodex.Ada.Client.Lib.Pages.Index;
using Mnemonic = Welrodex.Cryptography.Mnemonic;

namespace Welrodex.Ada.Tests;

/// <summary>
/// The jobs of the app, in flow order, each through the library's own pages against the
/// stand-in servers.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The one password used everywhere: Saved derives each accountant's PublicKey from the phrase
    /// with it and sets it through MnemonicServiceClient, and the pages are unlocked with it.
    /// </summary>
    private const string Password = "correct horse";
    /// <summary>
    /// JSON answer given to contract method calls: an item and a null error.
    /// </summary>
    private const string Ok = """{"item":"0x1","error":null}""";
    /// <summary>
    /// BuyerAddress is in the Buyer() card. OtherAddress is in no card until the Reprocess step of
    /// the accountant page test, which is why its invoice fails at first.
    /// </summary>
    private const string BuyerAddress = "0xB0B0000000000000000000000000000000000001";
    private const string OtherAddress = "0x9999000000000000000000000000000000000002";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Longer than Wait because creating the accountant waits on building and deploying the
    /// contract before the page navigates.
    /// </summary>
    private static readonly TimeSpan Compile = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task EthereumDeployCompilesTheWorkflowAndStoresTheContract()
    {
        using var context = new AdaContext();
        // The wallet answers with a mixed-case contract address; the stored EthereumTestnet
        // checked below is its lower-case form.
        context.Browser.Answers["MyLib.EthereumDeploy"] = _ => "\"0xAbCdEf0000000000000000000000000000000001\"";
        context.Browser.Answers["MyLib.RunMethodEthereum"] = _ => Ok;
        var page = context.Render<SetUp>();
        // SetUp without an Id moves to /setup/{id}, and the test takes that id from the URI's last
        // segment.
        page.WaitForAssertion(() => Assert.Contains("/setup/", Uri(context)), Wait);
        var id = Uri(context).Split('/').Last();
        // A reload of the new address before anything is saved keeps that accountant.
        page = context.Render<SetUp>(p => p.Add(x => x.Id, id));

        await Type(page.WaitForElement("input[type=text]", Wait), "Ada Ethereum");
        await Button(page, "Connect wallet").ClickAsync(new MouseEventArgs());
        Button(page, "Create accountant").Click();

        // The page moves to /keyconfig/{id} only after the deploy and the contract call. On
        // timeout, Shown lists the messages the page gave.
        page.WaitForAssertion(() => Assert.True(Uri(context).EndsWith("/keyconfig/" + id), Shown(context)), Compile);
        var stored = (await context.Get<AccountServiceClient>().GetAccountantById(id))!;
        Assert.True(stored.IsDeployed);
        Assert.Equal(AccountantEditStep.KeyConfig, stored.EditStep);
        Assert.Equal("Ada Ethereum", stored.Name);
        Assert.Equal("0xabcdef0000000000000000000000000000000001", stored.EthereumTestnet);
        // deploy[1] is the contract source, which must name the method, and deploy[2] its compiled
        // bytecode.
        var deploy = Assert.Single(context.Browser.CallsTo("MyLib.EthereumDeploy"));
        Assert.Contains("addAccountant", (string)deploy[1]!);
        Assert.NotEmpty(((EthereumRpcBasedWallet.CompiledBytecode)deploy[2]!).@object!);
        var run = Assert.Single(context.Browser.CallsTo("MyLib.RunMethodEthereum"));
        // run[2..4] holds the contract address the wallet returned, exactly as returned, followed
        // by the method name.
        Assert.Equal(new object?[] { "0xAbCdEf0000000000000000000000000000000001", "addAccountant" }, run[2..4]);
        // The workflow server keeps a workflow titled after the accountant id, marked deployed,
        // whose ABI has the method.
        var workflow = Server<WorkflowStore>().Workflows.Values.Single(x => x.Title == "Ada accountant " + id);
        Assert.True(workflow.IsDeployed);
        Assert.Contains("addAccountant", workflow.Abi);
    }

    [Fact]
    public async Task NearDeployCompilesToWasmAndStoresTheAccount()
    {
        using var context = new AdaContext();
        var accountant = await Save(context, new Accountant { Name = "Ada Near" });
        // The Near deploy answers with its second argument, the account name, as the deployed
        // address.
        context.Browser.Answers["MyLib.DeployContractFromJson"] = args => $"\"{args[1]}\"";
        context.Browser.Answers["MyLib.RunMethod"] = _ => Ok;
        var other = await Save(context, new Accountant { Name = "Ada Other" });
        // The page is first shown for another accountant and then given this one's Id, so the name
        // check below catches values left over from the first.
        var page = context.Render<SetUp>(p => p.Add(x => x.Id, other.Id));
        page.WaitForElement("select", Wait);
        // The router reuses the page when only the Id changes.
        page.Render(p => p.Add(x => x.Id, accountant.Id));
        page.WaitForAssertion(() => Assert.Equal("Ada Near", page.Find("input[type=text]").GetAttribute("value")), Wait);

        // Typing into the select picks Near; the account name then goes into the chain selector's
        // own text box, not the name box.
        await Type(page.WaitForElement("select", Wait), "Near");
        await Type(page.Find(".blockchainSelector input[type=text]"), "ada-books.testnet");
        await Button(page, "Connect wallet").ClickAsync(new MouseEventArgs());
        Button(page, "Create accountant").Click();

        page.WaitForAssertion(() => Assert.True(Uri(context).EndsWith("/keyconfig/" + accountant.Id), Shown(context)), Compile);
        var deploy = Assert.Single(context.Browser.CallsTo("MyLib.DeployContractFromJson"));
        Assert.Equal("ada-books.testnet", deploy[1]);
        // deploy[2] is the compiled contract as text; only its start is checked.
        Assert.StartsWith("AGFzbQ", (string)deploy[2]!);
        // The fourth argument of RunMethod is the method name.
        Assert.Equal("addAccountant", Assert.Single(context.Browser.CallsTo("MyLib.RunMethod"))[3]);
        var stored = (await context.Get<AccountServiceClient>().GetAccountantById(accountant.Id))!;
        Assert.True(stored.IsDeployed);
        Assert.Equal(Blockchain.Near, stored.SelectedChain);
        Assert.Equal("ada-books.testnet", stored.NearTestnet);
    }

    [Fact]
    public async Task KeyPhraseIsConfirmedAndPasswordGivesThePublicKey()
    {
        using var context = new AdaContext();
        var accountant = await Save(context, new Accountant { Name = "Ada Keys", IsDeployed = true, EditStep = AccountantEditStep.KeyConfig });
        var other = await Save(context, new Accountant { Name = "Ada Other", IsDeployed = true, EditStep = AccountantEditStep.KeyConfig });
        var page = context.Render<KeyConfig>(p => p.Add(x => x.Id, other.Id));
        page.WaitForElement("textarea", Wait);
        // The router reuses the page when only the Id changes.
        page.Render(p => p.Add(x => x.Id, accountant.Id));
        // The textarea must show the phrase the page stored under mnemonic_{id} for this
        // accountant, not the other one's.
        page.WaitForAssertion(() => Assert.Equal(context.Browser.LocalStorage.GetValueOrDefault($"mnemonic_{accountant.Id}"), page.Find("textarea").TextContent), Wait);

        var words = page.Find("textarea").TextContent.Split(' ');
        Assert.Equal(12, words.Length);
        await Button(page, "Next").ClickAsync(new MouseEventArgs());
        // The page asks for one word by a heading such as "#5 ...". The number between '#' and the
        // first space is 1-based, so for 5, words[4] is typed.
        var asked = page.FindAll("h2").Select(x => x.TextContent).Single(x => x.StartsWith('#'));
        await Type(page.Find("input[type=text]"), words[int.Parse(asked[1..asked.IndexOf(' ')]) - 1]);
        await Button(page, "Confirm").ClickAsync(new MouseEventArgs());
        await Type(page.FindAll("input[type=password]")[0], Password);
        await Type(page.FindAll("input[type=password]")[1], Password);
        Button(page, "Set password").Click();

        page.WaitForAssertion(() => Assert.EndsWith("/contacts/" + accountant.Id, Uri(context)), Wait);
        var stored = (await context.Get<AccountServiceClient>().GetAccountantById(accountant.Id))!;
        // The stored key must equal what Mnemonic derives from the shown words and the password,
        // which shows the page used this phrase.
        Assert.Equal(new Mnemonic(string.Join(" ", words)).GetPublicKey(Password), stored.PublicKey);
        Assert.Equal(AccountantEditStep.Contacts, stored.EditStep);
    }

    [Fact]
    public async Task ContactsAreSavedEncryptedUploadedAndShared()
    {
        using var context = new AdaContext();
        var (accountant, mnemonic) = await Saved(context, AccountantEditStep.Contacts);
        var page = context.Render<Contacts>(p => p.Add(x => x.Id, accountant.Id));

        // Button throws until the button exists, so WaitForAssertion retries until the page has
        // unlocked and drawn the editor.
        page.WaitForAssertion(() => Button(page, "Save contact info"), Wait);
        // Unlocking redraws the page twice in one go (unlocked, then the empty address book),
        // the second time resetting the editor: type once both are done.
        await page.InvokeAsync(() => Type(Field(page, "Organisation"), "Alice Accounting Ltd"));
        await Button(page, "Save contact info").ClickAsync(new MouseEventArgs());
        // A vCard 3.0 card with N, FN and ORG plus the wallet extension holding BuyerAddress; its
        // ORG must then show on the page.
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(
            "BEGIN:VCARD\r\nVERSION:3.0\r\nN:Muster;Anna;;;\r\nFN:Anna Muster\r\nORG:Muster AG\r\n" +
            $"EMAIL;type=WORK:anna@muster.example\r\nX-ADA-WALLET-ETHEREUM:{BuyerAddress}\r\nEND:VCARD\r\n", "anna.vcf"));
        page.WaitForAssertion(() => Assert.True(page.Markup.Contains("Muster AG"), Shown(context)), Wait);
        // Encrypt and upload stores the book, gives the owner's key access and moves on to
        // /automation/{id}.
        Button(page, "Encrypt and upload").Click();

        page.WaitForAssertion(() => Assert.True(Uri(context).EndsWith("/automation/" + accountant.Id), Shown(context)), Wait);
        var stored = (await context.Get<AccountServiceClient>().GetAccountantById(accountant.Id))!;
        Assert.Equal(AccountantEditStep.Automation, stored.EditStep);
        // The accountant's own card now carries the organisation typed into the editor.
        Assert.Equal("Alice Accounting Ltd", Deserializer.GetVCard(stored.ContactInfo)!.Organization);
        Assert.NotNull(stored.AddressBookUrl);
        // Before Automation, only the owner's public key has access to the book.
        Assert.Equal(accountant.PublicKey, Assert.Single(stored.AddressBookAccessRights).PublicKey);
        // Reading the book back with the owner's phrase and password shows it was encrypted for
        // that key.
        var book = await context.Get<EncryptionServiceClient>().GetAddressBook(stored, mnemonic, Password);
        var anna = Assert.Single(book);
        Assert.Equal("Muster AG", anna.Organization);
        Assert.Equal(BuyerAddress, anna.GetExtension("X-ADA-WALLET-ETHEREUM"));
    }

    [Fact]
    public async Task AnAddressBookThatFailsToLoadIsNotUploadedOver()
    {
        using var context = new AdaContext();
        var (accountant, _) = await Saved(context, AccountantEditStep.Review, null, Buyer());
        // The gateway doesn't hold this book.
        accountant.AddressBookUrl = IpfsStore.Cid("gone"u8.ToArray());
        await Save(context, accountant);
        var page = context.Render<Contacts>(p => p.Add(x => x.Id, accountant.Id));

        // The HideSpinner call marks that the page has finished trying to load the book.
        page.WaitForAssertion(() => Assert.NotEmpty(context.Browser.CallsTo("MyLib.HideSpinner")), Wait);
        await Button(page, "Encrypt and upload").ClickAsync(new MouseEventArgs());

        // The upload must not replace the book: the stored AddressBookUrl is unchanged and the
        // page reports the load failure.
        var stored = (await context.Get<AccountServiceClient>().GetAccountantById(accountant.Id))!;
        Assert.Equal(accountant.AddressBookUrl, stored.AddressBookUrl);
        Assert.Contains("The address book could not be loaded", Shown(context));
    }

    [Fact]
    public async Task AutomationAddsATaskAndSharesTheAddressBookWithAda()
    {
        using var context = new AdaContext();
        var (accountant, _) = await Saved(context, AccountantEditStep.Automation, null, Buyer());
        var page = context.Render<Automation>(p => p.Add(x => x.Id, accountant.Id));

        // The first choice in the add-task dialog is the e-mail task.
        await page.WaitForElement("#addTaskModal .modal-body .likeAButton", Wait).ClickAsync(new MouseEventArgs());
        page.WaitForAssertion(() => Assert.Contains("Send email with invoice", page.Markup), Wait);
        Button(page, "Next").Click();

        page.WaitForAssertion(() => Assert.True(Uri(context).EndsWith("/review/" + accountant.Id), Shown(context)), Wait);
        var stored = (await context.Get<AccountServiceClient>().GetAccountantById(accountant.Id))!;
        Assert.IsType<SendEmailAccountingTask>(Assert.Single(stored.Tasks));
        Assert.Equal(AccountantEditStep.Review, stored.EditStep);
        // After Automation, the book is shared with two keys: the owner's, then at index 1 a key
        // generated for Ada.
        Assert.Equal(2, stored.AddressBookAccessRights.Count);
        // AdaStore keeps Ada's private key per accountant as hex; its public key must match the
        // second access right.
        var adaPrivateKey = Encoders.Hex.DecodeData(Server<AdaStore>().AdaKeys[accountant.Id].PrivateKey);
        Assert.Equal(new NBitcoin.Key(adaPrivateKey).PubKey.ToHex(), stored.AddressBookAccessRights[1].PublicKey);
    }

    [Fact]
    public async Task ReviewActivatesTheAccountant()
    {
        using var context = new AdaContext();
        var (accountant, _) = await Saved(context, AccountantEditStep.Review, a => a.Tasks.Add(new SendEmailAccountingTask()));
        var page = context.Render<Review>(p => p.Add(x => x.Id, accountant.Id));

        // The review lists the task by its description before activation is offered.
        page.WaitForAssertion(() => Assert.Contains("Send invoice by e-mail to the buyer", page.Markup), Wait);
        Button(page, "Activate accountant").Click();

        // Activation leads to the accountant page and sets ActivatedAt.
        page.WaitForAssertion(() => Assert.EndsWith("/accountant/" + accountant.Id, Uri(context)), Wait);
        var stored = (await context.Get<AccountServiceClient>().GetAccountantById(accountant.Id))!;
        Assert.True(stored.IsActive);
        Assert.NotNull(stored.ActivatedAt);
    }

    [Fact]
    public async Task AccountantPageShowsInvoicesTotalsAndReportAndPrintsAndReprocesses()
    {
        using var context = new AdaContext();
        // Two e-mail tasks: one to the buyer found in the book, one to a fixed address.
        var (accountant, _) = await Saved(context, AccountantEditStep.Review, a =>
        {
            a.IsActive = true;
            a.Tasks.Add(new SendEmailAccountingTask { Type = SendEmailTaskType.Buyer });
            a.Tasks.Add(new SendEmailAccountingTask { Type = SendEmailTaskType.Custom, Email = "books@seller.example" });
        });
        // Ada can read the book only after ShareWithAda; the invoices below are processed when
        // posted.
        await ShareWithAda(context, accountant, Buyer());
        // Amounts are in the smallest unit with 18 decimals, so 1500000000000000000 is 1.5 ETH,
        // which at rate 2000 gives the 3000 expected below. The failing invoice is dated last
        // month, so it stays out of the month-to-date total.
        var failed = await PostInvoice(accountant.Id, new Invoice
        {
            Article = "Support", To = OtherAddress, Currency = "ETH", CreatedAt = DateTime.Now.AddMonths(-1),
            Amount = "1000000000000000000", Decimals = 18, ExchangeRate = 1000,
        });
        var mailed = await PostInvoice(accountant.Id, new Invoice
        {
            Article = "Consulting", To = BuyerAddress, Currency = "ETH", CreatedAt = DateTime.Now,
            Amount = "1500000000000000000", Decimals = 18, ExchangeRate = 2000,
        });
        // Both posts succeed, but the invoice to OtherAddress keeps an error and no finish time.
        Assert.Equal($"No contact in the address book holds the buyer's address {OtherAddress}", failed.Error);
        Assert.Null(failed.AutomationFinishedAt);
        Assert.NotNull(mailed.AutomationFinishedAt);
        // Mails go out in task order: the buyer's address from the card, then the custom address.
        Assert.Equal(["buyer@buyer.example", "books@seller.example"], Mails(mailed.Id).Select(x => x.To));
        Assert.Contains("Buyer Ltd", Mails(mailed.Id)[0].Html);
        // confirm answers true, so Reprocess goes ahead without a real dialog.
        context.Browser.Answers["confirm"] = _ => "true";
        var page = context.Render<AccountantDetails>(p => p.Add(x => x.Id, accountant.Id));

        // Rows are newest first, each showing the article, then the buyer: the contact's
        // organisation when one is found, the raw address otherwise.
        page.WaitForAssertion(() => Assert.Equal(["Consulting", "Buyer Ltd", "Support", OtherAddress],
            page.FindAll(".invoiceRow .fw-bold").Select(x => x.TextContent)), Wait);
        Assert.Contains("Month to date: $3000", page.Find("div.panel .col-4").TextContent);
        // The sparkline's last value is this month's total.
        Assert.EndsWith(",3000", page.Find("span.inlinesparkline").TextContent);
        Assert.NotEmpty(context.Browser.CallsTo("MyLib.UpdateSparkLines"));

        // Only the mailed invoice offers printing; its HTML goes to OpenForPrint as the first
        // argument.
        await Assert.Single(page.FindAll("img[alt='Print invoice']")).ParentElement!.ClickAsync(new MouseEventArgs());
        var html = (string)Assert.Single(context.Browser.CallsTo("MyLib.OpenForPrint"))[0]!;
        Assert.Contains("Consulting", html);
        Assert.Contains("Buyer Ltd", html);

        // The other buyer is added to the book and shared with Ada again; then Reprocess mails the invoice.
        var other = Buyer();
        other.Organization = "Other Buyer Ltd";
        other.SetExtension("X-ADA-WALLET-ETHEREUM", OtherAddress);
        await ShareWithAda(context, accountant, Buyer(), other);
        // Only the failed invoice has a Reprocess button left to take; the checks below confirm
        // its error is gone and its mail is sent.
        await page.Find("img[alt='Reprocess']").ParentElement!.ClickAsync(new MouseEventArgs());
        Assert.Single(context.Browser.CallsTo("confirm"));
        // The list is read straight from the server to see the cleared error, not from the page.
        var invoices = await AdaContext.Servers.CreateClient().GetFromJsonAsync<Invoice[]>("ada/Invoice/List?id=" + accountant.Id);
        Assert.Null(invoices!.Single(x => x.Id == failed.Id).Error);
        Assert.Contains("Other Buyer Ltd", Mails(failed.Id)[0].Html);

        // Report rows start with year and month and end with the amount in the two-decimal form
        // InvoicePresenter gives; the header joins buyer and article.
        await Button(page, "Reporting").ClickAsync(new MouseEventArgs());
        var rows = page.FindAll("table.dataGrid tbody tr").Select(r => r.QuerySelectorAll("td").Select(x => x.TextContent).ToArray());
        Assert.Contains(rows, r => r[0] == DateTime.Now.Year.ToString() && r[1] == DateTime.Now.Month.ToString() && r[^1] == "3000.00");
        Assert.Contains("Buyer Ltd / Consulting", page.Find("table.dataGrid thead").TextContent);
    }

    [Fact]
    public async Task AfterAReloadTheUnlockerRestoresThePhraseAndTakesThePassword()
    {
        Accountant accountant;
        Mnemonic mnemonic;
        // The first context only creates the accountant. The second starts with an empty browser
        // store, as after a reload, so the phrase has to be typed again.
        using (var before = new AdaContext())
            (accountant, mnemonic) = await Saved(before, AccountantEditStep.Review, a => a.IsActive = true);
        using var context = new AdaContext();
        var page = context.Render<AccountantDetails>(p => p.Add(x => x.Id, accountant.Id));

        await Type(page.WaitForElement("textarea", Wait), string.Join(" ", mnemonic.Words));
        // Save puts the typed phrase under mnemonic_{id}, as checked at the end, before the
        // password box appears.
        await Button(page, "Save").ClickAsync(new MouseEventArgs());
        await Type(page.WaitForElement("input[type=password]", Wait), Password);
        Button(page, "Unlock").Click();

        page.WaitForAssertion(() => Assert.Equal(accountant.Name, page.Find("h1").TextContent), Wait);
        // The seller card's organisation set by Saved shows once the page is unlocked.
        Assert.Equal("Seller AG", page.Find(".orgRow .fw-bold").TextContent);
        Assert.Equal(string.Join(" ", mnemonic.Words), context.Browser.LocalStorage[$"mnemonic_{accountant.Id}"]);
    }

    [Fact]
    public async Task IndexListsOwnAndPublicAccountants()
    {
        // A second user, bob, saves an active accountant with one invoice. Names carry a new Guid
        // because the server stores are shared by every test.
        using var bob = new AdaContext("bob");
        var bobs = await Save(bob, new Accountant { Name = "Bob's books " + Guid.NewGuid(), IsActive = true, EditStep = AccountantEditStep.Review });
        await PostInvoice(bobs.Id, new Invoice { Article = "Audit", Amount = "1", ExchangeRate = 1 });
        using var context = new AdaContext();
        var mine = await Save(context, new Accountant { Name = "My books " + Guid.NewGuid() });

        var page = context.Render<IndexPage>();

        page.WaitForAssertion(() => Assert.Contains(mine.Name, Section(page, "My accountants").TextContent), Wait);
        Assert.DoesNotContain(bobs.Name, Section(page, "My accountants").TextContent);
        var poster = Section(page, "Public accountants").QuerySelectorAll("a.accountantPoster").Single(x => x.TextContent.Contains(bobs.Name!));
        Assert.Equal("/accountant/" + bobs.Id, poster.GetAttribute("href"));
        // The poster's badge shows the invoice count, one here.
        Assert.Equal("1", poster.QuerySelector(".badge")!.TextContent);
    }

    [Fact]
    public async Task SignInStandInLogsInToTheReturnUrlAndLogsOut()
    {
        // user: null starts with no one signed in.
        using var context = new AdaContext(user: null);
        var navigation = context.Get<NavigationManager>();
        // The login page reads returnUrl from the query and navigates there after sign-in.
        navigation.NavigateTo("authentication/login?returnUrl=%2Fsetup%2Fx");
        var login = context.Render<Authentication>(p => p.Add(x => x.Action, "login"));

        await Type(login.Find("#userName"), "carol");
        await login.Find("form").SubmitAsync(EventArgs.Empty);

        login.WaitForAssertion(() => Assert.Equal("http://localhost/setup/x", navigation.Uri), Wait);
        // The signed-in user name is kept under signed_in_user in local storage.
        Assert.Equal("carol", context.Browser.LocalStorage["signed_in_user"]);
        var display = context.Render<LoginDisplay>();
        display.WaitForAssertion(() => Assert.Contains("carol", display.Markup), Wait);
        await Button(display, "Log out").ClickAsync(new MouseEventArgs());
        // Log out only navigates to the logout page; rendering that page is what removes the user.
        Assert.EndsWith("/authentication/logout", navigation.Uri);
        var logout = context.Render<Authentication>(p => p.Add(x => x.Action, "logout"));
        logout.WaitForAssertion(() => Assert.Contains("You are logged out.", logout.Markup), Wait);
        Assert.False(context.Browser.LocalStorage.ContainsKey("signed_in_user"));
        display.WaitForAssertion(() => Assert.Contains("Log in", display.Markup), Wait);
    }

    private static string Uri(AdaContext context) => context.Get<NavigationManager>().Uri;

    /// <summary>
    /// Server stores come from the test servers' service container, reached through the static
    /// AdaContext.Servers and so shared by every context.
    /// </summary>
    private static T Server<T>() where T : notnull => AdaContext.Servers.Services.GetRequiredService<T>();

    /// <summary>What the page told the user, for failure messages.</summary>
    private static string Shown(AdaContext context) => string.Join(" | ",
        new[] { "MyLib.ShowMessage", "MyLib.HideSpinner", "alert" }.SelectMany(context.Browser.Messages));

    /// <summary>
    /// Sends one change event, the way the page sees a finished input; on a select, this picks the
    /// option with that value.
    /// </summary>
    private static Task Type(IElement element, string value) => element.ChangeAsync(new ChangeEventArgs { Value = value });

    /// <summary>
    /// First throws when no button has that text, which makes WaitForAssertion retry until the
    /// button appears.
    /// </summary>
    private static IElement Button<T>(IRenderedComponent<T> page, string text) where T : IComponent =>
        page.FindAll("button").First(x => x.TextContent.Trim() == text);

    /// <summary>The contact editor's input next to its label.</summary>
    private static IElement Field<T>(IRenderedComponent<T> page, string label) where T : IComponent =>
        page.FindAll("div.col-4").First(x => x.TextContent == label).NextElementSibling!.QuerySelector("input")!;

    /// <summary>
    /// Single throws when the heading is missing or appears more than once.
    /// </summary>
    private static IElement Section<T>(IRenderedComponent<T> page, string heading) where T : IComponent =>
        page.FindAll("section").Single(x => x.QuerySelector("h1.subheader")?.TextContent == heading);

    /// <summary>
    /// The wallet address is in lower case here but in mixed case on invoices, so the accountant
    /// page test also checks that buyers are matched regardless of case.
    /// </summary>
    private static VCard Buyer()
    {
        var buyer = new VCard { Kind = VCards.Types.Kind.Organization, Organization = "Buyer Ltd" };
        buyer.Emails.Add(new VCards.Models.Email { EmailAddress = "buyer@buyer.example" });
        buyer.SetExtension("X-ADA-WALLET-ETHEREUM", BuyerAddress.ToLowerInvariant());
        return buyer;
    }

    private static async Task<Accountant> Save(AdaContext context, Accountant accountant)
    {
        // SaveAccountant reports success as a bool; the test fails at once on false.
        Assert.True(await context.Get<AccountServiceClient>().SaveAccountant(accountant));
        return accountant;
    }

    /// <summary>
    /// A deployed accountant at the given step with a key phrase, its own contact card and,
    /// if given, an address book; the phrase and password are in this browser.
    /// </summary>
    private static async Task<(Accountant, Mnemonic)> Saved(AdaContext context, AccountantEditStep step,
        Action<Accountant>? change = null, params VCard[] book)
    {
        var mnemonic = new Mnemonic();
        var accountant = new Accountant
        {
            Name = "Ada " + step, EditStep = step, IsDeployed = true, EthereumTestnet = "0xc0ffee00000000000000000000000000000000ee",
            PublicKey = mnemonic.GetPublicKey(Password),
            ContactInfo = VCardSerializer.Serialize(new VCard { Kind = VCards.Types.Kind.Organization, Organization = "Seller AG" }),
        };
        // change runs before the book is stored and the accountant saved, so fields it sets, such
        // as IsActive or Tasks, are saved with the accountant.
        change?.Invoke(accountant);
        if (book.Length > 0)
        {
            var encryption = context.Get<EncryptionServiceClient>();
            // The book is stored, and its master key goes to the owner's key only; unlike
            // ShareWithAda, Ada gets no access here.
            var masterKey = await encryption.StoreAddressBook(accountant, book.ToList());
            await encryption.GiveAccessToAddressBook(accountant, masterKey, accountant.PublicKey);
        }
        await Save(context, accountant);
        // The phrase goes straight into the browser's storage under the key the pages read,
        // skipping the key-phrase page.
        context.Browser.LocalStorage[$"mnemonic_{accountant.Id}"] = string.Join(" ", mnemonic.Words);
        await context.Get<MnemonicServiceClient>().SetPassword(accountant, Password);
        return (accountant, mnemonic);
    }

    /// <summary>Stores the book and shares it with the owner and with a new key of Ada's, as the Contacts page does past Automation.</summary>
    private static async Task ShareWithAda(AdaContext context, Accountant accountant, params VCard[] book)
    {
        var encryption = context.Get<EncryptionServiceClient>();
        var masterKey = await encryption.StoreAddressBook(accountant, book.ToList());
        await encryption.GiveAccessToAddressBook(accountant, masterKey, accountant.PublicKey!);
        // The second access right goes to a key the account service generates for Ada; this lets
        // the server read the book when it processes invoices.
        await encryption.GiveAccessToAddressBook(accountant, masterKey, (await context.Get<AccountServiceClient>().GeneratePublicKey(accountant))!);
        // Saved last, so the new book URL and access rights reach the server.
        await Save(context, accountant);
    }

    /// <summary>
    /// Filtering by invoice id ignores mail that other tests put in the shared outbox.
    /// </summary>
    private static List<Mail> Mails(string invoiceId) => Server<AdaStore>().Outbox.Where(x => x.InvoiceId == invoiceId).ToList();

    private static async Task<Invoice> PostInvoice(string accountantId, Invoice invoice)
    {
        // Invoices are posted straight to the server's API rather than through the pages; the
        // reply is the stored invoice with its Id, Error and AutomationFinishedAt after
        // processing.
        var response = await AdaContext.Servers.CreateClient().PostAsJsonAsync("ada/Invoice/Add?accountantId=" + accountantId, invoice);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<Invoice>())!;
    }
}
