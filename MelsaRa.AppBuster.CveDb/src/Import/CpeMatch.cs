/*
 * Holds one product-identifier match read from a record's applicability block: the container it
 * came from, the criteria string, whether it counts as vulnerable, and optional version bounds.
 */
namespace MelsaRa.AppBuster.CveDb.Import;

/// <summary>
/// A single CPE applicability statement from a CVE 5 record's <c>cpeApplicability</c> block:
/// the criteria URI, whether the listed CPEs are vulnerable, and optional version-range bounds.
/// </summary>
public sealed record CpeMatch
{
    /// <summary>Which container the match was taken from: <c>cna</c> or the ADP shortName.</summary>
    public required string Source { get; init; }

    /// <summary>CPE 2.3 formatted string.</summary>
    public required string Criteria { get; init; }

    /// <summary>Whether the CPEs are listed as vulnerable (false for matches under a negated node).</summary>
    public bool Vulnerable { get; init; } = true;

    /// <summary>
    /// All four bounds are optional raw strings, trimmed and null when blank as the parser fills
    /// them, and any combination may be set.
    /// </summary>
    public string? VersionStartIncluding { get; init; }
    public string? VersionStartExcluding { get; init; }
    public string? VersionEndIncluding { get; init; }
    public string? VersionEndExcluding { get; init; }
}
