// Stand-in for the outside VCards library (no registry serves it): a small vCard 3.0/4.0 reader and writer.
namespace VCards.Serializer;

using System.Text;
using VCards.Types;

public static class VCardSerializer
{
    /// <summary>Writes one card as vCard 4.0 with CRLF line ends and lines folded at 75 octets.</summary>
    public static string Serialize(VCard card)
    {
        ArgumentNullException.ThrowIfNull(card);
        var sb = new StringBuilder();
        void Add(string line) => AppendFolded(sb, line);

        Add("BEGIN:VCARD");
        Add("VERSION:4.0");
        Add("KIND:" + (card.Kind == Kind.Organization ? "org" : "individual"));
        Add("FN:" + Escape(card.FormattedName));
        if (card.Organization != null)
            Add("ORG:" + Escape(card.Organization));
        foreach (var e in card.Emails)
            Add("EMAIL" + Pref(e.Preference) + ":" + Escape(e.EmailAddress));
        foreach (var t in card.Telephones)
            Add("TEL" + Pref(t.Preference) + ":" + Escape(t.Number));
        foreach (var a in card.Addresses)
            Add("ADR:;;" + string.Join(';', new[] { a.Street, a.Locality, a.Region, a.PostalCode, a.Country }.Select(Escape)));
        foreach (var x in card.CustomExtensions)
            if (!string.IsNullOrWhiteSpace(x.Key))
                Add(x.Key.Trim().ToUpperInvariant() + ":" + Escape(x.Value));
        Add("END:VCARD");
        return sb.ToString();
    }

    // PREF is only valid for 1..100; anything else is written without a preference.
    private static string Pref(int p) => p is >= 1 and <= 100 ? ";PREF=" + p : "";

    internal static string Escape(string? v) => (v ?? "")
        .Replace("\\", "\\\\").Replace(",", "\\,").Replace(";", "\\;")
        .Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");

    private static void AppendFolded(StringBuilder sb, string line)
    {
        int octets = 0;
        for (int i = 0; i < line.Length; i++)
        {
            int len = char.IsHighSurrogate(line[i]) && i + 1 < line.Length ? 2 : 1;
            int bytes = Encoding.UTF8.GetByteCount(line.AsSpan(i, len));
            if (octets + bytes > 75)
            {
                sb.Append("\r\n ");
                octets = 1;
            }
            sb.Append(line, i, len);
            octets += bytes;
            i += len - 1;
        }
        sb.Append("\r\n");
    }
}

public static class VCardCollectionSerializer
{
    public static string Serialize(IEnumerable<VCard> cards) =>
        string.Concat((cards ?? []).Select(VCardSerializer.Serialize));
}
