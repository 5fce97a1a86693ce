/*
 * Holds the counters from one component scan in an immutable record, and each int or long counter
 * defaults to zero when it is not set. The counts cover programs considered, programs skipped for
 * lack of a folder or because of the time limit, programs scanned, and programs that yielded
 * components. They also cover the component totals and the number of filesystem entries walked.
 * The record only stores these values and does not check that they agree with each other.
 */
namespace MelsaRa.AppBuster.Sbom;

/// <summary>
/// Aggregate diagnostics emitted alongside a component scan so front-ends can tell users
/// <i>why</i> there are zero components when the result ends up empty.
/// </summary>
public sealed record ComponentScanSummary
{
    /// <summary>How many inventory items were considered.</summary>
    public int ProgramsConsidered { get; init; }

    /// <summary>How many programs were actually scanned.</summary>
    public int ProgramsScanned { get; init; }

    /// <summary>How many programs had no install folder and were skipped.</summary>
    public int ProgramsWithoutFolder { get; init; }

    /// <summary>How many programs were skipped because the time limit was reached.</summary>
    public int ProgramsSkippedByTimeLimit { get; init; }

    /// <summary>How many programs yielded at least one component.</summary>
    public int ProgramsWithComponents { get; init; }

    /// <summary>Total components matched.</summary>
    public int ComponentsFound { get; init; }

    /// <summary>Components whose version could not be determined.</summary>
    public int ComponentsWithoutVersion { get; init; }

    /// <summary>Total filesystem entries walked across all scanned programs.</summary>
    public long EntriesVisited { get; init; }

    /// <summary>
    /// Time taken by the scan; it is TimeSpan.Zero when not set.
    /// </summary>
    public TimeSpan Duration { get; init; }
}
