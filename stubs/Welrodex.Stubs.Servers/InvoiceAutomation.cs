// Stands in for Ada's invoice processing on its server: with every incoming invoice it opens the accountant's
// address book with Ada's own key and sends the invoice by e-mail as the accountant's tasks say. No mail server
// can be had here: each mail goes to an outbox in memory (AdaStore.Outbox) and one log line.
using System.Text;
using System.Text.Json;
using VCards;
using Welrodex.Ada.App.Model;
using Welrodex.Ada.App.Model.Helpers;
using Welrodex.Cryptography;

namespace Welrodex.Stubs.Servers;

public record Mail(string To, string InvoiceId, string Html);

public class InvoiceAutomation(AdaStore store, IpfsStore ipfs, ILogger<InvoiceAutomation> logger)
{
    /// <summary>
    /// Finds every task's recipient; when all are found the invoice is mailed to each and finished, otherwise
    /// Error says what is missing, nothing is sent and the invoice waits for Reprocess.
    /// </summary>
    public void Run(Accountant accountant, Invoice invoice)
    {
        var contacts = OpenAddressBook(accountant, out var bookError);
        var seller = Deserializer.GetVCard(accountant.ContactInfo);
        var recipients = new List<string>();
        var errors = new List<string>();
        foreach (var task in accountant.Tasks.OfType<SendEmailAccountingTask>())
        {
            var (email, error) = task.Type switch
            {
                SendEmailTaskType.Buyer => BuyerEmail(accountant, invoice, contacts, bookError),
                SendEmailTaskType.Seller => (EmailOf(seller), "The accountant's own contact card has no e-mail address"),
                _ => (task.Email, "The custom e-mail task has no address"),
            };
            if (string.IsNullOrWhiteSpace(email))
                errors.Add(error);
            else
                recipients.Add(email);
        }

        if (errors.Count > 0)
        {
            invoice.Error = string.Join("; ", errors.Distinct());
            invoice.AutomationFinishedAt = null;
            return;
        }
        var html = invoice.GetInvoiceAsHtml(accountant, contacts);
        foreach (var to in recipients)
        {
            store.Outbox.Enqueue(new Mail(to, invoice.Id, html));
            logger.LogInformation("Mail to {To}: invoice {InvoiceId}", to, invoice.Id);
        }
        invoice.Error = null;
        invoice.AutomationFinishedAt = DateTime.UtcNow;
    }

    private static (string? Email, string Error) BuyerEmail(Accountant accountant, Invoice invoice, List<VCard>? contacts, string bookError) =>
        contacts == null ? (null, bookError)
        : contacts.ToLookup(accountant).FindContact(invoice.To, false) is { } buyer ? (EmailOf(buyer), $"The buyer's card ({invoice.To}) has no e-mail address")
        : (null, $"No contact in the address book holds the buyer's address {invoice.To}");

    private static string? EmailOf(VCard? card) =>
        card?.Emails.OrderBy(x => x.Preference).Select(x => x.EmailAddress).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

    /// <summary>
    /// The address book read with Ada's last key pair: its access right gives the master keys, which open the
    /// book. Null, with the reason, when Ada can't read it.
    /// </summary>
    private List<VCard>? OpenAddressBook(Accountant accountant, out string error)
    {
        error = "Ada has no access to the address book";
        if (!store.AdaKeys.TryGetValue(accountant.Id, out var adaKeys)
            || accountant.AddressBookAccessRights.FirstOrDefault(x => x.PublicKey == adaKeys.PublicKey) is not { } access)
            return null;
        try
        {
            var masterKey = JsonSerializer.Deserialize<Keys>(adaKeys.Decrypt(Read(access.AccessKeyUrl)))!;
            return AddressBookHelpers.GetVCards(masterKey.Decrypt(Read(accountant.AddressBookUrl))).ToList();
        }
        catch (Exception e)
        {
            error = "Ada could not open the address book: " + e.Message;
            return null;
        }
    }

    private string Read(string? cid) => ipfs.Get(cid ?? "") is { } content
        ? Encoding.UTF8.GetString(content.Bytes) : throw new FileNotFoundException($"{cid} is not on IPFS");
}
