namespace MelsaRa.AppBuster.Premium.Lib.Updates;

/// <summary>How a check against a premium update feed went.</summary>
public enum PremiumUpdateCheckResult { UpToDate, UpdateAvailable, Failed, Throttled }
