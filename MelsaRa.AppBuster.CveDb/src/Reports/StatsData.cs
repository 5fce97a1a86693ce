namespace MelsaRa.AppBuster.CveDb.Reports;

/// <summary>One sample hit: the machine's report, its program, the component and version,
/// the CVE with its confidence, KEV flag and CVSS, the CVE's vendor/product, the affected
/// range and the reason.
/// </summary>
public sealed record SampleHit(string Report, string Program, string Component, string Version, string Cve, string Confidence, bool Kev, double? Cvss, string CveVendor, string CveProduct, string Range, string Reason);

/// <summary>Everything the stats report shows: each machine's own numbers, the sample hits,
/// the cross-machine roll-ups, and what was skipped. <see cref="Skipped"/> is (report, reason)
/// pairs for the machines that couldn't be measured.</summary>
public sealed record StatsResult
{
    public required IReadOnlyList<MachineStats> Machines { get; init; }
    public required IReadOnlyList<SampleHit> Sample { get; init; }
    public required IReadOnlyList<(string Cve, int Machines, bool Kev)> TopCves { get; init; }
    public required IReadOnlyList<(string Component, int Notes, int Cves)> TopComponents { get; init; }
    public required IReadOnlyList<(string Report, string Reason)> Skipped { get; init; }
}
