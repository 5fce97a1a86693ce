/*
 * Rates single CVEs and whole scans. FromCvss maps a CVSS base score to a severity level.
 * IsLikelyExploited flags a CVE by its EPSS score or percentile. Overall takes the worst status
 * among the program summaries, but only while the database is no older than the outdated limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.AppBuster.CveDb.Assessment;

/// <summary>How dangerous a CVE is, ordered from unrated to critical.</summary>
public enum SeverityLevel
{
    Unrated = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4,
}

/// <summary>
/// Status of the scan, the worst program decides: ok, warning, critical.
/// </summary>
public enum SecurityStatus
{
    /// <summary>Could not be established, the database age is unknown or it is outdated.</summary>
    Unknown = 0,

    /// <summary>
    /// Overall compares statuses with &gt;, so these values set the order Ok &lt; Warning &lt;
    /// Critical. Unknown (0) sits below Ok, so a program's Unknown never wins there.
    /// </summary>
    Ok = 1,
    Warning = 2,
    Critical = 3,
}

/// <summary>
/// Thresholds for the severity rating of a CVE. The numbers follow the CVSS
/// v3 qualitative severity rating (FIRST.org) and the exploit prediction
/// score EPSS.
/// </summary>
public static class SeverityRating
{
    /// <summary>From this CVSS base score on: critical (FIRST: 9.0 – 10.0).</summary>
    public const double CriticalFrom = 9.0;

    /// <summary>From this CVSS base score on: high (FIRST: 7.0 – 8.9).</summary>
    public const double HighFrom = 7.0;

    /// <summary>From this CVSS base score on: medium (FIRST: 4.0 – 6.9).</summary>
    public const double MediumFrom = 4.0;

    /// <summary>From this CVSS base score on: low (FIRST: 0.1 – 3.9).</summary>
    public const double LowFrom = 0.1;

    /// <summary>Exploit prediction score from which a CVE is called likely exploited.</summary>
    public const double LikelyExploitedEpss = 0.1;

    /// <summary>EPSS percentile from which a CVE is called likely exploited.</summary>
    public const double LikelyExploitedPercentile = 0.95;

    /// <summary>Database age in days from which the database counts as aging.</summary>
    public const int DatabaseAgingDays = 7;

    /// <summary>Database age in days beyond which the status is unknown.</summary>
    public const int DatabaseOutdatedDays = 30;

    /// <summary>
    /// The checks run from the top threshold down. Examples: 9.0 and 12 give Critical, 8.95 gives
    /// High, 3.9 gives Low, and 0.05, a negative value, NaN and null give Unrated.
    /// </summary>
    public static SeverityLevel FromCvss(double? cvss)
        => cvss is null || double.IsNaN(cvss.Value) || cvss.Value < LowFrom ? SeverityLevel.Unrated
            : cvss.Value >= CriticalFrom ? SeverityLevel.Critical
            : cvss.Value >= HighFrom ? SeverityLevel.High
            : cvss.Value >= MediumFrom ? SeverityLevel.Medium
            : SeverityLevel.Low;

    /// <summary>
    /// Whether a CVE is likely exploited: by the EPSS score itself, or by its
    /// percentile — a CVE in the top five percent counts as likely exploited.
    /// </summary>
    public static bool IsLikelyExploited(double? epss, double? percentile)
        => epss >= LikelyExploitedEpss || percentile >= LikelyExploitedPercentile;

    /// <summary>
    /// Status of a scan of these programs against this database, worst of the
    /// programs, unknown when the database creation time is missing or the
    /// database is outdated.
    /// </summary>
    public static SecurityStatus Overall(
        IEnumerable<HitSummary> programs,
        DateTimeOffset? databaseCreated,
        DateTimeOffset now)
    {
        // An age of exactly 30.0 days still passes, and a creation time later than now gives
        // negative days and passes too. The aging threshold is not used here.
        if (databaseCreated is not { } created || (now - created).TotalDays > DatabaseOutdatedDays)
            return SecurityStatus.Unknown;

        // Starting at Ok means an empty set of programs yields Ok.
        var status = SecurityStatus.Ok;
        foreach (var program in programs)
        {
            // Strict greater-than keeps the worst status seen.
            if (program.Status > status)
            {
                status = program.Status;
            }
        }

        return status;
    }
}
