/*
 * Immutable record of one finding for the report. The required modifier forces Program and CveId
 * at construction, and every other property is optional and defaults to null or false.
 */
namespace MelsaRa.AppBuster.Premium.Lib.Reports;

/// <summary>A finding carried into the report. The program and the CVE id are always set;
/// the rest is presentation.</summary>
public sealed record ReportFinding
{
   public required string Program { get; init; }
   public string? Version { get; init; }
   public string? Library { get; init; }
   public required string CveId { get; init; }
   public bool Confirmed { get; init; }
   public string? Severity { get; init; }
   public double? Cvss { get; init; }
   public bool Kev { get; init; }
   public double? Epss { get; init; }
   public string? UpdateVersion { get; init; }
}
