/*
 * Data shapes for one vulnerability record: a CveRecord holds a score, affected products and CPE
 * matches, each product holds version rows, and each row holds its change points. Properties are
 * init-only, and unset strings default to empty and collections to empty instances. Record
 * equality compares the list properties by reference, so records with equal list contents in
 * separate list instances are not equal.
 */
using System.Collections.Generic;

namespace MelsaRa.AppBuster.CveDb.Import;

/// <summary>
/// Minimal CVE record shape consumed by the importer.
/// </summary>
public sealed record CveRecord
{
    public required string Id { get; init; }
    /// <summary>Record state as reported by the source (e.g. PUBLISHED, REJECTED).</summary>
    public string State { get; init; } = "";

    public string Published { get; init; } = "";
    public string Updated   { get; init; } = "";

    public string Title { get; init; } = "";

    /// <summary>
    /// Stays null unless an initializer sets it; default! only silences the nullable warning.
    /// </summary>
    public CvssScore Cvss { get; init; } = default!;

    /// <summary>
    /// Affected products as asserted by the source.
    /// </summary>
    public List<AffectedProduct> Affected { get; init; } = new();

    /// <summary>
    /// CPE matches on the record.
    /// </summary>
    public List<CpeMatch> CpeMatches { get; init; } = new();

    /// <summary>
    /// The comparison ignores case, so "published" or "Published" yield true, while an empty State
    /// yields false.
    /// </summary>
    public bool IsPublished =>
        string.Equals(State, "PUBLISHED", System.StringComparison.OrdinalIgnoreCase);
}

public sealed record CvssScore(
    double Score,
    string Version,
    string Severity,
    string Vector,     // CVSS vector string
    string Source
);

/// <summary>
/// One affected (vendor, product, packageName) tuple.
/// </summary>
public sealed record AffectedProduct
{
    public required string Source { get; init; }
    public string Vendor { get; init; } = "";
    public string Product { get; init; } = "";
    public string PackageName { get; init; } = "";
    public string CollectionUrl { get; init; } = "";
    public List<string> Platforms { get; init; } = new();

    /// <summary>
    /// Unlike the other strings, this defaults to "unknown" rather than empty.
    /// </summary>
    public string DefaultStatus { get; init; } = "unknown";

    public List<AffectedVersion> Versions { get; init; } = new();

    /// <summary>Zero or more CPE URIs supplied on the product.</summary>
    public List<string> Cpes { get; init; } = new();
}

/// <summary>
/// One version range cell.
/// </summary>
public sealed record AffectedVersion
{
    public string Version { get; init; } = "";
    public string LessThan { get; init; } = "";
    public string LessThanOrEqual { get; init; } = "";

    public string VersionType { get; init; } = "";
    /// <summary>
    /// As with Id and Source, the compiler rejects any object initializer that omits this required
    /// property.
    /// </summary>
    public required string Status { get; init; }

    /// <summary>
    /// Patch points within the row.
    /// </summary>
    public IReadOnlyList<VersionChange> Changes { get; init; } = System.Array.Empty<VersionChange>();
}

/// <summary>One "changes[]" entry on a version row.</summary>
public sealed record VersionChange(string At, string Status);
