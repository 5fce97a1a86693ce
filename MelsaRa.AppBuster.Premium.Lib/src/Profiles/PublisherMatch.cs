/*
 * Compares publishers by prefix: "Contoso" matches "Contoso Ltd." and "contoso GmbH".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.AppBuster.Premium.Lib.Profiles;

/// <summary>Publisher tests shared by the profile matching.</summary>
public static class PublisherMatch
{
    /// <summary>
    /// A test that is true for a publisher starting with any of the prefixes, ignoring case and
    /// surrounding blanks. A null or blank publisher, and blank prefixes, never match.
    /// </summary>
    public static Func<string?, bool> StartsWithAny(IEnumerable<string> prefixes)
    {
        var list = prefixes.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).ToList();
        return publisher =>
        {
            var trimmed = publisher?.Trim();
            return !string.IsNullOrEmpty(trimmed)
                && list.Any(p => trimmed.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        };
    }
}
