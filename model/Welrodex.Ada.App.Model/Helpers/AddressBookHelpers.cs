using VCards;

namespace Welrodex.Ada.App.Model.Helpers;

public static class AddressBookHelpers
{
    /// <summary>
    /// Reads every card of an address book's text.
    /// </summary>
    public static IEnumerable<VCard> GetVCards(string text) => Deserializer.GetVCards(text);
}
