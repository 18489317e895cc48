// Stand-in for the outside VCards library (no registry serves it): a small vCard 3.0/4.0 reader and writer.
namespace VCards.Models;

public class Email
{
    public string? EmailAddress { get; set; }
    public int Preference { get; set; }
}

public class Telephone
{
    public string? Number { get; set; }
    public int Preference { get; set; }
}

public class Address
{
    public string? Street { get; set; }
    public string? Locality { get; set; }
    public string? Region { get; set; }
    public string? PostalCode { get; set; }
    public string? Country { get; set; }
}

public class CustomExtension
{
    /// <summary>Full property name, e.g. "X-ADA-VAT-NR".</summary>
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}
