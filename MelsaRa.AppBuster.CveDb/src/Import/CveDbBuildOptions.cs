namespace MelsaRa.AppBuster.CveDb.Import;

/// <summary>
/// Everything a build needs.  Every input is a file the caller already has,
/// because acquisition (downloads, zip extraction) is the <c>python</c>
/// generator's job — the analysis box never downloads anything.
/// </summary>
public sealed record CveDbBuildOptions
{
    /// <summary>The database file to produce, e.g. <c>cve.db.new</c>.</summary>
    public required string OutputPath { get; init; }

    /// <summary>
    /// The CVE-List_v5 release zip (<c>cvelistV5-main.zip</c>).
    /// </summary>
    public required string CveListZip { get; init; }

    /// <summary>
    /// <c>owner/repo@release</c> recorded as the database's source.
    /// </summary>
    public string? CveListRelease { get; init; }

    /// <summary>A local CISA KEV feed.  Null skips KEV.</summary>
    public string? KevFile { get; init; }

    /// <summary>A local FIRST EPSS feed.  Null skips EPSS.</summary>
    public string? EpssFile { get; init; }

    /// <summary>
    /// Lowercase vendors to keep.  Null means the full CVE universe.
    /// </summary>
    public IReadOnlySet<string>? VendorFilter { get; init; }

    /// <summary>
    /// Human-readable name of the filtered list, recorded in provenance.
    /// </summary>
    public string? VendorFilterName { get; init; }

    /// <summary>Scratch area for intermediate files.</summary>
    public string? WorkDirectory { get; init; }

    /// <summary>Recorded in provenance as the tool's version.</summary>
    public string? ToolVersion { get; init; }
}
