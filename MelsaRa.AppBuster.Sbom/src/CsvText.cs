/*
 * Picks a culture's CSV separator and escapes single fields for it; Escape expects the character
 * SeparatorFor returns.
 */
using System.Globalization;

namespace MelsaRa.AppBuster.Sbom;

public static class CsvText
{
    public static char SeparatorFor(CultureInfo culture)
    {
        string s = culture.TextInfo.ListSeparator;
        // An empty or multi-character list separator falls back to a comma; a culture whose
        // separator is ";" yields ';'.
        return string.IsNullOrEmpty(s) == false && s.Length == 1 ? s[0] : ',';
    }

    public static string Escape(string value, char separator)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;

        const string formulae = "=+-@\t\r";
        // A leading formula character gets an apostrophe, so "=1+1" becomes "'=1+1" and "-5"
        // becomes "'-5".
        if (formulae.IndexOf(value[0]) >= 0) value = "'" + value;

        if (value.IndexOf(separator) >= 0 ||
            value.IndexOfAny(['"', '\r', '\n']) >= 0 ||
            char.IsWhiteSpace(value[0]) ||
            char.IsWhiteSpace(value[^1]))
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        return value;
    }
}
