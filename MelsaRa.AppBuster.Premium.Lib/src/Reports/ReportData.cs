/*
 * Holds what one report is built from: product and machine details, the reporting period,
 * inventory rows, a security summary and history actions. ReportSecurity carries the totals and
 * sorted findings that ReportSecurityBuilder copies out of a finished security scan.
 */
using System;
using System.Collections.Generic;
using MelsaRa.AppBuster.LibEngine.History;
using MelsaRa.AppBuster.Sbom;

namespace MelsaRa.AppBuster.Premium.Lib.Reports;

/// <summary>What the report covers: the inventory the user already looks at, and what the history says happened.</summary>
public sealed class ReportData
{
    public string Product { get; init; } = string.Empty;
    public string ProductVersion { get; init; } = string.Empty;

    /// <summary>
    /// Taken from the machine when the object is created, unless an initialiser sets it.
    /// </summary>
    public string Computer { get; init; } = System.Environment.MachineName;
    public string User { get; init; } = string.Empty;
    public string Windows { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to the moment the object is created.
    /// </summary>
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// There is no default, so unless set both ends of the period stay DateTime.MinValue.
    /// </summary>
    public DateTime FromUtc { get; init; }
    public DateTime ToUtc { get; init; }

    public IReadOnlyList<ReportApp> Apps { get; init; } = [];

    /// <summary>The vulnerabilities behind the counts on the first page; null when the check has not run.</summary>
    public ReportSecurity Security { get; init; }

    /// <summary>Why <see cref="Security"/> is null when it is.</summary>
    public string SecurityMissing { get; init; }

    public IReadOnlyList<HistoryEntry> Actions { get; init; } = [];
}

/// <summary>
/// What the last vulnerability check found, summarised for the report.
/// </summary>
public sealed class ReportSecurity
{
    public DateTime? DatabaseCreatedUtc { get; init; }
    public string DatabaseRelease { get; init; }
    /// <summary>
    /// The scan's own creation time, not the time the report was built.
    /// </summary>
    public DateTime CheckedUtc { get; init; }

    public int ProgramsChecked { get; init; }
    public int LibrariesChecked { get; init; }
    public bool LibrariesPending { get; init; }
    public int AffectedPrograms { get; init; }
    /// <summary>
    /// Confirmed and Possible come from the scan's certain and uncertain totals, matching each
    /// finding's Confirmed flag.
    /// </summary>
    public int Confirmed { get; init; }
    public int Possible { get; init; }
    public int Kev { get; init; }
    public int FixableByUpdate { get; init; }

    /// <summary>
    /// Empty rather than null when unset; the builder fills it in priority order.
    /// </summary>
    public IReadOnlyList<ReportFinding> Findings { get; init; } = [];
}
