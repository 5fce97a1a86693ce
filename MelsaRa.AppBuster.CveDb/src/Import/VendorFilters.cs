/*
 * Turns filter text, embedded or read from a file, into sets of normalized vendor keys, one key
 * per usable line.
 */
using MelsaRa.AppBuster.CveDb.Matching;

namespace MelsaRa.AppBuster.CveDb.Import;

/// <summary>The resource-backed vendor filter sets of the database build.</summary>
public static class VendorFilters
{
    /// <summary>Microsoft vendors go to a different Microsoft product than the inventory row.</summary>
    public static IReadOnlySet<string> Windows { get; } = Parse(CveDatabase.ReadResource("MelsaRa.AppBuster.CveDb.WindowsVendors.txt"));

    /// <summary>Every non-empty line of a filter file, its comments cut off, as normalized keys.</summary>
    public static IReadOnlySet<string> Load(string path) => Parse(File.ReadAllText(path));

    /// <summary>The normalized key set of a filter file body.</summary>
    public static IReadOnlySet<string> Parse(string text)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        // Splitting on '\n' alone leaves any '\r' of a CRLF line on the text handed to NameKey.Of.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw;
            var comment = line.IndexOf('#');
            // Everything from the first '#' on is dropped, so a whole-line comment becomes empty.
            if (comment >= 0) line = line[..comment];
            var key = NameKey.Of(line);
            // Lines for which NameKey.Of returns null are skipped, and duplicate keys collapse in
            // the set.
            if (key != null) set.Add(key);
        }
        return set;
    }
}
