/*
 * Holds the records the component scan produces. An EmbeddedComponent stands for one rule and
 * version found in a program's folder, with identifiers built for that version, the
 * version-resource strings of the first file that gave it, and every file that did; programs
 * sharing a folder share the same list of these. A ComponentScanSummary is built once per run from
 * the finished inventory, counting programs by status and components by whether a version was
 * found. Both are immutable records, so changes are copies made with a with expression, as when
 * another file is appended to Files.
 */
using System.Runtime.CompilerServices;

namespace MelsaRa.AppBuster.Sbom.Components;

/// <summary>
/// A component found in one installed program.
/// </summary>
public sealed record EmbeddedComponent
{
    /// <summary>The rule that matched, e.g. <c>Google.Chromium</c>.</summary>
    public required string RuleId { get; init; }

    /// <summary>The public name, e.g. <c>Google Chromium</c>.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// The component's version, when one was found.
    /// </summary>
    public string? Version { get; init; }

    /// <summary>Package URL of the component.</summary>
    public string? Purl { get; init; }

    /// <summary>CPE name of the component.</summary>
    public string? Cpe { get; init; }

    /// <summary>
    /// <c>FileVersionInfo.ProductVersion</c>, when the library carries version information.
    /// Recorded for evidence, not used as <see cref="Version"/>.
    /// </summary>
    public string? ProductVersion { get; init; }

    /// <summary><c>FileVersionInfo.FileVersion</c>. See <see cref="ProductVersion"/>.</summary>
    public string? FileVersion { get; init; }

    /// <summary>Every file that identified this component.</summary>
    public IReadOnlyList<string> Files { get; init; } = [];
}

/// <summary>
/// Summary of a bundled-component scan, surfaced so that a report can say exactly what was and
/// was not looked at.
/// </summary>
public sealed record ComponentScanSummary
{
    /// <summary>Programs that were eligible for component scanning.</summary>
    public int ProgramsConsidered { get; init; }

    /// <summary>Programs whose installation folder was searched.</summary>
    public int ProgramsScanned { get; init; }

    /// <summary>Programs skipped because their folder was missing, empty, or too broad.</summary>
    public int ProgramsWithoutFolder { get; init; }

    /// <summary>Programs skipped because the run-wide time limit was reached first.</summary>
    public int ProgramsSkippedByTimeLimit { get; init; }

    /// <summary>Programs in which at least one embedded component was identified.</summary>
    public int ProgramsWithComponents { get; init; }

    /// <summary>Components identified across all programs.</summary>
    public int ComponentsFound { get; init; }

    /// <summary>Components identified without a version.</summary>
    public int ComponentsWithoutVersion { get; init; }

    /// <summary>Filesystem entries examined in total.</summary>
    public long EntriesVisited { get; init; }

    /// <summary>
    /// Elapsed time from a stopwatch around the parallel search in Scan; the time spent counting
    /// results into this summary is not included.
    /// </summary>
    public TimeSpan Duration { get; init; }
}
