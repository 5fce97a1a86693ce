/*
 * Holds one machine's workbook row as an immutable record. Several counts share names with
 * MatchSummary's totals, and ScanMs and MatchMs hold durations as whole milliseconds. Report is
 * the only required member; every other member defaults to zero or null when not set.
 */
using MelsaRa.AppBuster.CveDb.Matching;
using MelsaRa.AppBuster.Sbom;

namespace MelsaRa.AppBuster.CveDb.Reports;

/// <summary>
/// One machine, reduced to the figures the counts workbook keeps for it.
///
/// ScanMs and MatchMs separate the two phases so the sheet says which of them cost the time.
///</summary>
public sealed record MachineStats
{
    public required string Report                 { get; init; }
    /// <summary>
    /// Nullable, so a machine without OS information still yields a row.
    /// </summary>
    public          string? Os                    { get; init; }
    public          int    Programs               { get; init; }
    public          int    ProgramsChecked        { get; init; }
    public          int    BuiltInLibraries       { get; init; }
    public          int    ComponentsMapped       { get; init; }
    public          int    ProgramsSearched       { get; init; }
    public          int    ProgramsWithoutFolder  { get; init; }
    public          int    ProgramsWithLibraries  { get; init; }
    public          int    LibrariesWithoutVersion{ get; init; }
    public          int    Hits                   { get; init; }
    public          int    Certain                { get; init; }
    public          int    Uncertain              { get; init; }
    public          int    Kev                    { get; init; }
    public          int    DistinctCves           { get; init; }
    public          long   ScanMs                 { get; init; }
    public          long   MatchMs                { get; init; }
}
