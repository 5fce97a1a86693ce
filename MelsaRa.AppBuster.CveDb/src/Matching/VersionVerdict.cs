namespace MelsaRa.AppBuster.CveDb.Matching;

/// <summary>
/// Whether an advisory applies to the installed version, the reason for that reading, and the
/// <paramref name="Range"/> that decided it, when there is one.
/// </summary>
public sealed record VersionVerdict(VersionStatus Status, string Reason, string? Range = null);
