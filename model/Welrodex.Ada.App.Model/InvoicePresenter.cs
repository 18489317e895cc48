/*
 * Maps report field names to one invoice's values in three forms (text, integer and decimal) for a
 * table that asks by field name. GetString formats through GetLong and GetFloat, and those two
 * fall back on each other, so only the listed fields have values. An unknown field throws in
 * GetString and gives 0 from both numeric getters.
 */
using System.Globalization;
using VCards;
using Welrodex.Ada.App.Model.Helpers;

namespace Welrodex.Ada.App.Model;

/// <summary>
/// One invoice as a row of the report: Year, Month, Buyer, Article and AmountValue (dollars).
/// </summary>
public class InvoicePresenter
{
    private readonly Invoice _invoice;
    private readonly ILookup<string, VCard>? _contacts;

    public InvoicePresenter(Invoice invoice, Accountant accountant, ILookup<string, VCard>? contacts)
    {
        _invoice = invoice;
        _contacts = contacts;
    }

    /// <summary>
    /// Buyer is the organisation of the contact FindContact finds for the invoice's To value, else
    /// To itself, else empty text. AmountValue is always two decimals with a dot, so 3000 gives
    /// "3000.00".
    /// </summary>
    public string GetString(string field) => field switch
    {
        "Year" or "Month" => GetLong(field).ToString(CultureInfo.InvariantCulture),
        "Buyer" => _contacts?.FindContact(_invoice.To, false)?.Organization ?? _invoice.To ?? string.Empty,
        "Article" => _invoice.Article ?? string.Empty,
        "AmountValue" => GetFloat(field).ToString("0.00", CultureInfo.InvariantCulture),
        _ => throw new ArgumentOutOfRangeException(nameof(field), field, null)
    };

    /// <summary>
    /// AmountValue as an integer truncates the decimal amount toward zero, so 1499.99 gives 1499.
    /// Fields other than the three named give 0.
    /// </summary>
    public long GetLong(string field) => field switch
    {
        "Year" => _invoice.CreatedAt.Year,
        "Month" => _invoice.CreatedAt.Month,
        "AmountValue" => (long)GetFloat(field),
        _ => 0
    };

    /// <summary>
    /// Every field but the amount reuses GetLong, so Month 7 gives 7m and an unknown field gives
    /// 0m.
    /// </summary>
    public decimal GetFloat(string field) => field switch
    {
        "AmountValue" => (decimal)_invoice.GetAmountInAlternativeCurrency(),
        _ => GetLong(field)
    };
}
