/*
 * One row of a match report: a CVE hit and the program it was found for, with the embedded
 * component that gave it when the hit is a library's.
 */
using MelsaRa.AppBuster.CveDb.Matching;

namespace MelsaRa.AppBuster.CveDb.Reports;

public sealed record MatchRow
{
    /// <summary>The program (or the operating system) the hit belongs to.</summary>
    public required string Program { get; init; }

    /// <summary>The embedded library that gave the hit; null for the program itself.</summary>
    public string? Component { get; init; }

    /// <summary>The version that was matched.</summary>
    public string? Version { get; init; }

    public required CveHit Hit { get; init; }
}
