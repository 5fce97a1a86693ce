/*
 * Hosts the Overview page in the main window. Attach adds the tab, wires page actions and the
 * security service's Changed event, loads the last saved snapshot and renders once. Schedule
 * coalesces refresh requests into one dispatcher call at Background priority. Refresh shows a
 * checking state while a step is still pending; otherwise it builds the model, shows it and writes
 * a snapshot to disk when its JSON has changed. ShowLicense toggles the trial bar independently of
 * the refresh cycle.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;
using MelsaRa.AppBuster.CveDb.Assessment;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Licensing;
using MelsaRa.AppBuster.Security;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.License.RegWizardLib.UI.Controls;

namespace MelsaRa.AppBuster.Premium.Lib.Overview;

/// <summary>
/// The Premium host for the Overview page: creates the page, the tab, the data, the license
/// bar and the commands, and refreshes when security facts change.
/// </summary>
internal sealed class OverviewArea
{
    private readonly IPremiumMainWindow _Host;
    private readonly PremiumOverview _Page = new();
    private TabItem? _Tab;
    /// <summary>
    /// Set while a refresh is queued on the dispatcher, so repeated Schedule calls collapse into
    /// one.
    /// </summary>
    private bool _RefreshPending;
    /// <summary>
    /// Stays false until OnScanCompleted and is passed to PendingStep on each refresh.
    /// </summary>
    private bool _AppsKnown;

    public OverviewArea(IPremiumMainWindow host) => _Host = host;

    public void Attach()
    {
        _Tab = _Host.AddAreaPage("MainWindow.AreaTabs.Overview",
            Properties.Resources.Overview_Tab, _Page, selectTabIfFirst: true);
        _Host.ShowAreaPage(_Tab);

        _Page.ActionRequested += (_, action) => Run(action);
        SecurityScanService.Instance.Changed += Schedule;

        // The path depends on the data folder and on whether the process is privileged.
        _StatePath = OverviewSnapshot.FilePath(PremiumIntegration.Host.DataPath, System.Environment.IsPrivilegedProcess);
        // Loaded before the first Refresh, so a pending check can show the previous result through
        // CheckingAgain.
        _Last = OverviewSnapshot.Load(_StatePath);
        Refresh();
    }

    // --- Read-only state ---

    /// <summary>True while the check is still running.</summary>
    public bool Checking => _Checking;

    /// <summary>When the check finished; falls back to the time of the last saved result.</summary>
    public System.DateTime? CheckedAt => _CheckedAt ?? _Last?.Time;

    /// <summary>Raised when Checking changes.</summary>
    public event System.Action? CheckStateChanged;

    /// <summary>
    /// Runs the app scan and the security check again. A no-op while a check is already running.
    /// </summary>
    public void Recheck()
    {
        if (_Checking)
        {
            return;
        }
        // Starts the app scan, then queues a refresh. The _Checking guard above keeps a second
        // click from overlapping a running check.
        _Host.RefreshApps();
        Schedule();
    }

    /// <summary>
    /// Starts true, so the first complete refresh flips it to false, stamps _CheckedAt and raises
    /// CheckStateChanged.
    /// </summary>
    private bool _Checking = true;
    private OverviewSnapshot? _Last;
    private System.DateTime? _CheckedAt;
    /// <summary>
    /// Starts null, so the first built result is written even if an identical file is already on
    /// disk.
    /// </summary>
    private string? _SavedJson;
    private string _StatePath = string.Empty;

    /// <summary>
    /// Shows or hides the trial bar. The bar opens the registration wizard.
    /// </summary>
    public void ShowLicense(LicenseStatus status)
    {
        var bar = _Page.TrialBar;
        // Only Trial and TrialExpired show the bar; any other state hides it and returns.
        var show = status.State is LicenseState.Trial or LicenseState.TrialExpired;
        bar.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (!show)
        {
            return;
        }
        // Assigned only when no callback is set, so repeated calls keep the first one.
        bar.LaunchRegWizardCallback ??= () => PremiumRegistration.ShowWizard();
        // Set the dimmed state before the number, so the refresh it triggers renders both together.
        bar.IsTrialOverdue = false;
        bar.IsTrialOverdue = status.State == LicenseState.TrialExpired;
        bar.SetDaysLeft(status.TrialDaysLeft);
    }

    /// <summary>
    /// Schedules a refresh of the page; further calls before it runs are ignored.
    /// Security scans reach it through the service's change event.
    /// </summary>
    public void Schedule()
    {
        if (_RefreshPending)
        {
            return;
        }
        _RefreshPending = true;
        // The flag is cleared inside the callback before Refresh runs, so a Schedule made during
        // Refresh queues another pass.
        _Host.Window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() =>
        {
            _RefreshPending = false;
            Refresh();
        }));
    }

    /// <summary>The app scan finished.</summary>
    public void OnScanCompleted()
    {
        _AppsKnown = true;
        Schedule();
    }

    private void Refresh()
    {
        var summary = _Host.GetSummary();

        // Until each step has answered, the page shows its checking state and no result is built.
        string? pending = OverviewModel.PendingStep(summary, _AppsKnown, SecurityStep());

        if (pending is not null)
        {
            // With a saved result the page keeps showing it alongside the pending step; without
            // one, it shows the bare checking view built from the summary.
            _Page.Show(_Last is not null
                ? OverviewModel.CheckingAgain(_Last, pending)
                : OverviewModel.Checking(summary, pending, BuildSwitches.Sbom));
            if (!_Checking)
            {
                _Checking = true;
                CheckStateChanged?.Invoke();
            }
            return;
        }
        if (_Checking)
        {
            _Checking = false;
            // Local time of the switch from checking to done; it keeps this value until the next
            // switch.
            _CheckedAt = System.DateTime.Now;
            CheckStateChanged?.Invoke();
        }

        // Byte sizes are formatted by ConvertBytes with arguments 2 and true; a null result
        // becomes an empty string.
        var model = OverviewModel.From(summary, SecurityFacts(summary.ScanInProgress),
            bytes => MelsaRa.Shared.Lib.UI.Converter.Converter.ConvertBytes(bytes, 2, true) ?? string.Empty, _CheckedAt);
        _Page.Show(model);

        // The last result is kept so it can be shown while the next check runs.
        // Saving is skipped when nothing differs from what is on disk.
        _Last = model.Snapshot(_CheckedAt ?? System.DateTime.Now);
        var json = _Last.ToJson();
        if (json != _SavedJson)
        {
            _SavedJson = json;
            _Last.Save(_StatePath);
        }
    }

    private static string? SecurityStep()
    {
        var service = SecurityScanService.Instance;
        // Returns null when no assessment is running. Otherwise it returns the downloading text
        // during the Downloading state and the matching text in any other state.
        if (!service.Assessing)
        {
            return null;
        }
        return service.State == SecurityScanState.LibrariesPending
            ? Properties.Resources.Security_Libraries_Pending
            : Properties.Resources.Security_Matching;
    }

    private static SecurityFacts SecurityFacts(bool scanInProgress)
    {
        var service = SecurityScanService.Instance;
        // Flattens the security view model into the plain facts OverviewModel consumes; the views
        // are turned into HasReport and NoDatabase flags.
        var model = SecurityOverviewModel.From(service.State, service.Report, scanInProgress,
            PremiumIntegration.Host.WingetUsable, System.DateTimeOffset.UtcNow);
        return new SecurityFacts
        {
            HasReport = model.View == OverviewView.Report,
            NoDatabase = model.View == OverviewView.NoDatabase,
            AffectedText = model.AffectedValue,
            Alerts = model.BadgeCount,
            AlertTitle = model.StatusTitle,
            AlertText = model.StatusText,
            FixableApps = model.UpdatableApps,
            Levels = model.Levels.Select(l => new OverviewLevel(Severity(l.Level), l.Count)).ToList(),
        };
    }

    private static OverviewSeverity Severity(SeverityLevel level) => level switch
    {
        SeverityLevel.Critical => OverviewSeverity.Critical,
        SeverityLevel.High => OverviewSeverity.High,
        SeverityLevel.Medium => OverviewSeverity.Medium,
        SeverityLevel.Low => OverviewSeverity.Low,
        _ => OverviewSeverity.Unrated,
    };

    private void Run(OverviewAction action)
    {
        switch (action)
        {
            case OverviewAction.Recheck:
                Recheck();
                break;
            case OverviewAction.ShowApps:
                _Host.ShowArea(HostArea.Apps);
                break;
            case OverviewAction.ShowUpdates:
                _Host.ShowArea(HostArea.Updates);
                break;
            case OverviewAction.ShowCleanup:
                _Host.ShowArea(HostArea.Cleanup);
                break;
            case OverviewAction.ShowSecurity:
                // Does nothing when no SecurityArea is current.
                SecurityArea.Current?.ShowPage();
                break;
            case OverviewAction.InstallSecurityUpdates:
                var apps = _Page.Model;
                // Updates start only when the page model exists and lists at least one security
                // update.
                if (apps?.SecurityUpdates is { Count: > 0 })
                {
                    SecurityArea.Current?.StartUpdate(apps.SecurityUpdates);
                }
                break;
        }
    }
}
