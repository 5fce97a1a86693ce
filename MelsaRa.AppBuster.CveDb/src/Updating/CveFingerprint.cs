namespace MelsaRa.AppBuster.CveDb.Updating;

/// <summary>
/// The part of a CVE's rendering a finding's evidence commits to, and the EPSS figures that
/// travel with it.
/// </summary>
public readonly record struct CveFingerprint(string Content, double? Epss, double? Percentile);
