/*
 * Declares a progress report that pairs a build stage with a count, and the finished
 * build's outcome with its output paths, record counts, size and duration.
 */
namespace MelsaRa.AppBuster.CveDb.Import;

/// <summary>
/// Count defaults to zero, so a stage can be reported without any number.
/// </summary>
public sealed record CveDbBuildProgress(CveDbBuildStage Stage, long Count = 0);

public sealed record CveDbBuildResult
{
    public required string Path { get; init; }
    public required string LicensePath { get; init; }
    /// <summary>
    /// Read and skipped counts sit beside the kept totals below.
    /// </summary>
    public long RecordsRead { get; init; }
    public long RecordsSkipped { get; init; }
    public long Cves { get; init; }
    public long Affected { get; init; }
    public long Versions { get; init; }
    public long Cpes { get; init; }
    public long KevCves { get; init; }
    public long EpssCves { get; init; }
    public long SizeBytes { get; init; }
    public TimeSpan Duration { get; init; }
}
