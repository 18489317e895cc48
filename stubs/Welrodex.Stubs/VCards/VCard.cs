// Stand-in for the outside VCards library (no registry serves it): a small vCard 3.0/4.0 reader and writer.
namespace VCards;

using VCards.Models;
using VCards.Types;

public class VCard
{
    public Kind Kind { get; set; } = Kind.Individual;
    public string? FormattedName { get; set; }
    public string? Organization { get; set; }
    public List<Email> Emails { get; set; } = new();
    public List<Telephone> Telephones { get; set; } = new();
    public List<Address> Addresses { get; set; } = new();
    public List<CustomExtension> CustomExtensions { get; set; } = new();
}
