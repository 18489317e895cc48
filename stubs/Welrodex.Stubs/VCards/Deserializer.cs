// Stand-in for the outside VCards library (no registry serves it): a small vCard 3.0/4.0 reader and writer.
namespace VCards;

using System.Text;
using VCards.Models;
using VCards.Types;

public static class Deserializer
{
    private const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;

    private sealed record Line(string Name, Dictionary<string, List<string>> Params, string Value);

    /// <summary>The first card in the text, or null when there is none.</summary>
    public static VCard? GetVCard(string? text) => GetVCards(text).FirstOrDefault();

    /// <summary>Every BEGIN:VCARD..END:VCARD card in the text (vCard 2.1, 3.0 and 4.0).</summary>
    public static IEnumerable<VCard> GetVCards(string? text)
    {
        var cards = new List<VCard>();
        if (string.IsNullOrWhiteSpace(text))
            return cards;

        VCard? card = null;
        string? n = null;
        int nested = 0;
        // A leading byte-order mark (as Windows programs save .vcf files) is not part of the first line.
        foreach (var raw in Unfold(text.TrimStart('\uFEFF')))
        {
            if (ParseLine(raw) is not { } line)
                continue;
            bool isCard = line.Value.Trim().Equals("VCARD", IgnoreCase);
            if (line.Name == "BEGIN" && isCard)
            {
                if (card != null)
                    nested++;
                else
                    (card, n) = (new VCard(), null);
            }
            else if (line.Name == "END" && isCard && card != null)
            {
                if (nested > 0)
                {
                    nested--;
                    continue;
                }
                if (card.FormattedName == null && n != null)
                {
                    var parts = Split(n, ';');
                    var name = $"{(parts.Count > 1 ? parts[1] : "")} {parts[0]}".Trim();
                    card.FormattedName = name.Length > 0 ? name : null;
                }
                cards.Add(card);
                card = null;
            }
            else if (card != null && nested == 0)
            {
                if (line.Name == "N")
                    n = line.Value;
                else
                    Apply(card, line);
            }
        }
        return cards;
    }

    private static void Apply(VCard card, Line line)
    {
        var value = line.Value;
        switch (line.Name)
        {
            case "FN":
                card.FormattedName = NullIfEmpty(Unescape(value));
                break;
            case "ORG":
                card.Organization = NullIfEmpty(Split(value, ';')[0]);
                break;
            case "KIND":
                card.Kind = value.Trim().Equals("org", IgnoreCase) ? Kind.Organization : Kind.Individual;
                break;
            case "EMAIL":
                card.Emails.Add(new Email { EmailAddress = WithoutScheme(value, "mailto:"), Preference = Preference(line.Params) });
                break;
            case "TEL":
                card.Telephones.Add(new Telephone { Number = WithoutScheme(value, "tel:"), Preference = Preference(line.Params) });
                break;
            case "ADR":
                var a = Split(value, ';');
                string? At(int i) => i < a.Count ? NullIfEmpty(a[i]) : null;
                card.Addresses.Add(new Address
                {
                    Street = At(2), Locality = At(3), Region = At(4), PostalCode = At(5), Country = At(6),
                });
                break;
            default:
                if (!line.Name.StartsWith("X-", StringComparison.Ordinal))
                    break;
                var x = Unescape(value);
                card.CustomExtensions.Add(new CustomExtension { Key = line.Name, Value = x });
                if (line.Name == "X-ABSHOWAS" && x.Trim().Equals("COMPANY", IgnoreCase))
                    card.Kind = Kind.Organization;
                break;
        }
    }

    // vCard 4 writes e-mails and telephones as URIs ("mailto:…", "tel:…"); 3.0 writes them bare.
    private static string WithoutScheme(string value, string scheme)
    {
        var text = Unescape(value).Trim();
        return text.StartsWith(scheme, IgnoreCase) ? text[scheme.Length..] : text;
    }

    // vCard 4: PREF=1..100; vCard 2.1/3: TYPE=pref (or a bare PREF parameter); none: 100.
    private static int Preference(Dictionary<string, List<string>> ps)
    {
        if (ps.TryGetValue("PREF", out var pref) && int.TryParse(pref[0], out var p))
            return Math.Clamp(p, 1, 100);
        return ps.TryGetValue("TYPE", out var types) && types.Contains("pref", StringComparer.OrdinalIgnoreCase) ? 1 : 100;
    }

    // Accepts CRLF, LF or CR; removes a line break followed by one space or tab; joins quoted-printable soft breaks.
    private static List<string> Unfold(string text)
    {
        text = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n ", "").Replace("\n\t", "");
        var lines = new List<string>();
        foreach (var l in text.Split('\n'))
        {
            if (lines.Count > 0 && IsSoftBreak(lines[^1]))
                lines[^1] = lines[^1][..^1] + l;
            else
                lines.Add(l);
        }
        return lines;
    }

    private static bool IsSoftBreak(string l)
    {
        int colon = l.IndexOf(':');
        return l.EndsWith('=') && colon > 0 && l[..colon].Contains("QUOTED-PRINTABLE", IgnoreCase);
    }

    // "group.NAME;P1=a,b;P2="x:y":value" -> (NAME, {P1:[a,b], P2:[x:y]}, value). Bare parameters count as TYPE.
    private static Line? ParseLine(string raw)
    {
        var tokens = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            if (c == '"')
                quoted = !quoted;
            else if (!quoted && (c == ';' || c == ':'))
            {
                tokens.Add(sb.ToString());
                sb.Clear();
                if (c == ':')
                    return Build(tokens, raw[(i + 1)..]);
            }
            else
                sb.Append(c);
        }
        return null;
    }

    private static Line? Build(List<string> tokens, string value)
    {
        var name = tokens[0].Trim();
        name = name[(name.LastIndexOf('.') + 1)..].ToUpperInvariant();
        if (name.Length == 0)
            return null;
        var ps = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in tokens.Skip(1))
        {
            int eq = t.IndexOf('=');
            var key = eq < 0 ? "TYPE" : t[..eq].Trim();
            if (!ps.TryGetValue(key, out var list))
                ps[key] = list = new List<string>();
            list.AddRange(t[(eq + 1)..].Split(',').Select(v => v.Trim()));
        }
        if (ps.TryGetValue("ENCODING", out var enc) && enc.Contains("QUOTED-PRINTABLE", StringComparer.OrdinalIgnoreCase))
            value = DecodeQuotedPrintable(value, ps.TryGetValue("CHARSET", out var cs) ? cs[0] : null);
        return new Line(name, ps, value);
    }

    private static string DecodeQuotedPrintable(string value, string? charset)
    {
        var bytes = new List<byte>();
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] == '=' && i + 2 < value.Length && byte.TryParse(value.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out var b))
            {
                bytes.Add(b);
                i += 2;
            }
            else
                bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
        }
        Encoding encoding;
        try { encoding = charset == null ? Encoding.UTF8 : Encoding.GetEncoding(charset); }
        catch (ArgumentException) { encoding = Encoding.UTF8; }
        return encoding.GetString(bytes.ToArray());
    }

    // Splits on unescaped separators and unescapes \\ \, \; \n \N in each part.
    private static List<string> Split(string value, char? separator)
    {
        var parts = new List<string>();
        var sb = new StringBuilder();
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c == '\\' && i + 1 < value.Length)
            {
                char e = value[++i];
                if (e is 'n' or 'N')
                    sb.Append('\n');
                else if (e is '\\' or ',' or ';')
                    sb.Append(e);
                else
                    sb.Append('\\').Append(e);
            }
            else if (c == separator)
            {
                parts.Add(sb.ToString());
                sb.Clear();
            }
            else
                sb.Append(c);
        }
        parts.Add(sb.ToString());
        return parts;
    }

    private static string Unescape(string value) => Split(value, null)[0];

    private static string? NullIfEmpty(string s) => s.Length == 0 ? null : s;
}
