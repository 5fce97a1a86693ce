/*
 * Turns version strings into token lists and orders them. Parse strips parenthesised remarks, "+"
 * build metadata, a numeric epoch, a product or "version" prefix and a leading "v". It rejects
 * text that does not start with a digit or looks like a commit hash, then splits the rest into
 * long and lowercase word tokens. Compare on strings parses both sides and gives null if either
 * fails. On parsed values it walks both token lists in step, treating positions past the shorter
 * one as missing, and stops at the first difference ComparePart finds, using PreReleaseRank
 * between two words.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelsaRa.AppBuster.CveDb.Matching;

/// <summary>
/// Tokenizes versions into numbers and lowercased words and compares them: leading zeros are insignificant,
/// missing trailing parts count as zero ("5.19" equals "5.19.0"), and pre-releases rank below their release
/// ("2.15.3b1" precedes "2.15.3"). Epochs, build metadata, parenthesised remarks and product prefixes are
/// removed before tokenizing.
/// </summary>
public static class VersionComparer
{
    // A "git" versionType names commits, not releases, so its versions are not comparable.
    public static bool IsComparableType(string? versionType) =>
        !string.Equals(versionType, "git", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Consulted only where a word meets a number or a missing part; between two words
    /// PreReleaseRank decides.
    /// </summary>
    static readonly HashSet<string> PreReleaseWords = new(StringComparer.OrdinalIgnoreCase)
        { "alpha", "beta", "rc", "cr", "pre", "preview", "dev", "snapshot", "milestone", "ea" };

    // Filler markers that say "this build" rather than a pre-release ("2.7 Final"); they are dropped.
    static readonly HashSet<string> FillerWords = new(StringComparer.OrdinalIgnoreCase)
        { "windows", "win", "final", "release", "ga", "stable", "lts" };

    // A raw commit hash: a run of 7 to 40 hex digits.
    static readonly Regex Hash = new(@"^[0-9a-f]{7,40}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // A parenthesised remark is prose, not version.
    static readonly Regex Parenthesized = new(@"\s*\([^)]*\)", RegexOptions.CultureInvariant);
    // A leading "name-" or "version " in front of the number ("php-7.1.10", "version 3.1").
    static readonly Regex ProductPrefix = new(@"^(?:[a-z][a-z0-9]*-(?=\d)|version\s+(?=v?\d))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Parse into ordered tokens (numbers and lowercased letter runs), or null if unparseable.</summary>
    public static Parsed? Parse(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        var v = version.Trim();
        // Remarks go first so a "+" inside one cannot cut the version short.
        v = Parenthesized.Replace(v, string.Empty);
        // Build metadata after "+" (git-describe's "+N.gSHA") is not part of the release the build was cut from.
        var plus = v.IndexOf('+');
        // "2.39.0+5.gabc1234" becomes "2.39.0"; a "+" at position zero is left alone.
        if (plus > 0) v = v[..plus];
        // An all-digit part before a colon is an epoch ("1:2.0"); the release follows it.
        var idx = v.IndexOf(':');
        // "1:2.0" becomes "2.0"; a colon after non-digits is kept.
        if (idx > 0 && v[..idx].All(char.IsDigit)) v = v[(idx + 1)..];
        v = v.Trim();
        var prefix = ProductPrefix.Match(v);
        // "php-7.1.10" loses "php-" and "version 3.1" loses "version "; the lookaheads require a
        // digit, or "v" and a digit, right after.
        if (prefix.Success) v = v[prefix.Length..];

        // A leading "v"/"V" before the number is a release-tag spelling, not part of the release.
        if (v.Length > 1 && (v[0] == 'v' || v[0] == 'V') && char.IsDigit(v[1])) v = v[1..];

        // A version must start with a digit, and an all-hex token carrying letters is a commit id, not a release.
        if (!(v.Length != 0 && char.IsDigit(v[0])) || Hash.IsMatch(v) && v.Any(char.IsLetter)) return null;

        // Tokens are boxed long or string values, which ComparePart tells apart by pattern
        // matching.
        var parts = new List<object>();
        int i = 0;
        while (i < v.Length)
        {
            char c = v[i];
            if (char.IsDigit(c))
            {
                int s = i;
                while (i < v.Length && char.IsDigit(v[i])) i++;
                // Leading zeros are trimmed, so "007" is 7 and "000" becomes empty and then 0.
                var digits = v[s..i].TrimStart('0');
                // More than 18 digits would not fit a long; such a run is an id, not a version.
                if (digits.Length > 18) return null;
                parts.Add(digits.Length == 0 ? 0L : long.Parse(digits, CultureInfo.InvariantCulture));
            }
            else if (char.IsLetter(c))
            {
                int s = i;
                while (i < v.Length && char.IsLetter(v[i])) i++;
                // Word runs are lowercased; a lone "a", "b" or "m" directly followed by digits
                // then becomes "alpha", "beta" or "milestone", so "3b1" reads as 3, beta, 1.
                var word = v[s..i].ToLowerInvariant();
                // "b1"/"rc2"/"m3": a single pre-release letter immediately followed by its
                // counter digits is the canonical pre-release spelling.
                if (i < v.Length && char.IsDigit(v[i])) word = word switch
                {
                    "a" => "alpha", "b" => "beta", "m" => "milestone", _ => word,
                };

                // Filler words are dropped after that expansion, so "2.7 Final" yields just 2 and
                // 7.
                if (!FillerWords.Contains(word)) parts.Add(word);
            }
            else
            {
                // "5.4.*" yields 5 and 4.
                if (c == '*') break; // wildcard tail: ignore the rest
                // Every other character is skipped, so "1-2", "1_2" and "1.2" tokenise alike.
                i++;                 // separators and noise
            }
        }

        return parts.Count == 0 ? null : new Parsed(parts, version);
    }

    /// <summary>-1 / 0 / 1, or null when either side is unparseable — callers then keep "unknown tier" behaviour.</summary>
    public static int? Compare(string? a, string? b)
    {
        var pa = Parse(a);
        var pb = Parse(b);

        return pa is null || pb is null ? null : Compare(pa, pb);
    }

    /// <summary>-1 / 0 / 1 on parsed tokens. Missing trailing parts rank as release/zero (so a
    /// pre-release letter ranks a part BELOW its release), and numbers outrank pre-release words.</summary>
    public static int Compare(Parsed a, Parsed b)
    {
        int n = Math.Max(a.Parts.Count, b.Parts.Count);
        for (int i = 0; i < n; i++)
        {
            // Positions past a list's end are null, which ComparePart reads as a missing part.
            object? pa = i < a.Parts.Count ? a.Parts[i] : null;
            object? pb = i < b.Parts.Count ? b.Parts[i] : null;
            int c = ComparePart(pa, pb);
            // The first differing token decides. "5.19" against "5.19.0" meets (null, 0), which is
            // zero, so they are equal; "2.15.3b1" against "2.15.3" meets ("beta", null) and ranks
            // below.
            if (c != 0) return c;
        }
        return 0;
    }

    static int ComparePart(object? x, object? y)
    {
        switch ((x, y))
        {
            case (long nx, long ny): return nx.CompareTo(ny);
            case (null, null): return 0;
            // A number against a missing part compares with zero, so "1.0.1" is above "1".
            case (long nx, null): return nx.CompareTo(0L);
            case (null, long ny): return 0L.CompareTo(ny);
            // A word past the release line: real pre-release words rank below the release they lead up
            // to, while odd suffixes ("-STABLE", "-gbf5395a") keep being treated as release-level.
            case (string wx, null): return PreReleaseWords.Contains(wx) ? -1 : 1;
            case (null, string wy): return PreReleaseWords.Contains(wy) ? 1 : -1;
            // A number beats a pre-release word but loses to any other word, so "1.2.1" is above
            // "1.2beta" yet below "1.2p".
            case (long, string wy): return PreReleaseWords.Contains(wy) ? 1 : -1;
            case (string wx, long): return PreReleaseWords.Contains(wx) ? -1 : 1;
            // Two words compare by pre-release stage first, then ordinally.
            case (string wx, string wy):
                // Example: "rc" (rank 4) against "alpha" (rank 1) gives a positive result; words
                // of equal rank, including two unknown words, fall back to ordinal order.
                int rank = PreReleaseRank(wx).CompareTo(PreReleaseRank(wy));
                return rank != 0 ? rank : string.CompareOrdinal(wx, wy);
            default: return 0;
        }
    }

    // Pre-release stages in ascending order; equal-rank markers ("rc"/"cr", "alpha"/"ea") spell the same stage.
    static int PreReleaseRank(string word) => word switch
    {
        "dev" or "snapshot" => 0,
        "alpha" or "ea" => 1,
        "beta" or "milestone" => 2,
        "pre" or "preview" => 3,
        "rc" or "cr" => 4,
        _ => 5, // other words rank after every pre-release stage
    };

    /// <summary>The tokens of a parsed version, together with the original version text.</summary>
    public sealed record Parsed(IReadOnlyList<object> Parts, string Text);
}
