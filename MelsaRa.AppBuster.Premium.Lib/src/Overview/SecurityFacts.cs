using System;
using System.Collections.Generic;

namespace MelsaRa.AppBuster.Premium.Lib.Overview;

/// <summary>The security summary without any UI objects.</summary>
public sealed record SecurityFacts
{
    /// <summary>True once a saved report is loaded.</summary>
    public bool HasReport { get; init; }

    /// <summary>True when the CVE database is missing.</summary>
    public bool NoDatabase { get; init; }

    /// <summary>The text describing the affected apps.</summary>
    public string AffectedText { get; init; } = string.Empty;

    /// <summary>The number of alerts.</summary>
    public int Alerts { get; init; }

    /// <summary>The title of the alert list, e.g. '1 alert'.</summary>
    public string AlertTitle { get; init; } = string.Empty;

    /// <summary>The list behind the alert number.</summary>
    public string AlertText { get; init; } = string.Empty;

    /// <summary>The distinct apps that could be updated straight away.</summary>
    public IReadOnlyList<MelsaRa.AppBuster.LibEngine.App.AppPackage> FixableApps { get; init; } = Array.Empty<MelsaRa.AppBuster.LibEngine.App.AppPackage>();

    /// <summary>The total per severity.</summary>
    public IReadOnlyList<OverviewLevel> Levels { get; init; } = Array.Empty<OverviewLevel>();
}
