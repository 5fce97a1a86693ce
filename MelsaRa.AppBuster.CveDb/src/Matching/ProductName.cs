/*
 * Reduces product, publisher and vendor names to compact lowercase keys for lookup and matching.
 * Clean strips the reported version, bracketed remarks, architecture and locale tags and dotted
 * numbers from a name. Candidates then turns that result, plus a variant without the publisher's
 * first word, into de-duplicated LooseKey keys. VendorFits compares vendor and publisher after
 * Core drops trailing company suffixes and a leading "the". The only shared state is static
 * read-only regexes and arrays, so calls need no particular order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MelsaRa.AppBuster.CveDb.Matching;

// Normalises the names package managers report into compact lowercase lookup keys, after first removing trailing
// decoration such as architecture and version noise.
public static class ProductName
{
    // Version/architecture noise that winget and package IDs attach to an otherwise good name.
    static readonly Regex Noise = new(
        @"\((?:[^()]*)\)|\[[^\]]*\]|\b(?:x64|x86|x86_64|amd64|arm64|win64|win32|64[- ]?bit|32[- ]?bit)\b|\b[a-z]{2}-[a-z]{2}\b|\bv?\d+(?:[.\-_]\d+)+[a-z]?\b|\bversion\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A compact lookup key: lowercase letters and digits only, "+" spelled "plus", "&amp;" spelled "and", and every
    /// other character (spaces, punctuation, backslashes) dropped. Null when nothing is left.
    /// </summary>
    public static string? LooseKey(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name.Replace("\\", string.Empty, StringComparison.Ordinal))
        {
            // IsLetterOrDigit is Unicode-aware, so non-Latin letters survive; for example
            // "Notepad++ 8.5" becomes "notepadplusplus85".
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            else if (ch == '+') sb.Append("plus");
            else if (ch == '&') sb.Append("and");
        }
        return sb.Length == 0 ? null : sb.ToString();
    }

    /// <summary>
    /// Strips trailing version/architecture/locale decoration, returning the best candidate name to
    /// look up under. When nothing is left, falls back to the trimmed original.
    /// </summary>
    public static string Clean(string? name, string? version = null)
    {
        var s = name ?? string.Empty;

        // Remove the reported version wherever it appears in the name.
        if (!string.IsNullOrWhiteSpace(version))
            s = s.Replace(version, " ", StringComparison.OrdinalIgnoreCase);
        // Each match (parenthesised or bracketed text, architecture tokens, locale pairs like
        // "en-US", dotted versions, the word "version") becomes a space so neighbouring words stay
        // apart.
        s = Noise.Replace(s, " ");

        // Dashes/colons left dangling at either end ("Product -" → "Product").
        s = Regex.Replace(s, @"\s+[-–:]\s*$|^\s*[-–:]\s+", " ");
        // Trace: "Mozilla Firefox 128.0 (x64 en-US)" with version "128.0" is down to "Mozilla
        // Firefox" plus spaces after the passes above, and is collapsed and trimmed to "Mozilla
        // Firefox".
        s = Regex.Replace(s, @"\s{2,}", " ").Trim(' ', '-', '–', ':', ',');
        // When the whole name was noise, such as "1.2.3", the trimmed original is returned so
        // there is still something to look up.
        return s.Length == 0 ? name!.Trim() : s;
    }

    /// <summary>Ordered, de-duplicated candidate lookup keys, cleanest first.</summary>
    public static IReadOnlyList<string> Candidates(string? name, string? publisher, string? version)
    {
        var list = new List<string>();
        var cleaned = Clean(name, version);
        Add(list, cleaned);

        // Publisher-prefixed name ("Mozilla Firefox" by Mozilla) — try without the publisher token.
        var pub = publisher?.Split(new[] { ' ', ',', '.' }, System.StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        // Only the publisher's first word counts; it must be longer than one character and be
        // followed by a space in the name. Example: "Mozilla Firefox" by "Mozilla Corporation"
        // gives "mozillafirefox" then "firefox".
        if (pub is not null && pub.Length > 1 && cleaned.StartsWith(pub + " ", StringComparison.OrdinalIgnoreCase))
            Add(list, cleaned[(pub.Length + 1)..]);

        return list;
    }

    static void Add(List<string> list, string candidate)
    {
        var key = LooseKey(candidate);
        // Keys that are null, shorter than two characters or already present are skipped.
        if (key is not null && key.Length >= 2 && !list.Contains(key)) list.Add(key);
    }

    // Corporate suffixes dropped to find the core of a CPE vendor ("Mozilla Corporation" → "mozilla"), so it can be
    // matched against a software catalog's publisher ("Mozilla").
    static readonly string[] CompanySuffixes =
    [
        "incorporated", "corporation", "corp", "inc", "llc", "ltd", "limited", "gmbh", "ag", "se",
        "sa", "srl", "bv", "co", "company", "software", "foundation", "project", "team", "technologies",
        "systems", "group", "the",
    ];

    /// <summary>
    /// True when a CPE vendor plausibly names the publisher it belongs to: their cores are equal, or one of them (at
    /// least three characters long) is contained in the other. Either side unknown, or a placeholder vendor
    /// ("na", "unknown", "unspecified"), gives no signal, so it does not fit.
    /// </summary>
    public static bool VendorFits(string? vendor, string? publisher)
    {
        var pub = Core(publisher);
        var ven = Core(vendor);
        // The placeholder check runs on the core, so a vendor spelled "n/a" also reduces to "na"
        // and is rejected.
        if (pub is null || ven is null || ven is "na" or "unknown" or "unspecified") return false;
        // The three-character floor stops a short core such as "hp" from fitting every publisher
        // that happens to contain it.
        return pub == ven || (ven.Length >= 3 && pub.Contains(ven, System.StringComparison.Ordinal))
            || (pub.Length >= 3 && ven.Contains(pub, System.StringComparison.Ordinal));
    }

    static string? Core(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var words = System.Text.RegularExpressions.Regex
            .Split(name.ToLowerInvariant(), @"[^\p{L}\p{N}+&]+")
            .Where(w => w.Length > 0).ToList();
        while (words.Count > 1 && CompanySuffixes.Contains(words[^1])) words.RemoveAt(words.Count - 1);
        // Suffixes are dropped only while another word remains, so a bare "Software" keeps its
        // word, and "the" goes only when words follow. Example: "The Document Foundation" ends as
        // "document".
        if (words.Count > 1 && words[0] == "the") words.RemoveAt(0);
        return LooseKey(string.Join(' ', words));
    }
}
