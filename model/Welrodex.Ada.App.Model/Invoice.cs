using System.Globalization;
using System.Net;
using System.Numerics;
using VCards;
using Welrodex.Ada.App.Model.Helpers;

namespace Welrodex.Ada.App.Model;

/// <summary>
/// An invoice made from a payment to the accountant's contract.
/// </summary>
public class Invoice
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public DateTime CreatedAt { get; set; }
    public string? Article { get; set; }

    /// <summary>
    /// The buyer's wallet address.
    /// </summary>
    public string? To { get; set; }

    public string? Currency { get; set; }
    public string? Error { get; set; }
    public DateTime? AutomationFinishedAt { get; set; }

    /// <summary>
    /// The paid amount in the currency's smallest unit (e.g. wei), as the chain reports it.
    /// </summary>
    public string? Amount { get; set; }

    /// <summary>
    /// How many decimals the currency's smallest unit has (18 for ether).
    /// </summary>
    public int Decimals { get; set; }

    /// <summary>
    /// Dollars per unit of the currency when the payment came in.
    /// </summary>
    public double ExchangeRate { get; set; }

    public decimal GetAmount()
    {
        if (string.IsNullOrWhiteSpace(Amount))
            return 0;
        var raw = BigInteger.Parse(Amount, CultureInfo.InvariantCulture);
        var unit = BigInteger.Pow(10, Decimals);
        return (decimal)BigInteger.DivRem(raw, unit, out var remainder) + (decimal)remainder / (decimal)unit;
    }

    /// <summary>
    /// The amount in dollars.
    /// </summary>
    public double GetAmountInAlternativeCurrency() => (double)GetAmount() * ExchangeRate;

    /// <summary>
    /// A printable invoice: the seller from the accountant's contact card, the buyer found among
    /// the contacts by the To address.
    /// </summary>
    public string GetInvoiceAsHtml(Accountant accountant, IEnumerable<VCard>? contacts)
    {
        var seller = Deserializer.GetVCard(accountant.ContactInfo);
        var buyer = (contacts ?? Enumerable.Empty<VCard>()).ToLookup(accountant).FindContact(To, false);
        var vat = seller != null && bool.TryParse(seller.GetExtension("X-ADA-VAT-REQUIRED"), out var required) && required
            ? $"<p>VAT {E(seller.GetExtension("X-ADA-VAT-PERCENTAGE"))}% included, VAT nr {E(seller.GetExtension("X-ADA-VAT-NR"))}</p>"
            : string.Empty;
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Invoice " + E(Id) + "</title></head><body>"
               + "<h1>Invoice</h1><p>Nr " + E(Id) + "<br>Date " + CreatedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "</p>"
               + "<h2>Seller</h2>" + Party(seller, accountant.Name)
               + "<h2>Buyer</h2>" + Party(buyer, To)
               + "<table><tr><th>Article</th><th>Amount</th><th>USD</th></tr><tr><td>" + E(Article) + "</td><td>"
               + GetAmount().ToString("0.00####", CultureInfo.InvariantCulture) + " " + E(Currency) + "</td><td>"
               + GetAmountInAlternativeCurrency().ToString("0.00", CultureInfo.InvariantCulture) + "</td></tr></table>"
               + vat + "</body></html>";
    }

    private static string Party(VCard? card, string? fallback)
    {
        if (card == null)
            return "<p>" + E(fallback) + "</p>";
        var lines = new[] { card.Organization }.Concat(card.GetAddressData()).Append(card.GetExtension("X-ADA-ORG-REG-NR"));
        return "<p>" + string.Join("<br>", lines.Where(x => !string.IsNullOrWhiteSpace(x)).Select(E)) + "</p>";
    }

    private static string E(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
}
