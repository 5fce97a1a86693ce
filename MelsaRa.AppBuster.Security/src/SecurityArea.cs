/*
 * Drives the Security page of the main window and the security marks in its program list from one
 * place. Attach adds the page, wires the page's requests to the host window and subscribes to the
 * scan service, after which every state change funnels into Refresh. Refresh does one of two
 * things. It either shows the off or download view and clears the list, or it builds an overview
 * model from the scan service, the database feed and the host. In the second case it shows that
 * model, sets the page alert and rebuilds the per-program badges and update ranks. DownloadAsync
 * replaces that normal view while a database update runs and restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Threading.Tasks;
using MelsaRa.AppBuster.CveDb.Updating;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.Security.Properties;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.AppBuster.Security;

/// <summary>
/// All the security stuff needed by the main window.
/// </summary>
/// <remarks>
/// Create it once when the window is created using <c>new SecurityArea(this)</c>, call <see cref="Attach"/>
/// when the window is loaded and attached
/// and select the app list with the extension column on <see cref="Current"/>.
/// Remove the stuff again with <c>AppBuster.ExtensionViewer.SetExtensionView(null)</c>.
/// </remarks>
public sealed class SecurityArea
{
    private readonly ISecurityMainWindow _Host;
    private TabItem? _Tab;
    private readonly SecurityOverview _Overview = new();
    /// <summary>Whether the window does its own rechecking, which updates <see cref="SecurityOverview"/> itself (default off).</summary>
    private readonly bool _OwnCheckState;
    /// <summary>
    /// Starts as true, so until the window reports otherwise the overview model is built with a
    /// scan counted as running.
    /// </summary>
    private bool _ScanInProgress = true;
    private bool _Enabled = true;
    /// <summary>
    /// While set, Refresh shows the download view instead of the report; only DownloadAsync sets
    /// and clears it.
    /// </summary>
    private bool _Downloading;
    /// <summary>
    /// Last progress reported by the store; reset to null at each download start so the view does
    /// not show figures from an earlier run.
    /// </summary>
    private CveDatabaseUpdateProgress? _DownloadProgress;

    public SecurityArea(ISecurityMainWindow host, bool ownCheckState = false)
    {
        _Host            = host;
        _OwnCheckState   = ownCheckState;
    }

    /// <summary>Whether what AppOsscar does about security runs (default on). Off, the area runs nothing and tells the window about it.</summary>
    public bool Enabled
    {
        get => _Enabled;
        set
        {
            if (_Enabled == value)
            {
                return;
            }

            _Enabled = value;
            Refresh();
        }
    }

    /// <summary>The area button got clicked: show the page (when the area is enabled).</summary>
    public event EventHandler? ActivateRequested
    {
        add => _Overview.ActivateRequested += value;
        remove => _Overview.ActivateRequested -= value;
    }

    /// <summary>Downloads and writes the database of <see cref="CveDatabaseStore.Progress"/> and <see cref="CveDatabaseStore"/>.</summary>
    public async Task<bool> DownloadAsync()
    {
        // Set before subscribing and refreshing so the first Refresh already shows the download
        // view, with no progress yet.
        _Downloading     = true;
        _DownloadProgress = null;
        CveDatabaseStore.Progress += _DownloadProgress_Do;

        Refresh();

        try
        {
            await CveDatabaseStore.UpdateAsync();
            return true;
        }
        catch (OperationCanceledException)
        {
            // A cancelled update still counts as success when a database from before can be read.
            return CveDatabaseStore.ReadInfo() is not null;
        }
        catch (Exception ex)
        {
            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Resources.CveDatabase_Error, ex.Message),
                Resources.CveDatabase_Title, MessageBoxButton.OK, MessageBoxImage.Error, false);
            return CveDatabaseStore.ReadInfo() is not null;
        }
        finally
        {
            // Unsubscribes and clears the flag in every outcome, then Refresh returns the page to
            // the report view.
            CveDatabaseStore.Progress -= _DownloadProgress_Do;
            _Downloading = false;
            Refresh();
        }
    }

    private void _DownloadProgress_Do(CveDatabaseUpdateProgress p)
    {
        // Posts to the window's dispatcher so the field and the page are changed on the UI thread;
        // a queued callback that runs after the finally block only stores the value, since
        // _Downloading is then false.
        _Host.Window.Dispatcher.BeginInvoke(new Action(() =>
        {
            _DownloadProgress = p;
            if (_Downloading && _Enabled)
            {
                _Overview.ShowDownload(p);
            }
        }));
    }

    /// <summary>The area while active; otherwise <see langword="null"/>. The window uses it to call <see cref="ShowPage"/>.</summary>
    public static SecurityArea? Current { get; private set; }

    /// <summary>Starts updating the apps belonging to findings — the update area does it when opened.</summary>
    public void StartUpdate(IReadOnlyCollection<AppPackage> apps)
    {
        // An empty selection does nothing, so the host is never asked to update zero apps.
        if (apps.Count == 0)
        {
            return;
        }

        _Host.UpdateApps(apps);
    }

    public void Attach()
    {
        // The tab is kept so ShowPage and the alert calls have a target; before Attach runs they
        // skip it.
        _Tab = _Host.AddAreaPage("MainWindow.AreaTabs.Security", Resources.Security_Tab_Security, _Overview);
        _Overview.ShowListRequested += (_, _) => _Host.ShowExtensionView();
        _Overview.ShowAppRequested  += (_, app) => ShowApp(app);
        _Overview.UpdateRequested   += (_, apps) => StartUpdate(apps);
        Current = this;
        // Service changes are posted to the window's dispatcher before Refresh runs, so the page
        // is only touched on the UI thread.
        SecurityScanService.Instance.Changed += () =>
            _Host.Window.Dispatcher.BeginInvoke(new Action(Refresh));
        Refresh();
    }

    /// <summary>The user asked for the check to run again as soon as possible: when running it would start again, when waiting its time would start again too.</summary>
    public event EventHandler? RecheckRequested
    {
        add => _Overview.RecheckRequested += value;
        remove => _Overview.RecheckRequested -= value;
    }

    /// <summary>Tells whether the check in AppOsscar is running now and when it last finished. Only for a window that does its own rechecking — that one shows its button with this.</summary>
    public void SetCheckState(bool checking, DateTime? checkedAt) => _Overview.SetCheckState(checking, checkedAt);

    /// <summary>Tells whether a scan is running, for the window to know when to refresh the badges.</summary>
    public void SetScanInProgress(bool scanInProgress)
    {
        if (_ScanInProgress == scanInProgress)
        {
            return;
        }

        _ScanInProgress = scanInProgress;
        Refresh();
    }

    /// <summary>Shows the Security page of the main window, when the area is still attached.</summary>
    public void ShowPage()
    {
        if (_Tab is not null)
        {
            _Host.ShowAreaPage(_Tab);
        }
    }

    /// <summary>Shows the line of the app: on the first tab with the list and the app selected.</summary>
    public void ShowApp(AppPackage app)
    {
        _Host.ShowAllApps();
        _Host.SelectOnly([app]);
    }

    private void Refresh()
    {
        // Disabled or downloading: the report is hidden, the tab alert is cleared and every badge,
        // rank and list filter is removed.
        if (!_Enabled || _Downloading)
        {
            if (_Enabled)
            {
                _Overview.ShowDownload(_DownloadProgress);
            }
            else
            {
                _Overview.ShowOff();
            }
            if (_Tab is not null)
            {
                _Host.SetAreaPageAlert(_Tab, false);
            }
            ClearList();
            return;
        }

        SecurityScanService service = SecurityScanService.Instance;
        // The model is rebuilt on every refresh from the service's current state and report, the
        // winget setting, the current time and the stored feed status.
        SecurityOverviewModel model = SecurityOverviewModel.From(service.State, service.Report, _ScanInProgress, SecurityIntegration.Host.WingetUsable,
            DateTimeOffset.UtcNow, service.WindowsUpdate, CveDatabaseStore.ReadFeedStatus());
        _Overview.Show(model);
        // With ownCheckState set, each refresh also sets the shown check state from the service's
        // Assessing and AssessedAt.
        if (_OwnCheckState)
        {
            _Overview.SetCheckState(service.Assessing, service.AssessedAt);
        }
        if (_Tab is not null)
        {
            // The alert is raised, with the status title as its text, only when at least one badge
            // counts.
            _Host.SetAreaPageAlert(_Tab, model.BadgeCount > 0, model.BadgeCount > 0 ? model.StatusTitle : null);
        }
        UpdateList(service);
    }

    private void ClearList()
    {
        _Host.SetExtensionView(null, null);
        _Host.SetAppBadges(new Dictionary<AppPackage, AppBadgeInfo>());
        _Host.SetUpdateRanks(new Dictionary<AppPackage, int>(), null);
    }

    private void UpdateList(SecurityScanService service)
    {
        // matching happens in the background while the security checks might already be done
        if (service.State == SecurityScanState.Matching)
        {
            return;
        }
        MelsaRa.AppBuster.CveDb.Assessment.SecurityReport? report = service.Report;
        // No report or a scan not started clears the list, whereas Matching returned above and
        // leaves the badges already shown in place.
        if (report is null || service.State is SecurityScanState.NotStarted)
        {
            ClearList();
            return;
        }
        bool WingetUsable = SecurityIntegration.Host.WingetUsable;
        // Keyed by reference, so two packages that compare equal still get their own badge and
        // rank.
        Dictionary<AppPackage, AppBadgeInfo> badges = new(ReferenceEqualityComparer.Instance);
        Dictionary<AppPackage, int> ranks = new(ReferenceEqualityComparer.Instance);
        IReadOnlyList<MelsaRa.AppBuster.CveDb.Assessment.ProgramAssessment> programs = report.Programs;
        for (int i = 0; i < programs.Count; i++)
        {
            MelsaRa.AppBuster.CveDb.Assessment.ProgramAssessment program = programs[i];
            // Programs not tied to a package, or with no badge from AppSecurityModel, are skipped,
            // so only badged apps reach the filtered list.
            if (program.Key is not AppPackage app || AppSecurityModel.Badge(program) is not { } badge)
            {
                continue;
            }
            (string updateText, UpdateKind updateKind) = SecurityOverviewModel.UpdateText(program, WingetUsable);
            if (updateKind is UpdateKind.FixesAll or UpdateKind.FixesSome)
            {
                // The rank counts down with report order: with 5 programs, index 0 gets 5 and
                // index 4 gets 1.
                ranks[app] = programs.Count - i;
                // The update text goes below any existing tooltip, or becomes the tooltip when
                // there is none.
                badge = new AppBadgeInfo(badge.Text, badge.Background, badge.Foreground,
                    string.IsNullOrEmpty(badge.ToolTip) ? updateText : badge.ToolTip + Environment.NewLine + updateText);
            }
            badges[app] = badge;
        }
        // The chip filter shows only apps that got a badge, labelled with the badge count.
        _Host.SetExtensionView(Resources.Security_Chip, app => badges.ContainsKey(app), badges.Count);
        _Host.SetAppBadges(badges);
        // The note with the count is passed only when at least one app has an update that fixes
        // some or all of its CVEs.
        _Host.SetUpdateRanks(ranks, ranks.Count > 0 ? string.Format(CultureInfo.CurrentCulture, Resources.Security_UpdatesNote, ranks.Count) : null);
    }
}
