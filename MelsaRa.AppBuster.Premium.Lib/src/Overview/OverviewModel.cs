/*
 * Builds the display state for an overview screen from a HostSummary and optional SecurityFacts,
 * as immutable models that only this class can fill in. From picks one tone, status and primary
 * action by priority (security alert, then pending updates, then all clear), builds the tiles and
 * fills in the security headline and severity levels; while a scan is running it hands off to
 * Checking, which shows placeholder tiles. Snapshot records the texts on screen with the UI
 * culture and a time. CheckingAgain turns such a record back into a model marked as updating,
 * rebuilding each tile by id, so glyphs, titles and actions come from the current resources while
 * values, statements and alert flags keep their saved values. Static helpers map tones and
 * severities to shared frozen brushes and resource texts.
 */
using System.Globalization;
using System.Windows.Media;
using MelsaRa.AppBuster.CveDb;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Properties;

namespace MelsaRa.AppBuster.Premium.Lib.Overview;

/// <summary>
/// What the overview shows: either a waiting view while the scans run, or the
/// findings with the one action that resolves them. All of it is derived from the
/// host summary and the security findings.
/// </summary>
public sealed class OverviewModel
{
    /// <summary>
    /// Only Checking sets this; together with Updating it turns CanRecheck off.
    /// </summary>
    public bool Waiting { get; private init; }

    /// <summary>
    /// Every property has a private init, so instances can only be filled in by this class's
    /// factory methods through object initializers.
    /// </summary>
    public OverviewModel() { }

    public string StatusTitle { get; private init; } = string.Empty;
    public string StatusText { get; private init; } = string.Empty;
    public OverviewTone Tone { get; private init; }
    /// <summary>
    /// From leaves this at None and PrimaryText empty when all is clear, and CheckingAgain never
    /// sets it, so no action is offered while a check runs again.
    /// </summary>
    public OverviewAction PrimaryAction { get; private init; }
    public string PrimaryText { get; private init; } = string.Empty;
    /// <summary>
    /// From and Checking both keep the order Apps, Updates, Cleanup, leaving out Updates when
    /// updates are not usable.
    /// </summary>
    public IReadOnlyList<OverviewBlock> Blocks { get; private init; } = Array.Empty<OverviewBlock>();

    /// <summary>Whether security facts are available at all.</summary>
    public bool HasSecurity { get; private init; }

    /// <summary>One line on the security headline.</summary>
    public string SecurityFacts { get; private init; } = string.Empty;

    /// <summary>Whether the security report has alerts.</summary>
    public bool SecurityAlert { get; private init; }

    /// <summary>Whether the headline shows a link to the security page; not when the
    /// primary action already leads there.</summary>
    public bool ShowSecurityLink { get; private init; }

    /// <summary>
    /// From fills this only when a security report exists; otherwise it stays empty.
    /// </summary>
    public IReadOnlyList<OverviewLevel> Levels { get; private init; } = Array.Empty<OverviewLevel>();

    /// <summary>What to say when there are no levels left to count.</summary>
    public string NoLevelsText { get; private init; } = string.Empty;

    /// <summary>
    /// False in both the first-check view (Waiting) and the recheck view (Updating), so a new check
    /// cannot be started while one is shown as running.
    /// </summary>
    public bool CanRecheck => !Waiting && !Updating;
    /// <summary>
    /// Only CheckingAgain sets this.
    /// </summary>
    public bool Updating { get; private init; }

    /// <summary>The step that is currently running.</summary>
    public string StepText { get; private init; } = string.Empty;

    /// <summary>The state already on the screen is kept while it is checked again;
    /// no action is offered meanwhile.</summary>
    public static OverviewModel CheckingAgain(OverviewSnapshot last, string step) => new()
    {
        Updating = true,
        StepText = step,
        AsOf = last.Time,
        Tone = last.Tone,
        StatusTitle = last.StatusTitle,
        StatusText = last.StatusText,
        HasSecurity = last.HasSecurity,
        SecurityFacts = last.SecurityFacts,
        SecurityAlert = last.SecurityAlert,
        Levels = last.Levels.Select(l => new OverviewLevel(l.Level, l.Count)).ToList(),
        NoLevelsText = last.NoLevelsText,
        Blocks = last.Blocks.Select(b => BlockOf(b.Id, b.Value, b.Statement) is { } o
            ? o with { Alert = b.Alert } : null).OfType<OverviewBlock>().ToList()
    };

    /// <summary>When the findings above were measured. See <see cref="FormatAsOf"/> for
    /// the rule.</summary>
    public DateTime? AsOf { get; private init; }

    /// <summary>The one "as of" line.</summary>
    public string AsOfText => FormatAsOf(AsOf);

    /// <summary>Time only for today, a full date otherwise.</summary>
    public static string FormatAsOf(DateTime? asOf) => asOf is { } at
        ? string.Format(CultureInfo.CurrentCulture, Resources.Overview_AsOf,
            at.ToString(at.Date == DateTime.Today ? "t" : "g", CultureInfo.CurrentCulture))
        : string.Empty;

    /// <summary>Apps are only ready when the software scan has been asked, updates only
    /// when they are checkable at all — saying this keeps these from reading as stalled.</summary>
    public static string PendingStep(HostSummary host, bool appsKnown, string securityStep)
    {
        // The apps step comes first: it is reported while a scan or refresh runs, and also while
        // the apps are not known yet.
        if (host.ScanInProgress || host.RefreshRunning || !appsKnown) return Resources.Overview_Step_Apps;
        // The updates step applies only when updates are usable and a check is running; otherwise
        // the caller's security step text is shown.
        if (host.UpdatesUsable && host.UpdateCheckRunning) return Resources.Overview_Step_Updates;
        return securityStep;
    }

    /// <summary>
    /// What is on the screen while the first checks run — blocks keep their places from
    /// the start (updates only where they are known at all), so the page does not jump around.
    /// </summary>
    public static OverviewModel Checking(HostSummary host, string step, bool hasSecurity)
    {
        // Each placeholder tile shows "–" as its value and an empty statement, but it already
        // carries its final action.
        var blocks = new List<OverviewBlock>
        {
            new("Apps", GlyphApps, Resources.Overview_Tile_Apps, "–", string.Empty, OverviewAction.ShowApps),
            new("Cleanup", GlyphCleanup, Resources.Overview_Tile_Cleanup, "–", string.Empty, OverviewAction.ShowCleanup)
        };
        // Inserting at index 1 puts Updates between Apps and Cleanup, the same order From
        // produces.
        if (host.UpdatesUsable)
            blocks.Insert(1, new OverviewBlock("Updates", GlyphUpdates, Resources.Overview_Tile_Updates, "–",
                string.Empty, OverviewAction.ShowUpdates));
        // AsOf is not set here, so AsOfText stays empty, and the step text serves as both the
        // status text and the step line.
        return new OverviewModel
        {
            Waiting = true,
            StatusTitle = Resources.Overview_Scanning,
            StatusText = step,
            StepText = step,
            HasSecurity = hasSecurity,
            Blocks = blocks
        };
    }

    /// <summary>
    /// Checking, BlockOf and From share these glyphs, so a tile looks the same in the waiting view,
    /// the recheck view and the result view.
    /// </summary>
    const string GlyphApps = "\uE71D";
    const string GlyphUpdates = "\uE895";
    const string GlyphCleanup = "\uE74D";

    /// <summary>
    /// The Alert tone and the Critical severity level use this same brush.
    /// </summary>
    static readonly Brush AlertBrush = Solid(196, 43, 28);
    static readonly Brush WarningBrush = Solid(193, 106, 0);
    static readonly Brush OkBrush = Solid(15, 123, 15);

    internal static readonly Brush DarkText = Solid(27, 27, 27);

    /// <summary>
    /// Keeps what is on the screen, together with the UI culture its texts were written in.
    /// </summary>
    public OverviewSnapshot Snapshot(DateTime time) => new()
    {
        Culture = CultureInfo.CurrentUICulture.Name,
        Time = time,
        Tone = Tone,
        StatusTitle = StatusTitle,
        StatusText = StatusText,
        HasSecurity = HasSecurity,
        SecurityFacts = SecurityFacts,
        SecurityAlert = SecurityAlert,
        Levels = Levels.Select(l => new OverviewSnapshotLevel(l.Level, l.Count)).ToList(),
        NoLevelsText = NoLevelsText,
        Blocks = Blocks.Select(b => new OverviewSnapshotBlock(b.Id, b.Value, b.Statement, b.Alert)).ToList()
    };

    /// <summary>
    /// Rebuilds a tile from its saved id; an unknown id gives null, and CheckingAgain drops those
    /// through OfType, so only Apps, Updates and Cleanup are shown again.
    /// </summary>
    static OverviewBlock? BlockOf(string id, string value, string statement) => id switch
    {
        "Apps" => new OverviewBlock(id, GlyphApps, Resources.Overview_Tile_Apps, value, statement,
            OverviewAction.ShowApps),
        "Updates" => new OverviewBlock(id, GlyphUpdates, Resources.Overview_Tile_Updates, value, statement,
            OverviewAction.ShowUpdates),
        "Cleanup" => new OverviewBlock(id, GlyphCleanup, Resources.Overview_Tile_Cleanup, value, statement,
            OverviewAction.ShowCleanup),
        _ => null
    };

    // Level colors.
    static readonly Brush HighBrush = Solid(247, 99, 12);
    /// <summary>
    /// Together with AlertBrush for Critical, these give each severity its colour in LevelBrush.
    /// </summary>
    static readonly Brush MediumBrush = Solid(242, 194, 0);
    static readonly Brush LowBrush = Solid(79, 107, 138);
    static readonly Brush UnratedBrush = Solid(138, 138, 138);

    /// <summary>
    /// Any level other than Critical, High, Medium or Low falls back to the unrated brush.
    /// </summary>
    public static Brush LevelBrush(OverviewSeverity level) => level switch
    {
        OverviewSeverity.Critical => AlertBrush,
        OverviewSeverity.High => HighBrush,
        OverviewSeverity.Medium => MediumBrush,
        OverviewSeverity.Low => LowBrush,
        _ => UnratedBrush
    };

    /// <summary>
    /// Uses the same fallback as LevelBrush: any other level gets the unrated text.
    /// </summary>
    public static string LevelText(OverviewSeverity level) => level switch
    {
        OverviewSeverity.Critical => Resources.Security_Level_Critical,
        OverviewSeverity.High => Resources.Security_Level_High,
        OverviewSeverity.Medium => Resources.Security_Level_Medium,
        OverviewSeverity.Low => Resources.Security_Level_Low,
        _ => Resources.Security_Level_Unrated
    };

    /// <summary>The programs that <see cref="OverviewAction.InstallSecurityUpdates"/> is for.</summary>
    public IReadOnlyList<AppPackage> SecurityUpdates { get; private init; } = Array.Empty<AppPackage>();

    /// <summary>
    /// Every tone other than Alert and Warning, Ok included, maps to OkBrush.
    /// </summary>
    public static Brush ToneBrush(OverviewTone tone) => tone switch
    {
        OverviewTone.Alert => AlertBrush,
        OverviewTone.Warning => WarningBrush,
        _ => OkBrush
    };

    /// <summary>
    /// Alpha defaults to 255, which makes the colour fully opaque.
    /// </summary>
    static Brush Solid(byte r, byte g, byte b, byte a = 255)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        // Freezing makes the brush unchangeable, which lets one instance held in a static field be
        // shared across elements and threads in WPF.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// From the host summary and what the findings have gathered about security.
    /// <paramref name="asOf"/>: when the findings were measured; null shows no line at all.
    /// </summary>
    public static OverviewModel From(HostSummary host, SecurityFacts? security, Func<long, string> formatBytes,
        DateTime? asOf = null)
    {
        // All number and text formatting in From uses the current culture, while Snapshot records
        // the UI culture.
        var culture = CultureInfo.CurrentCulture;
        // While the scan runs, security only counts as present or absent, and none of the other
        // facts are read.
        if (host.ScanInProgress)
            return Checking(host, Resources.Overview_Step_Apps, security is not null);

        // Security facts without a report count as still scanning, and the headline then shows the
        // scanning text.
        var secure = security?.HasReport == true;
        // The fixable apps are only offered when updates are usable; otherwise the list is empty
        // and the install action can never be chosen. The null-forgiving operator holds because
        // secure implies security is not null.
        var securityUpdates = secure && host.UpdatesUsable ? security!.FixableApps : Array.Empty<AppPackage>();
        // When updates are not usable the count is treated as 0, so the updates branch below
        // cannot win.
        var updates = host.UpdatesUsable ? host.Updates : 0;
        var securityAlert = secure && security!.Alerts > 0;

        // One priority list, worst first: security problems, available updates, then
        // all clear.
        var tone = OverviewTone.Ok;
        // Every branch below assigns both title and text.
        string title, text;
        var action = OverviewAction.None;
        var buttonText = string.Empty;
        if (securityAlert)
        {
            tone = OverviewTone.Alert;
            title = security!.AlertTitle;
            text = security.AlertText;
            // With three fixable apps, for example, the button text is formatted with 3 and the
            // action installs them; with none, the button leads to the security page instead.
            if (securityUpdates.Count > 0)
            {
                buttonText = string.Format(culture, Resources.Overview_Button_InstallSecurityUpdates,
                    securityUpdates.Count);
                action = OverviewAction.InstallSecurityUpdates;
            }
            else
            {
                buttonText = Resources.Overview_Button_ShowSecurity;
                action = OverviewAction.ShowSecurity;
            }
        }
        else if (updates > 0)
        {
            // Reached only when there is no security alert, however many updates are pending.
            tone = OverviewTone.Warning;
            title = string.Format(culture, Resources.Overview_Status_Updates_Title, updates);
            text = Resources.Overview_Status_Updates_Text;
            buttonText = Resources.Overview_Button_ShowUpdates;
            action = OverviewAction.ShowUpdates;
        }
        else
        {
            // In the all-clear case the action stays None and the button text stays empty.
            tone = OverviewTone.Ok;
            title = Resources.Overview_Status_Ok_Title;
            // Only when the update check has run.
            text = host.UpdatesUsable && host.LastUpdateCheck.HasValue
                ? Resources.Overview_Status_Ok_Text : string.Empty;
        }

        // The footer takes the first of these that applies: the number of security updates, then
        // the last check time (time only if today, full date otherwise, as FormatAsOf does), then
        // nothing. With 2 security updates the count is shown even if a last check time exists.
        var footer = securityUpdates.Count > 0
            ? string.Format(culture, Resources.Overview_Tile_Updates_Sub, securityUpdates.Count)
            : host.LastUpdateCheck is { } last
                ? string.Format(culture, Resources.Overview_Footer_LastCheck,
                    last.ToString(last.Date == DateTime.Today ? "t" : "g", culture))
                : string.Empty;

        // The Updates tile is always built here and then removed below when updates are not
        // usable; Cleanup calls formatBytes only when CleanupBytes is positive and otherwise gets
        // an empty statement.
        var blocks = new List<OverviewBlock>
        {
            new("Apps", GlyphApps, Resources.Overview_Tile_Apps,
                host.InstalledApps.ToString("N0", culture),
                string.Format(culture, Resources.Overview_Tile_Apps_Sub, host.DesktopApps, host.WindowsApps),
                OverviewAction.ShowApps),
            new("Updates", GlyphUpdates, Resources.Overview_Tile_Updates,
                host.UpdatesUsable ? updates.ToString("N0", culture) : "–",
                footer,
                OverviewAction.ShowUpdates),
            new("Cleanup", GlyphCleanup, Resources.Overview_Tile_Cleanup,
                host.Cleanup.ToString("N0", culture),
                host.CleanupBytes > 0
                    ? string.Format(culture, Resources.Overview_Tile_Cleanup_Sub, formatBytes(host.CleanupBytes))
                    : string.Empty,
                OverviewAction.ShowCleanup)
        };
        // After removal the order is Apps, Cleanup, which matches what Checking shows in the same
        // case.
        if (!host.UpdatesUsable)
            blocks.RemoveAll(b => b.Id == "Updates");

        // SecurityFacts is empty without facts, the no-database text without a database, and the
        // scanning text without a report; otherwise it is the affected text, followed by the
        // critical-program count when Alerts > 0. The link is hidden when the primary action
        // already opens the security page, and NoLevelsText is set only when a report has no
        // levels at all.
        return new OverviewModel
        {
            AsOf = asOf,
            Tone = tone,
            StatusTitle = title,
            StatusText = text,
            PrimaryAction = action,
            PrimaryText = buttonText,
            HasSecurity = security is not null,
            SecurityFacts = security is null ? string.Empty : security.NoDatabase
                ? Resources.Overview_Tile_Security_NoDatabase
                : !secure
                    ? Resources.Overview_Scanning
                    : $"{Resources.Overview_Tile_Security}: {security.AffectedText}"
                      + (securityAlert ? " · " + string.Format(culture, Resources.Security_CriticalPrograms,
                          security.Alerts) : string.Empty),
            SecurityAlert = securityAlert,
            ShowSecurityLink = security is not null && action != OverviewAction.ShowSecurity,
            Levels = secure ? security!.Levels : Array.Empty<OverviewLevel>(),
            NoLevelsText = secure && security!.Levels.Count == 0
                ? Resources.Security_Status_Ok_Title
                : string.Empty,
            Blocks = blocks,
            SecurityUpdates = securityUpdates
        };
    }
}
