namespace MelsaRa.AppBuster.Premium.Lib.Overview;

/// <summary>A finding's level and how many findings have it, as the overview showed it.</summary>
public sealed record OverviewSnapshotLevel(OverviewSeverity Level, int Count);

/// <summary>
/// One finding block as the overview showed it — id, value, statement and whether it
/// was an alert, so the block can be shown again.
/// </summary>
public sealed record OverviewSnapshotBlock(string Id, string Value, string Statement, bool Alert);
