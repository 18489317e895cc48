/*
 * Checks the model helpers the app relies on. A vCard from an address book program must parse,
 * summarise and serialise back unchanged, and a card prepared for the editor must keep its bank,
 * wallet and extension fields through a round trip. Accounting tasks must keep their concrete type
 * through JSON, invoice amounts must scale from the smallest unit, and each edit step must map to
 * a page. Each test builds its own data and shares no state.
 */
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using VCards;
using VCards.Serializer;
using VCards.Types;
using Welrodex.Ada.App.Model;
using Welrodex.Ada.App.Model.Helpers;
using Welrodex.Ada.Client.Lib.Helpers;
using Welrodex.Model;

namespace Welrodex.Ada.Tests;

public class ModelTests
{
    /// <summary>
    /// The CRLF plus space inside the country is vCard line folding, which the reader must join so
    /// the country reads Switzerland. The backslash-commas keep the commas in the ORG and wallet
    /// values from acting as separators.
    /// </summary>
    private const string AddressBookExport =
        "BEGIN:VCARD\r\nVERSION:3.0\r\nN:Muster;Anna;;;\r\nFN:Anna Muster\r\nORG:Muster & Co\\, AG;Sales\r\n" +
        "EMAIL;type=INTERNET;type=WORK;type=pref:anna@muster.example\r\nEMAIL;type=INTERNET;type=HOME:anna@home.example\r\n" +
        "TEL;type=CELL:+41 79 000 00 00\r\nitem1.ADR;type=WORK;type=pref:;;Bahnhofstrasse 1;Z\u00fcrich;ZH;8001;Switzerl\r\n and\r\n" +
        "item1.X-ABADR:ch\r\nX-ABShowAs:COMPANY\r\nX-ADA-WALLET-ETHEREUM:0xAbC\\,0xdef\r\nEND:VCARD\r\n";

    [Fact]
    public void VCardFromAnAddressBookProgramIsReadAndWrittenBack()
    {
        var card = Deserializer.GetVCard(AddressBookExport)!;

        // X-ABShowAs:COMPANY is expected to make the card an organization, and only the first ORG
        // component, with its comma unescaped, is expected as its name.
        Assert.Equal(Kind.Organization, card.Kind);
        Assert.Equal("Muster & Co, AG", card.Organization);
        // Ordering by preference picks the address marked pref, not simply the first one written.
        Assert.Equal("anna@muster.example", card.Emails.OrderBy(x => x.Preference).First().EmailAddress);
        Assert.Equal("Bahnhofstrasse 1, 8001 Z\u00fcrich, ZH, Switzerland", card.GetAddress().ToSummary());

        // Serialising the reparsed card must give exactly the same text, so nothing is lost or
        // added once a card has been written.
        var again = Deserializer.GetVCard(VCardSerializer.Serialize(card))!;
        Assert.Equal(VCardSerializer.Serialize(card), VCardSerializer.Serialize(again));
        var accountant = new Accountant { SelectedChain = Blockchain.Ethereum };
        // The lookup uses the accountant's selected chain, and 0xabc is expected to match the
        // stored 0xAbC regardless of case. A miss gives null when the flag is false and throws
        // when it is true.
        Assert.Same(again, new[] { again }.ToLookup(accountant).FindContact("0xabc", true));
        Assert.Null(new[] { again }.ToLookup(accountant).FindContact("0x123", false));
        Assert.Throws<KeyNotFoundException>(() => new[] { again }.ToLookup(accountant).FindContact("0x123", true));
    }

    [Fact]
    public void SanitizedCardHoldsWhatTheEditorNeeds()
    {
        // After the round trip, Sanitize is expected to leave one blank email, one telephone and
        // one wallet entry per Blockchain value in enum order.
        var card = new VCard().AsNew();
        card.SetBankData(new[] { new BankInformation { Bank = "Bank; one", AccountNr = "CH00 1" } });
        card.SetExtension("X-ADA-VAT-PERCENTAGE", 21);

        var again = Deserializer.GetVCard(VCardSerializer.Serialize(card))!.Sanitize();

        Assert.Single(again.Emails);
        Assert.Single(again.Telephones);
        Assert.Equal(Enum.GetValues<Blockchain>(), again.GetWalletData().Select(x => x.Kind));
        Assert.Equal("CH00 1", Assert.Single(again.GetBankData()).AccountNr);
        // An extension set as the number 21 reads back as the string "21".
        Assert.Equal("21", again.GetExtension("X-ADA-VAT-PERCENTAGE"));
        Assert.False(((VCard?)null).IsValid());
    }

    [Fact]
    public void TasksRoundTripWithTheirTypes()
    {
        var accountant = new Accountant { Tasks = { new SendEmailAccountingTask { Type = SendEmailTaskType.Custom, Email = "books@example.com" } } };
        // The same options are used for writing and reading so that the task comes back as
        // SendEmailAccountingTask.
        var options = new JsonSerializerOptions().ConfigureAdaDtoInheritance();

        var again = JsonSerializer.Deserialize<Accountant>(JsonSerializer.Serialize(accountant, options), options)!;

        var task = Assert.IsType<SendEmailAccountingTask>(Assert.Single(again.Tasks));
        Assert.Equal("books@example.com", task.Email);
        Assert.Equal(SendEmailTaskType.Custom, task.Type);
    }

    [Fact]
    public void InvoiceAmountsComeFromTheSmallestUnit()
    {
        // Amount is in the smallest unit: 1500000000000000000 divided by 10^18 gives 1.5, and 1.5
        // times the rate of 2000 gives 3000.
        var invoice = new Invoice { Amount = "1500000000000000000", Decimals = 18, ExchangeRate = 2000 };

        Assert.Equal(1.5m, invoice.GetAmount());
        Assert.Equal(3000, invoice.GetAmountInAlternativeCurrency());
        // An invoice with nothing set yields 0.
        Assert.Equal(0, new Invoice().GetAmount());
    }

    [Theory]
    [InlineData(AccountantEditStep.Details, false, "/setup/a")]
    [InlineData(AccountantEditStep.KeyConfig, false, "/keyconfig/a")]
    [InlineData(AccountantEditStep.Contacts, false, "/contacts/a")]
    [InlineData(AccountantEditStep.Automation, false, "/automation/a")]
    [InlineData(AccountantEditStep.Review, false, "/review/a")]
    [InlineData(AccountantEditStep.Details, true, "/accountant/a")]
    public void EachStepHasItsPage(AccountantEditStep step, bool active, string url)
    {
        using var context = new BunitContext();
        var navigation = context.Services.GetRequiredService<NavigationManager>();

        // An inactive accountant goes to the page of its edit step with the id appended, while an
        // active one goes to its accountant page.
        Assert.Equal(url, navigation.GetUrl(new Accountant { Id = "a", EditStep = step, IsActive = active }));
    }
}
