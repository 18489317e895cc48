// Stand-in for the outside VCards library (no registry serves it): a small vCard 3.0/4.0 reader and writer.
namespace VCards.Types;

public enum Kind
{
    Individual,
    Organization,
}
