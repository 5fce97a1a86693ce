/*
 * Turns vendor and product names into lowercase, single-spaced lookup strings, and extracts part,
 * vendor and product from CPE identifiers in the 2.3 formatted form or the 2.2 URI form.
 * CpeVendorProduct splits on unescaped colons with SplitCpe. It strips backslash escapes with
 * Unescape for 2.3, or percent-decodes for 2.2. It then passes each name through Of, so names from
 * CPEs and plain names compare in the same form.
 */
using System.Text;

namespace MelsaRa.AppBuster.CveDb;

/// <summary>Normalization helpers shared by the database builder and the correlator.</summary>
public static class NameKey
{
    /// <summary>
    /// Lowercases and collapses every run of whitespace to a single space.
    /// Null for a missing or blank name so it never becomes a join key.
    /// </summary>
    public static string? Of(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        StringBuilder sb = new(name.Length);
        bool pendingSpace = false;
        // Trimming first means leading and trailing whitespace never set pendingSpace, so "  Foo
        // \t Bar " becomes "foo bar".
        string trimmed = name.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char c = trimmed[i];
            if (char.IsWhiteSpace(c))
            {
                pendingSpace = true;
                continue;
            }
            // A space is emitted only when the next non-whitespace character arrives, so a whole
            // run of whitespace becomes one space.
            if (pendingSpace && sb.Length > 0)
            {
                sb.Append(' ');
            }
            pendingSpace = false;
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// (part, vendor, product) of a CPE 2.3 formatted string (or the 2.2 URI form),
    /// unescaped and lowercased for matching; null when it is neither form.
    /// A blank vendor or product comes back as the wildcard '*'.
    /// </summary>
    public static (string Part, string Vendor, string Product)? CpeVendorProduct(string? cpe)
    {
        if (string.IsNullOrWhiteSpace(cpe))
        {
            return null;
        }
        List<string> fields = SplitCpe(cpe.Trim());
        // cpe:2.3:<part>:<vendor>:<product>:...
        if (fields.Count >= 5 && fields[0] == "cpe" && fields[1] == "2.3")
        {
            // The part is returned as split, without unescaping or lowercasing; a vendor or
            // product that is blank after unescaping becomes "*".
            return (fields[2], Of(Unescape(fields[3])) ?? "*", Of(Unescape(fields[4])) ?? "*");
        }
        // cpe:/<part>:<vendor>:<product>...
        if (fields.Count >= 4 && fields[0] == "cpe" && fields[1].StartsWith('/'))
        {
            return (fields[1].TrimStart('/'), Of(Uri.UnescapeDataString(fields[2])) ?? "*", Of(Uri.UnescapeDataString(fields[3])) ?? "*");
        }
        return null;
    }

    /// <summary>Splits a CPE 2.3 string on unescaped colons, keeping escape sequences intact.</summary>
    internal static List<string> SplitCpe(string cpe)
    {
        List<string> fields = [];
        StringBuilder current = new();
        for (int i = 0; i < cpe.Length; i++)
        {
            char c = cpe[i];
            // An escape pair is copied whole so an escaped colon stays inside its field; a lone
            // trailing backslash is kept as a plain character.
            if (c == '\\' && i + 1 < cpe.Length)
            {
                current.Append(c).Append(cpe[++i]);
                continue;
            }
            if (c == ':')
            {
                fields.Add(current.ToString());
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        // The last field is added even when empty, so "a:" gives two fields and "" gives one empty
        // field.
        fields.Add(current.ToString());
        return fields;
    }

    internal static string Unescape(string value)
    {
        if (!value.Contains('\\'))
        {
            return value;
        }
        StringBuilder sb = new(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            // Drops each escaping backslash and keeps the character after it, so a doubled
            // backslash becomes one; a lone trailing backslash is kept.
            if (value[i] == '\\' && i + 1 < value.Length)
            {
                i++;
            }
            sb.Append(value[i]);
        }
        return sb.ToString();
    }
}
