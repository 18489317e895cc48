using System.Text.Json;
using VCards;
using VCards.Models;
using VCards.Types;
using Welrodex.Model;

namespace Welrodex.Ada.App.Model.Helpers;

public class BankInformation
{
    public string? Bank { get; set; }
    public string? AccountNr { get; set; }
}

public class WalletInformation
{
    public Blockchain Kind { get; set; }

    /// <summary>
    /// The wallet addresses on that chain, comma separated.
    /// </summary>
    public string? Contracts { get; set; }
}

/// <summary>
/// Ada keeps its own contact fields in X-ADA-* extensions of the vCard.
/// </summary>
public static class VCardExtensions
{
    private const string BankExtension = "X-ADA-BANK";
    private const string WalletExtension = "X-ADA-WALLET-";

    /// <summary>
    /// Makes a blank card ready for the editor.
    /// </summary>
    public static VCard AsNew(this VCard card)
    {
        card.Kind = Kind.Organization;
        return card.Sanitize();
    }

    /// <summary>
    /// Gives the card the entries the editor needs: an e-mail, a telephone, an address and a
    /// wallet entry per blockchain.
    /// </summary>
    public static VCard Sanitize(this VCard card)
    {
        if (!card.Emails.Any())
            card.Emails.Add(new Email { Preference = 1 });
        if (!card.Telephones.Any())
            card.Telephones.Add(new Telephone { Preference = 1 });
        card.GetAddress();
        card.SetWalletData(card.GetWalletData());
        return card;
    }

    public static bool IsValid(this VCard? card) => card != null;

    public static string? GetExtension(this VCard card, string key) =>
        card.CustomExtensions.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>
    /// Sets the extension to the value's text, or removes it for null.
    /// </summary>
    public static void SetExtension(this VCard card, string key, object? value)
    {
        card.CustomExtensions.RemoveAll(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        if (value != null)
            card.CustomExtensions.Add(new CustomExtension { Key = key, Value = value.ToString() });
    }

    /// <summary>
    /// The card's first address; a card without one gets an empty address.
    /// </summary>
    public static Address GetAddress(this VCard card)
    {
        if (!card.Addresses.Any())
            card.Addresses.Add(new Address());
        return card.Addresses.First();
    }

    /// <summary>
    /// The contact lines shown for the card: name, e-mails, telephones and address.
    /// </summary>
    public static IEnumerable<string> GetAddressData(this VCard card) =>
        new[] { card.FormattedName }
            .Concat(card.Emails.OrderBy(x => x.Preference).Select(x => x.EmailAddress))
            .Concat(card.Telephones.OrderBy(x => x.Preference).Select(x => x.Number))
            .Concat(card.Addresses.Select(x => x.ToSummary()))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!);

    public static IEnumerable<BankInformation> GetBankData(this VCard card)
    {
        var json = card.GetExtension(BankExtension);
        return string.IsNullOrWhiteSpace(json) ? new List<BankInformation>() : JsonSerializer.Deserialize<List<BankInformation>>(json)!;
    }

    public static void SetBankData(this VCard card, IEnumerable<BankInformation> banks) =>
        card.SetExtension(BankExtension, JsonSerializer.Serialize(banks));

    /// <summary>
    /// One entry per blockchain, from the X-ADA-WALLET-{CHAIN} extensions.
    /// </summary>
    public static IEnumerable<WalletInformation> GetWalletData(this VCard card) =>
        Enum.GetValues<Blockchain>()
            .Select(chain => new WalletInformation { Kind = chain, Contracts = card.GetExtension(WalletExtension + chain.ToString().ToUpperInvariant()) })
            .ToList();

    public static void SetWalletData(this VCard card, IEnumerable<WalletInformation> wallets)
    {
        foreach (var wallet in wallets)
            card.SetExtension(WalletExtension + wallet.Kind.ToString().ToUpperInvariant(), wallet.Contracts ?? string.Empty);
    }

    /// <summary>
    /// The address on one line, e.g. "Main street 1, 8000 Zurich, Switzerland".
    /// </summary>
    public static string ToSummary(this Address address) =>
        string.Join(", ", new[] { address.Street, string.Join(" ", new[] { address.PostalCode, address.Locality }.Where(x => !string.IsNullOrWhiteSpace(x))), address.Region, address.Country }
            .Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>
    /// Contacts by their wallet addresses on the accountant's chain, lower-cased.
    /// </summary>
    public static ILookup<string, VCard> ToLookup(this IEnumerable<VCard> contacts, Accountant accountant) =>
        contacts
            .SelectMany(contact => contact.GetWalletData()
                .Where(wallet => wallet.Kind == accountant.SelectedChain)
                .SelectMany(wallet => (wallet.Contracts ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Select(address => (Address: address.ToLowerInvariant(), Contact: contact)))
            .ToLookup(x => x.Address, x => x.Contact);

    /// <summary>
    /// The contact that holds the wallet address; null when none does, unless throwIfMissing.
    /// </summary>
    public static VCard? FindContact(this ILookup<string, VCard> contacts, string? address, bool throwIfMissing)
    {
        var contact = address == null ? null : contacts[address.ToLowerInvariant()].FirstOrDefault();
        if (contact == null && throwIfMissing)
            throw new KeyNotFoundException($"No contact holds the address {address}");
        return contact;
    }
}
