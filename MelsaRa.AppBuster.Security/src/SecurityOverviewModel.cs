/*
 * Turns a scan state and an optional security report into one immutable set of display texts,
 * counts and row lists for the security overview. From is the main entry. It first reads the scan
 * state and returns a waiting, no-database or failed view. Otherwise it derives the affected
 * programs, library rows, uncertain rows, tile texts, Windows Update rows and database lines from
 * the report in one pass, filling the init-only properties. TabHeaders and InstallUpdatesText are
 * computed later from the stored lists. All text comes from resource strings formatted with the
 * current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using MelsaRa.AppBuster.CveDb.Assessment;
using MelsaRa.AppBuster.CveDb.Updating;
using MelsaRa.AppBuster.LibEngine.App;

namespace MelsaRa.AppBuster.Security;

/// <summary>
/// Render model of the Security tab. <see cref="From"/> is <b>pure</b>: a build
/// result becomes texts, counts, level segments and table rows, so matching and
/// column logic stay testable without the UI.
/// </summary>
public sealed class SecurityOverviewModel
{
    /// <summary>Highest compact level of the tab headers; at it the counts are dropped.</summary>
    public const int MaxCompactLevel = 2;

    /// <summary>Matches the bar's segment order.</summary>
    internal static readonly SeverityLevel[] LevelOrder =
    [
        SeverityLevel.Critical,
        SeverityLevel.High,
        SeverityLevel.Medium,
        SeverityLevel.Low,
        SeverityLevel.Unrated,
    ];

    /// <summary>View for the built or missing evaluation, scan state deciding the rest.</summary>
    public OverviewView View { get; private init; }

    /// <summary>Overall status.</summary>
    public SecurityStatus Status { get; private init; }

    /// <summary>
    /// Only the Waiting factory sets this, so it stays empty in the NoDatabase, Failed and Report
    /// views.
    /// </summary>
    public string WaitingText { get; private init; } = string.Empty;
    /// <summary>
    /// Title and text are set only in the Report view, and the text may carry an appended
    /// updates-ready sentence.
    /// </summary>
    public string StatusTitle { get; private init; } = string.Empty;
    public string StatusText { get; private init; } = string.Empty;

    // Tiles and footer lines, already formatted.
    public string AffectedValue { get; private init; } = string.Empty;
    public string AffectedSub { get; private init; } = string.Empty;
    /// <summary>
    /// Empty when no affected program has Critical status, which hides the footer line through
    /// ShowAffectedCritical.
    /// </summary>
    public string AffectedCritical { get; private init; } = string.Empty;
    public bool ShowAffectedCritical => AffectedCritical.Length > 0;
    public Brush AffectedCriticalBrush => SeverityPalette.ForStatus(SecurityStatus.Critical);
    public string CvesValue { get; private init; } = string.Empty;
    public string CvesSub { get; private init; } = string.Empty;
    public string KevValue { get; private init; } = string.Empty;
    public string KevSub { get; private init; } = string.Empty;
    /// <summary>
    /// Holds a dash when winget is not usable, and ShowFixableTile then hides the tile because it
    /// mirrors the same flag.
    /// </summary>
    public string FixableValue { get; private init; } = string.Empty;
    public string FixableSub { get; private init; } = string.Empty;
    public bool ShowFixableTile { get; private init; }

    /// <summary>The report has an operating system entry.</summary>
    public bool HasWindows { get; private init; }

    /// <summary>The operating system entry has no certain hits.</summary>
    public bool WindowsOk { get; private init; }

    /// <summary>Count behind the Libraries tab header; zero while libraries are pending.</summary>
    public int LibraryCount { get; private init; }

    /// <summary>
    /// Holds only the levels with a non-zero count, in LevelOrder order, so an all-zero report
    /// yields an empty bar.
    /// </summary>
    public IReadOnlyList<LevelSegment> Levels { get; private init; } = [];
    /// <summary>
    /// Lists only programs with certain hits, in report order, with RiskRank equal to the position.
    /// </summary>
    public IReadOnlyList<ProgramRow> Programs { get; private init; } = [];
    /// <summary>
    /// Built only from libraries of programs that have certain hits of their own.
    /// </summary>
    public IReadOnlyList<LibraryRow> Libraries { get; private init; } = [];
    public string LibrariesText { get; private init; } = string.Empty;
    public string WindowsText { get; private init; } = string.Empty;
    /// <summary>
    /// Stays empty when the report has no operating system entry or no settings were passed, even
    /// if the other one is present.
    /// </summary>
    public IReadOnlyList<SettingRow> WindowsUpdate { get; private init; } = [];
    public IReadOnlyList<UncertainRow> Uncertain { get; private init; } = [];

    /// <summary>Database state lines formatted from the report's database info.</summary>
    public string CveListState { get; private init; } = string.Empty;
    /// <summary>
    /// These lines show a dash in place of each missing date.
    /// </summary>
    public string KevState { get; private init; } = string.Empty;
    public string EpssState { get; private init; } = string.Empty;
    public string DatabaseState { get; private init; } = string.Empty;

    /// <summary>The database is aging or the feed has expired.</summary>
    public bool DataAging { get; private init; }

    /// <summary>Critical programs, the tab badge.</summary>
    public int BadgeCount { get; private init; }

    /// <summary>Updatable programs in table order.</summary>
    public IReadOnlyList<AppPackage> UpdatableApps { get; private init; } = [];

    /// <summary>"Install N updates", empty without updatable programs.</summary>
    public string InstallUpdatesText => UpdatableApps.Count == 0 ? string.Empty : string.Format(CultureInfo.CurrentCulture, Properties.Resources.Security_Button_InstallUpdates, UpdatableApps.Count);

    /// <summary>"As of …" with the time only for today, empty without a date.</summary>
    public static string FormatAsOf(DateTime? asOf) => asOf is { } a
        ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Overview_AsOf, a.ToString(a.Date == DateTime.Today ? "t" : "g", CultureInfo.CurrentCulture))
        : string.Empty;

    /// <summary>Tab header texts; the counts are dropped at <see cref="MaxCompactLevel"/>.</summary>
    public (string Programs, string Libraries, string Uncertain) TabHeaders(int compactLevel)
    {
        CultureInfo c = CultureInfo.CurrentCulture;
        // Counts are shown at levels 0 and 1 and dropped at 2 and above.
        bool counts = compactLevel < MaxCompactLevel;
        // Level 0 uses the Security_Programs and Security_Libraries names and higher levels the
        // Tab variants; the Uncertain header uses the same name at every level.
        if (compactLevel == 0)
        {
            return (
                Bs(Properties.Resources.Security_Programs, Programs.Count),
                Bs(Properties.Resources.Security_Libraries, LibraryCount),
                Bs(Properties.Resources.Security_Tab_Uncertain, Uncertain.Count));
        }
        return (
            Bs(Properties.Resources.Security_Tab_Programs, Programs.Count),
            Bs(Properties.Resources.Security_Tab_Libraries, LibraryCount),
            Bs(Properties.Resources.Security_Tab_Uncertain, Uncertain.Count));

        // Appends the count only when counts are on and it is positive, so "Programs" with 1234
        // gives "Programs (1,234)" under en-US, and a zero count leaves the name bare.
        string Bs(string name, int count) => counts && count > 0 ? string.Format(c, "{0} ({1:N0})", name, count) : name;
    }

    /// <summary>Banner before any evaluation: scan or matching still running.</summary>
    public static SecurityOverviewModel Waiting(string text) => new() { View = OverviewView.Waiting, WaitingText = text };

    /// <summary>
    /// Formats the scan state and build result. <paramref name="now"/> is a parameter so the
    /// aging check is testable.
    /// </summary>
    public static SecurityOverviewModel From(SecurityScanState state, SecurityReport? report, bool scanInProgress, bool wingetUsable, DateTimeOffset now, WindowsUpdateSettings? windowsUpdate = null, CveFeedStatus? feed = null)
    {
        // A running or unstarted scan takes priority over everything, so an existing report is not
        // shown while a scan runs.
        if (scanInProgress || state == SecurityScanState.NotStarted)
        {
            return Waiting(Properties.Resources.Security_Scanning);
        }
        // Checked before the report, so a missing database shows its own view even when a report
        // is passed.
        if (state == SecurityScanState.NoDatabase)
        {
            return new SecurityOverviewModel { View = OverviewView.NoDatabase };
        }
        // With no report, only the Failed state gives the Failed view; any other state means
        // matching is still running.
        if (report is null)
        {
            return state != SecurityScanState.Failed
                ? Waiting(Properties.Resources.Security_Matching)
                : new SecurityOverviewModel { View = OverviewView.Failed };
        }

        CultureInfo c = CultureInfo.CurrentCulture;
        // Programs with only uncertain hits are left out here and appear only in the uncertain
        // rows.
        List<ProgramAssessment> affected = [.. report.Programs.Where(p => p.Summary.HasCertain)];
        int critical = affected.Count(p => p.Summary.Status is SecurityStatus.Critical);
        // Taken from the report as is, not recounted from the affected list.
        int fixable = report.ProgramsFixableByUpdate;
        // Total certain hits across the affected programs, used as the denominator in FixableSub
        // beside report.CvesFixableByUpdate.
        int fixesAll = affected.Sum(p => p.Summary.Certain);

        (string title, string text) = report.Status switch
        {
            SecurityStatus.Critical => (Properties.Resources.Security_Status_Critical_Title, Properties.Resources.Security_Status_Critical_Text),
            SecurityStatus.Warning => (Properties.Resources.Security_Status_Warning_Title, Properties.Resources.Security_Status_Warning_Text),
            SecurityStatus.Unknown => (Properties.Resources.Security_Status_Unknown_Title, string.Format(c, Properties.Resources.Security_Status_Unknown_Text, 30)),
            _ => (Properties.Resources.Security_Status_Ok_Title, Properties.Resources.Security_Status_Ok_Text),
        };
        // The updates-ready sentence is appended only when both counts are positive and the status
        // is known; for example, 3 fixable of 5 affected formats the resource with 3 and 5.
        if (affected.Count > 0 && fixable > 0 && report.Status != SecurityStatus.Unknown)
        {
            text += " " + string.Format(c, Properties.Resources.Security_Status_UpdatesReady, fixable, affected.Count);
        }

        // Each library of each affected program is summarized from its hits, libraries without
        // certain hits are dropped, and the rest are sorted by HitSummary.RiskOrder, with the
        // sorted index passed as the rank.
        List<LibraryRow> libraries = [.. affected
            .SelectMany(p => p.Libraries.Select(l => (p, l, s: HitSummary.From(l.Hits))))
            .Where(x => x.s.HasCertain)
            .OrderBy(x => x.s, HitSummary.RiskOrder)
            .Select((x, i) => LibraryRow.From(x.p, x.l, x.s, i))];
        ProgramAssessment? windows = report.OperatingSystem;
        // A version starting with "10.0." is shown without that prefix, so "10.0.22631.4317"
        // becomes "22631.4317"; other versions are shown whole, and a missing entry or version
        // gives an empty string.
        string windowsBuild = windows?.Program.Version?.StartsWith("10.0.", StringComparison.Ordinal) == true
            ? windows.Program.Version[5..]
            : windows?.Program.Version ?? string.Empty;
        // Includes every program with uncertain hits, also those in the affected list, sorted by
        // Kev, Level and Count descending and then by name ignoring case; RiskRank is assigned
        // after sorting, so 0 is the top row.
        List<UncertainRow> uncertain = [.. report.Programs
            .Where(p => p.Summary.Uncertain > 0)
            .Select(UncertainRow.From)
            .OrderByDescending(r => r.Kev)
            .ThenByDescending(r => r.Level)
            .ThenByDescending(r => r.Count)
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select((r, i) => r with { RiskRank = i })];
        // KevSub counts affected programs with any KEV hit and adds the KEV counts of the
        // uncertain rows. UpdatableApps builds the program rows a second time and keeps, in table
        // order, only those that can update and carry an app. DataAging is true when either the
        // database is aging or a passed feed has expired.
        return new SecurityOverviewModel
        {
            View = OverviewView.Report,
            Status = report.Status,
            StatusTitle = title,
            StatusText = text,
            AffectedValue = affected.Count.ToString("N0", c),
            AffectedSub = string.Format(c, Properties.Resources.Security_Tile_AffectedSub, report.ProgramsChecked),
            AffectedCritical = critical > 0 ? string.Format(c, Properties.Resources.Security_CriticalPrograms, critical) : string.Empty,
            CvesValue = report.Total.Certain.ToString("N0", c),
            CvesSub = string.Format(c, Properties.Resources.Security_Tile_CvesSub, report.Total.Uncertain),
            KevValue = report.Total.Kev.ToString("N0", c),
            KevSub = KevSubText(affected.Count(p => p.Summary.Kev > 0), uncertain.Sum(r => r.KevCount), c),
            FixableValue = wingetUsable ? string.Format(c, Properties.Resources.Security_Tile_FixableValue, fixable, affected.Count) : "–",
            FixableSub = wingetUsable ? string.Format(c, Properties.Resources.Security_Tile_FixableSub, report.CvesFixableByUpdate, fixesAll) : Properties.Resources.Security_Update_NoWinget,
            Levels = [.. LevelOrder.Select(l => new LevelSegment(l, report.Total.ByLevel[l])).Where(s => s.Count > 0)],
            Programs = [.. affected.Select((p, i) => ProgramRow.From(p, wingetUsable) with { RiskRank = i })],
            Libraries = libraries,
            LibrariesText = report.LibrariesPending ? Properties.Resources.Security_Libraries_Pending : libraries.Count == 0 ? Properties.Resources.Security_Libraries_None : Properties.Resources.Security_Libraries_Note,
            HasWindows = windows is not null,
            WindowsOk = windows is not null && !windows.Summary.HasCertain,
            WindowsText = windows == null ? string.Empty : windows.Summary.HasCertain ? string.Format(c, Properties.Resources.Security_Windows_Hits, windows.Program.Name, windowsBuild, windows.Summary.Certain) : string.Format(c, Properties.Resources.Security_Windows_Ok, windows.Program.Name, windowsBuild),
            WindowsUpdate = windows is null || windowsUpdate is null ? [] : WindowsUpdateRows(windowsUpdate, c),
            Uncertain = uncertain,
            LibraryCount = report.LibrariesPending ? 0 : libraries.Count,
            CveListState = string.Format(c, Properties.Resources.Security_State_CveList, When(report.Database.CveListAsOf, "g", c), report.Database.Cves),
            KevState = string.Format(c, Properties.Resources.Security_State_Kev, report.Database.KevCatalogVersion ?? "–", When(report.Database.KevReleased, "d", c), report.Database.KevCves),
            EpssState = string.Format(c, Properties.Resources.Security_State_Epss, When(report.Database.EpssScoreDate, "d", c), report.Database.EpssModelVersion ?? "–"),
            DatabaseState = DatabaseStateText(report.Database, feed, now, c),
            ShowFixableTile = wingetUsable,
            DataAging = report.Database.IsAging(now) || (feed?.IsExpired(now) ?? false),
            BadgeCount = critical,
            UpdatableApps = [.. affected.Select(p => ProgramRow.From(p, wingetUsable)).Where(r => r.CanUpdate && r.App is not null).Select(r => r.App!)],
        };
    }

    /// <summary>"… (possibly X in KEV)" drops the second number when KEV matched nothing in uncertain hits.</summary>
    internal static string KevSubText(int programs, int possibleKev, CultureInfo c) => possibleKev > 0
        ? string.Format(c, Properties.Resources.Security_Tile_KevSubPossible, programs, possibleKev)
        : string.Format(c, Properties.Resources.Security_Tile_KevSub, programs);

    /// <summary>Build date, plus a line when the feed has expired.</summary>
    internal static string DatabaseStateText(CveDatabaseInfo database, CveFeedStatus? feed, DateTimeOffset now, CultureInfo c)
    {
        string built = string.Format(c, Properties.Resources.Security_State_Database, When(database.Created, "g", c));
        // The expiry line is added only when a feed is passed, has a ValidUntil date and reports
        // itself expired at now; that date is shown as a local short date.
        return feed?.ValidUntil is { } until && feed.IsExpired(now)
            ? built + Environment.NewLine + string.Format(c, Properties.Resources.CveDatabase_FeedExpired, until.ToLocalTime().ToString("d", c))
            : built;
    }

    /// <summary>
    /// Converts to local time before formatting, and a null time gives a dash.
    /// </summary>
    private static string When(DateTimeOffset? time, string format, CultureInfo c) => time?.ToLocalTime().ToString(format, c) ?? "–";

    /// <summary>Settings panel rows from Windows Update values, not formatted elsewhere.</summary>
    public static IReadOnlyList<SettingRow> WindowsUpdateRows(WindowsUpdateSettings s, CultureInfo c)
    {
        List<SettingRow> rows = [];
        bool off = s.ServiceDisabled || s.DisabledByPolicy; // then no other value means anything
        // Always the first row, chosen in order: service disabled, disabled by policy, paused
        // until a date formatted as "g", else on.
        rows.Add(new SettingRow(Properties.Resources.Security_WU_Automatic,
            s.ServiceDisabled ? Properties.Resources.Security_WU_OffService
            : s.DisabledByPolicy ? Properties.Resources.Security_WU_OffPolicy
            : s.PausedUntil?.ToString("g", c) is { } paused ? string.Format(c, Properties.Resources.Security_WU_Paused, paused) : Properties.Resources.Security_WU_On));

        // When updates are off, the install-mode row is skipped here and the active-hours row is
        // skipped further down.
        if (!off)
        {
            // Weekly on the policy's day, else daily; without an hour at 3:00.
            string schedule = s.ScheduledDay is int day and >= 1 and <= 7
                ? string.Format(c, Properties.Resources.Security_WU_Weekly, c.DateTimeFormat.DayNames[day - 1], Time(s.ScheduledHour ?? 3))
                : string.Format(c, Properties.Resources.Security_WU_Daily, Time(s.ScheduledHour ?? 3));
            // Policy options 2, 3, 5 and 7 map to fixed texts and 4 to the schedule text; any
            // other value, including none, gives the default. The schedule day indexes DayNames at
            // day minus 1, so 1 picks DayNames[0].
            rows.Add(new SettingRow(Properties.Resources.Security_WU_Install, s.PolicyOption switch
            {
                2 => Properties.Resources.Security_WU_Option2,
                3 => Properties.Resources.Security_WU_Option3,
                4 => string.Format(c, Properties.Resources.Security_WU_Option4, schedule),
                5 => Properties.Resources.Security_WU_Option5,
                7 => Properties.Resources.Security_WU_Option7,
                _ => Properties.Resources.Security_WU_Default,
            }));
        }

        // Where updates come from: the update server policy, else straight from Microsoft.
        rows.Add(new SettingRow(Properties.Resources.Security_WU_Source,
            s.WsusServer is {} server ? string.Format(c, Properties.Resources.Security_WU_SourceWsus, server)
            : s.MicrosoftUpdate ? Properties.Resources.Security_WU_SourceMicrosoftUpdate : "Windows Update"));

        // The deferral row is built even when updates are off, since it is outside the off check.
        List<string> deferred = [];
        if (s.DeferFeatureDays is { } feature)
        {
            deferred.Add(string.Format(c, Properties.Resources.Security_WU_DeferFeature, feature));
        }
        if (s.DeferQualityDays is { } quality)
        {
            deferred.Add(string.Format(c, Properties.Resources.Security_WU_DeferQuality, quality));
        }
        if (deferred.Count > 0)
        {
            // Feature and quality deferrals are joined with ", ", and the row is added only when
            // at least one is set.
            string text = string.Join(", ", deferred);
            // Uppercases the first character with the current culture, so the joined text starts
            // like a sentence whatever the case of the first resource text.
            rows.Add(new SettingRow(Properties.Resources.Security_WU_Deferred, char.ToUpper(text[0], c) + text[1..]));
        }

        // The reserved restart window, all hours means none.
        if (!off && s.ActiveHoursStart is int from && s.ActiveHoursEnd is int to && from != to)
        {
            // Equal start and end hours are treated as no window; for example, 8 and 17 show as
            // two short times.
            rows.Add(new SettingRow(Properties.Resources.Security_WU_ActiveHours, string.Format(c, Properties.Resources.Security_WU_ActiveHoursValue, Time(from), Time(to))));
        }

        // The last search and last install rows are added whenever their values exist, even when
        // updates are off.
        if (s.LastSearch is { } search)
        {
            rows.Add(new SettingRow(Properties.Resources.Security_WU_LastSearch, search.ToString("g", c)));
        }
        if (s.LastInstall is { } install)
        {
            rows.Add(new SettingRow(Properties.Resources.Security_WU_LastInstall, install.ToString("g", c)));
        }
        return rows;

        // Formats the hour on a fixed date only to get the culture's short time, clamping to 0–23
        // so 25 shows as 23:00 and -1 as 0:00.
        string Time(int hour) => new DateTime(2000, 1, 1, Math.Clamp(hour, 0, 23), 0, 0).ToString("t", c);
    }

    /// <summary>
    /// Any level other than the four named ones, Unrated included, gets the unrated text.
    /// </summary>
    public static string LevelText(SeverityLevel level) => level switch
    {
        SeverityLevel.Critical => Properties.Resources.Security_Level_Critical,
        SeverityLevel.High => Properties.Resources.Security_Level_High,
        SeverityLevel.Medium => Properties.Resources.Security_Level_Medium,
        SeverityLevel.Low => Properties.Resources.Security_Level_Low,
        _ => Properties.Resources.Security_Level_Unrated,
    };

    /// <summary>
    /// Decides in order: winget not usable, then no update result, then the outcome of the result;
    /// only the first two give UpdateKind.None.
    /// </summary>
    public static (string Text, UpdateKind Kind) UpdateText(ProgramAssessment p, bool wingetUsable)
    {
        CultureInfo c = CultureInfo.CurrentCulture;
        if (!wingetUsable)
        {
            return (Properties.Resources.Security_Update_NoWinget, UpdateKind.None);
        }
        UpdateFixResult? result = p.Update;
        if (result is null)
        {
            return (Properties.Resources.Security_Update_NoUpdate, UpdateKind.None);
        }
        // FixesNone and any unlisted outcome both map to UpdateKind.Other; FixesSome with Fixed 2
        // and Total 5 formats the new version, 2 and 5.
        return result.Outcome switch
        {
            UpdateFixOutcome.FixesAll => (string.Format(c, Properties.Resources.Security_Update_All, result.NewVersion), UpdateKind.FixesAll),
            UpdateFixOutcome.FixesSome => (string.Format(c, Properties.Resources.Security_Update_Some, result.NewVersion, result.Fixed, result.Total), UpdateKind.FixesSome),
            UpdateFixOutcome.FixesNone => (string.Format(c, Properties.Resources.Security_Update_None, result.NewVersion), UpdateKind.Other),
            _ => (string.Format(c, Properties.Resources.Security_Update_Undecided, result.NewVersion), UpdateKind.Other),
        };
    }

}
