/*
 * Hosts the installed-apps list and drives both ways of filling it: the first scan runs on a
 * background task and reports back through two Progress objects, and a later refresh runs in
 * Task.Run and swaps its result into App.AppPackageList on the UI thread. Both paths share
 * _scanInProgress, _backgroundRefreshRunning and _rescanPending, so a request that arrives while
 * either is running becomes one follow-up refresh instead of a second scan. Installation-monitor
 * events are moved to the UI thread and pass through a debounce timer before they refresh
 * anything. Premium hooks forward to _Premium, which can veto a close before the monitor is
 * stopped, the placement stored and the configuration saved.
 */
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Automation;
using MelsaRa.AppBuster.LibEngine.Recording;
using MelsaRa.AppBuster.LibEngine.Support;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.KeepRemoved;
using MelsaRa.AppBuster.Premium.Lib.Licensing;
using MelsaRa.AppBuster.Premium.Lib.UI.Dialogs;
using MelsaRa.AppBuster.Security;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Dialogs;
using MelsaRa.AppBuster.WinApp.UI;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.AppBuster.WinApp.UI.Support;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using PremiumResources = MelsaRa.AppBuster.Premium.Lib.Properties.Resources;
using MelsaRa.AppBuster.WinApp.Globals;

namespace MelsaRa.AppBuster.WinApp;

//################################################# class: MainWindow #############################################################################
// Main window of application.
public partial class MainWindow : Window, IPremiumMainWindow, ISecurityMainWindow
{
    // Handles rollback of the recorded install log
    internal bool StartRollback(InstallationLog log, Window owner)
    {
        AppPackageVM? vm = FindAppOfLog(log);
        // When no listed app matches the log, the rollback dialog opens directly and false is
        // returned, the same result as a declined question.
        if (vm == null)
        {
            ShowRollbackDialog(log, owner);
            return false;
        }

        // The description names the specific app because the generic rollback
        // question is asked without saying WHICH app it is uninstalling - easy to say
        // yes to the wrong one through a mouse click.
        string description = string.Format(CultureInfo.CurrentCulture,
            PremiumResources.Rollback_UninstallFirst, vm.DisplayName);

        // The question lists the single app; if the user declines, nothing is uninstalled and
        // false is returned.
        if (!AppsQuestionDialog.Ask(PremiumResources.Rollback_Title, description,
                null, [AppListItem.From(vm)], MessageBoxImage.Question))
        {
            return false;
        }

        // Runs once the question dialog has gone.
        Dispatcher.BeginInvoke(() => UninstallThenRollback(vm, log), DispatcherPriority.ApplicationIdle);
        // True means the uninstall-then-rollback sequence was queued, not that it ran or
        // succeeded.
        return true;
    }

    /// <summary>
    /// Runs the app's own uninstaller through the single-action path, and shows the rollback dialog
    /// only after that uninstall's action dialog has closed.
    /// </summary>
    private void UninstallThenRollback(AppPackageVM vm, InstallationLog log)
    {
        Log?.Info("Rollback of '{0}': its own uninstaller first.", vm.DisplayName);

        // Single-action path - the rollback applies and rescans itself after the dialog.
        AppPackageListVM.SingleActionTarget = vm;

        // The finally block calls ClearActionTargetUnlessRunning even when UninstallApps throws.
        try
        {
            UninstallApps();
        }
        finally
        {
            ClearActionTargetUnlessRunning();
        }

        // A busy Worker together with an existing ActionDialog is taken to mean the removal
        // started; the rollback dialog is chained to that dialog's Closed event and deferred to
        // idle, with this window as owner.
        if (Worker?.IsBusy == true && ActionDialog != null)
        {
            ActionDialog.Closed += (_, _) => Dispatcher.BeginInvoke(
                () => ShowRollbackDialog(log, this), DispatcherPriority.ApplicationIdle);
        }
        else
        {
            // In this branch the rollback dialog is never shown; only the log line records the
            // outcome.
            Log?.Info("Rollback of '{0}': the removal was not started.", vm.DisplayName);
        }
    }

    // Shows the rollback dialog for the recorded log. Owner is always a visible window.
    private void ShowRollbackDialog(InstallationLog log, Window owner)
    {
        LogRollbackDialog rollbackDialog = new(log);
        // An owner that is not visible is replaced by the main window, so the modal dialog always
        // has a visible parent.
        rollbackDialog.Owner = owner.IsVisible ? owner : this;
        rollbackDialog.ShowDialog();

        // Only a rollback that removed something triggers a rescan, and RefreshAppPackageList
        // defers it if a scan is already running.
        if (rollbackDialog.RemovedSomething)
        {
            RefreshAppPackageList();
        }
    }

    private SortKeepingDataGrid InstalledAppsAppPackageDataGrid => InstalledAppsDataGridControl.DataGrid;

    // The tab pages, keyed by their tab item
    private readonly Dictionary<TabItem, (AreaTab Area, FrameworkElement Page)> _AreaPages = [];

    // Feature hints
    private readonly FeatureHintTracker _FeatureHints = new(
        CurrentFeatureVersion(), new FeatureHintState());

    /// <summary>
    /// Ordinal comparer, so keys must match exactly, including case.
    /// </summary>
    private readonly Dictionary<string, string> _FeatureHintEntries = new(StringComparer.Ordinal);

    private AppPackageListVM AppPackageListVM = new();
    /// <summary>
    /// Fullnames captured on the UI thread before an initial scan and re-selected by the scan
    /// thread when keepSelectedPackages is true.
    /// </summary>
    private List<string> _reselectFullnames = [];
    /// <summary>
    /// Matched with IndexOf against the lowercased DisplayName and Description in
    /// CollectionViewSource_Filter; an empty string accepts every item.
    /// </summary>
    private string Filter = string.Empty;

    private string _RecordingMessage = string.Empty;

    //--------------------constructor/destructor--------------------
    public MainWindow()
    {
        InitializeComponent();
        Instance = this;

        // WPF takes DropAlignment from this one field.
        _MenuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment",
            BindingFlags.NonPublic | BindingFlags.Static)!;
        // Applied once here and again on every SystemParameters static property change through the
        // handler registered next.
        EnsureStandardPopupAlignment();
        SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
        ToggleResourceSheme();

        InstalledAppsDataGridControl.ViewMode = AppConfig.UserSettings.AppListViewMode;
        SetupElevationShields();
        SetupUserRightsUi();
        InitAreaTabs();
        // _Premium stays null until this runs, which is why every premium hook below goes through
        // ?. .
        OnPremiumAttach();
        InitStatusBar();
    }

    private void OnPremiumAttach()
    {
        _Premium = new PremiumMainWindow(this);
        // Attach receives the ReviewEnforced and ShowSecurity start parameters.
        _Premium.Attach(App.StartParameters.ReviewEnforced, App.StartParameters.ShowSecurity);
    }

    #region Premium hooks

    /// <summary>
    /// Each forwarding hook does nothing while _Premium is null.
    /// </summary>
    private void OnPremiumMenuUpdate(bool scanInProgress)
        => _Premium?.UpdateMenuState(scanInProgress);

    private void OnPremiumScanCompleted()
        => _Premium?.OnScanCompleted();

    /// <summary>
    /// The ref value is always overwritten, and becomes null when no premium module is attached,
    /// whatever the caller passed in.
    /// </summary>
    private void OnPremiumPreferredRemovalType(ref AppPackage.RemovalType? removalType)
        => removalType = _Premium?.PreferredRemovalType;

    private void OnPremiumRemovalStarted()
        => _Premium?.OnRemovalStarted();

    private void OnPremiumWingetUpdatesKnown()
        => _Premium?.OnWingetUpdatesKnown();

    private void OnPremiumAppsRefreshed()
        => _Premium?.OnAppsRefreshed();

    private void OnPremiumSummaryChanged()
        => _Premium?.OnSummaryChanged();

    private void OnPremiumClosing()
        => _Premium?.OnClosing();

    /// <summary>
    /// The exit menu always asks. A window close skips the question when the start is Quiet, when
    /// closing for an update, or when the application is shutting down. For example, exitMenu=false
    /// with Quiet=true returns with cancel unchanged.
    /// </summary>
    private void OnPremiumCloseRequested(bool exitMenu, ref bool cancel)
    {
        // Quiet closes have no window to ask in, and a close already running is not asked
        // about again
        if (_Premium == null || (!exitMenu && (App.StartParameters.Quiet || _closingForUpdate || IsApplicationShuttingDown())))
        {
            return;
        }

        // A ConfirmClose result of false sets cancel, which Window_Closing turns into e.Cancel.
        cancel = !_Premium.ConfirmClose(exitMenu);
    }

    private void OnPremiumAutostartSettingSaved(UserSettings before)
    {
        // Autostart is applied only when StartAtSignIn differs between the earlier snapshot and
        // the current settings.
        if (before.StartAtSignIn == AppConfig.UserSettings.StartAtSignIn)
        {
            return;
        }

        try
        {
            // A failure does not propagate: it is logged and shown to the user as a warning.
            Enforcement.ApplyStartAtSignIn();
        }
        catch (Exception error)
        {
            Log?.Error("Autostart could not be changed: {0}", error.Message);

            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture,
                    PremiumResources.Settings_Autostart_ApplyFailed, error.Message),
                PremiumResources.Settings_Autostart_Title, MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void OnPremiumAboutParameters(AboutDialog.Parameters parameters)
    {
        // Registration data is filled first, and live-update details are then added to the same
        // parameters.
        PremiumRegistration.FillAboutParameters(parameters);
        ApplyLiveUpdateToAbout(parameters);
    }

    private void OnPremiumSupportText(SupportText supportText)
        => PremiumRegistration.AddSupportText(supportText);

    private void OnPremiumAboutClosed(AboutDialog dialog)
    {
        if (dialog.ShowRegWizard)
        {
            PremiumRegistration.ShowWizard(false);
        }
    }

    #endregion

    private void SetupElevationShields()
    {
        // Non-administrators get the "elevate" tag on the three batch buttons; administrators get
        // null.
        string? tag = UserRole.IsAdministrator ? null : "elevate";
        BatchUninstallButton.Tag = tag;
        BatchUpdateButton.Tag = tag;
        UpdateAllButton.Tag = tag;
    }

    private void SystemParameters_StaticPropertyChanged(object? sender, PropertyChangedEventArgs? e)
    {
        EnsureStandardPopupAlignment();
        ToggleResourceSheme();
    }

    private static void EnsureStandardPopupAlignment()
    {
        // Align menu drop down popups the same way as all other popups (i.e. AlignLeftEdges)
        if (SystemParameters.MenuDropAlignment && _MenuDropAlignmentField != null)
        {
            // Setting the private static field to false through reflection makes MenuDropAlignment
            // read false; the null check skips the write when the field lookup found nothing.
            _MenuDropAlignmentField.SetValue(null, false);
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // A window that starts minimized is hidden, but the initialisation below still runs.
        if (WindowState == WindowState.Minimized)
            Hide();

        InstallTitleBarMenu();
        InitTabToolbars();
        InitCategoryGrids();
        InitAppPackageList(false);
        Menu_Init();
        Init_FilterControl();
        Init_Identify();
        Init_Recording();
        Init_Columns();
        Init_ViewMode();
        Init_Sort();

        Init_Automation();
        Init_FeatureHints();
        // The update service honours the setting and the special modes itself.
        StartLiveUpdate();
        // Started last, after the initial scan has been launched by InitAppPackageList.
        StartInstallationMonitor();
    }

    // Changes can arrive in bursts - one refresh after the burst
    const int InstallationRefreshDebounceMilliseconds = 1500;

    private void StartInstallationMonitor()
    {
        IInstallationMonitor monitor = ServiceLocator.InstallationMonitor;
        // On an unsupported system no handler, start or timer is set up, and the timer field stays
        // null for the ?. uses elsewhere.
        if (!monitor.IsSupported)
        {
            return;
        }

        monitor.InstallationChanged += OnInstallationChanged;
        monitor.Start();

        // The timer is created on this window's Dispatcher, so its Tick runs on the UI thread.
        _installationMonitorDebounceTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(InstallationRefreshDebounceMilliseconds),
        };
        // Each tick stops the timer, so one burst of events gives exactly one RefreshMainWindow
        // call; exceptions from the refresh are swallowed.
        _installationMonitorDebounceTimer.Tick += (_, _) =>
        {
            _installationMonitorDebounceTimer!.Stop();
            try { RefreshMainWindow(); } catch { }
        };
    }

    // Events can arrive on other threads
    private void OnInstallationChanged(object? sender, InstallationEvent e)
    {
        // Marshals onto the UI thread before Worker or the timer is touched.
        Dispatcher.BeginInvoke(() =>
        {
            Log?.Debug("Installation monitor: {0} {1}", e.Installed ? "installed" : "removed", e.DisplayName);

            // Our own action is running - anything arriving meanwhile is its own doing
            if (Worker?.IsBusy == true)
            {
                Log?.Debug("Installation monitor: event ignored - it is our own running action.");
                return;
            }

            // Stop followed by Start restarts the interval. With events at 0, 1000 and 2000 ms,
            // the refresh fires once, at about 3500 ms.
            _installationMonitorDebounceTimer?.Stop();
            _installationMonitorDebounceTimer?.Start();
        });
    }

#region void UpdateTitle()
    public static string ApplicationTitle => MelsaRa.Shared.Lib.UI.Support.Title.GetApplicationTitle(SharedGlobals.ApplicationNameFull, UserRole.IsAdministrator);
#endregion

    private void InitTabToolbars() { }

    private void ShowMainGrid(bool visible)
    {
        // Hidden, unlike Collapsed, keeps the grid's layout space.
        Visibility visibility = visible ? Visibility.Visible : Visibility.Hidden;
        MainGrid.Visibility = visibility;
    }

    // Idempotent show, deferred to the dispatcher.
    private void ShowStartupControls()
    {
        // Once MainMenu is visible, later calls return at once. Calls made before the deferred set
        // has run can queue more sets of the same values.
        if (MainMenu.Visibility == Visibility.Visible)
            return;

        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            MainMenu.Visibility = Visibility.Visible;
            ViewModeComboBox.Visibility = Visibility.Visible;
        });
    }

    // A scan in flight when this arrives is held back (deferred) rather than dropped or
    // restarted. Multiple requests during one scan collapse into a single follow-up refresh.
    private void InitAppPackageList(bool keepSelectedPackages)
    {
        // Requests are OR-ed into _rescanPendingKeepSelection, so a single true among several
        // requests is remembered; the deferred run goes through RefreshAppPackageList and clears
        // the flag.
        if (_scanInProgress || _backgroundRefreshRunning)
        {
            _rescanPending = true;
            _rescanPendingKeepSelection |= keepSelectedPackages;
            Log?.Info("Rescan requested while a scan is running - deferred until it finishes.");
            return;
        }

        ShowMainGrid(true);

        // Empty or null fullnames are dropped from the captured selection.
        _reselectFullnames = keepSelectedPackages
            ? AppPackageListVM.SelectedPackagesList.Select(p => p.Fullname).Where(n => !string.IsNullOrEmpty(n)).ToList()
            : [];

        AppPackageListVM.BeginStreamingScan();

        _scanInProgress = true;
        SetAppListState("Loading");

        InitPackageListControl.Visibility = Visibility.Visible;
        NoPackagesFoundControl.Visibility = Visibility.Hidden;
        AppsFilter.Visibility = Visibility.Collapsed;
        UpdateStatusBarApps();
        SortControlsPanel.Visibility = Visibility.Collapsed;
        ScanProgressPanel.Visibility = Visibility.Collapsed;
        ScanProgressText.Text = string.Empty;
        CancellationToken = new();

        // Created on the UI thread, so Progress<T> posts the callback to the UI thread; only the
        // finished report is handled, and its percent value is ignored.
        Progress = new Progress<(int percent, bool isFinished)>(tuple =>
        {
            if (!tuple.isFinished) return;

            _scanInProgress = false;
            _FeatureHints.FirstScanRunning = false;
            ShowWhatsNewBarIfDue();
            ShowIdentifyTipIfDue();
            ShowStartupControls();
            MenuUpdate();
            UpdateBatchBar();
            UpdateNewlyDiscoveredTab();
            UpdateStats();

            // The premium module is told about the scan only after the menus, bars and stats above
            // are updated.
            OnPremiumScanCompleted();

            RestoreViewFromStartParameters();
            ShowUserScopeFooter();

            if (AppConfig.WingetFeatureUsable)
            {
                CheckForWingetUpdatesAsync();
            }

            // Requests deferred during the scan run here as one refresh.
            if (_rescanPending)
            {
                _rescanPending = false;
                _rescanPendingKeepSelection = false;
                Log?.Info("Running the deferred refresh.");
                RefreshAppPackageList();
            }
        });

        // Partial snapshots are merged as the scan streams them, so the list fills in before the
        // scan ends.
        PackageStreamProgress = new Progress<IReadOnlyList<AppPackage>>(snapshot =>
        {
            AppPackageListVM.MergeSnapshot(snapshot);
            UpdateStreamingCounts();
        });

        // The scan runs on a task off the UI thread; the Progress objects above bring results
        // back.
        Task task = new(() => _InitAppPackageList(keepSelectedPackages));
        task.Start();
    }

    // The signed-in account's SID
    private static string? CurrentUserSID()
    {
        // Gives null when the identity has no user SID and an empty string when reading it throws;
        // callers pass either value on as userSID.
        try { return System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value; }
        catch { return string.Empty; }
    }

    // Rescans the installed apps without going back to the start screen, so the current
    // filter and scroll position stay. The scan runs in the background.
    private void RefreshAppPackageList()
    {
        // Unlike InitAppPackageList, this path records no keep-selection request.
        if (_scanInProgress || _backgroundRefreshRunning)
        {
            _rescanPending = true;
            Log?.Info("Refresh requested while a scan is running - deferred until it finishes.");
            return;
        }

        // The flag is set before the task starts, so a second call made meanwhile is deferred.
        _backgroundRefreshRunning = true;
        SetAppListState("Loading");
        UpdateStatusBarRefresh();
        OnPremiumSummaryChanged();

        // Settings and the SID are read on the UI thread before the work moves to Task.Run.
        string? userSID = CurrentUserSID();
        List<string>? knownApps = AppConfig.UserSettings.CheckForNewOrChangedApplications
            ? AppConfig.UserSettings.InstalledApplications : null;

        Task.Run(() =>
        {
            AppPackageList scanned = [];
            try
            {
                // Scans into a fresh list, so App.AppPackageList is untouched until the UI thread
                // swaps the result in.
                scanned.Init(userSID, knownApps);
            }
            catch (Exception error)
            {
                Log?.Error("Background app refresh failed: {0}", error.Message);
                // Null marks a failed scan, and the UI-thread step then skips the swap.
                scanned = null!;
            }

            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (scanned != null)
                    {
                        // The shared list is cleared and refilled in place, keeping the same
                        // instance, before the view model reconciles with it.
                        App.AppPackageList.Clear();
                        App.AppPackageList.AddRange(scanned);
                        AppPackageListVM.ReconcileWith(App.AppPackageList);

                        UpdateNewlyDiscoveredTab();

                        RefreshDataGrid(true);
                        UpdateStats();
                        OnPremiumAppsRefreshed();

                        if (AppConfig.WingetFeatureUsable)
                        {
                            CheckForWingetUpdatesAsync();
                        }
                    }
                }
                catch (Exception error)
                {
                    Log?.Error("Applying the background app refresh failed: {0}", error.Message);
                }
                finally
                {
                    // The finally block resets the flag and state even when applying the scan
                    // failed, so later refreshes are not blocked.
                    _backgroundRefreshRunning = false;
                    UpdateStatusBarRefresh();
                    SetAppListState("Ready");

                    // A rescan requested while this refresh was running was deferred - it is
                    // run now that the list is back
                    if (_rescanPending)
                    {
                        // A rescan requested while this refresh ran starts here, after the flag
                        // has been reset.
                        _rescanPending = false;
                        _rescanPendingKeepSelection = false;
                        Log?.Info("Running the deferred refresh.");
                        RefreshAppPackageList();
                    }

                    OnPremiumSummaryChanged();
                }
            });
        });
    }

    // Background thread work for the initial scan
    private void _InitAppPackageList(bool keepSelectedPackages)
    {
        string? userSID = CurrentUserSID();

        try
        {
            // PackageStreamProgress gets the partial snapshots as the scan proceeds; Progress gets
            // the finished report from the finally block below.
            App.AppPackageList.Init(userSID,
                AppConfig.UserSettings.CheckForNewOrChangedApplications
                    ? AppConfig.UserSettings.InstalledApplications : null,
                PackageStreamProgress);
            // Runs on the scan thread, after the package list has been filled.
            AppPackageListVM.InitMain(App.AppPackageList, InstalledAppsAppPackageDataGrid!);

            if (keepSelectedPackages)
            {
                // Each captured fullname is marked selected again.
                foreach (string fullname in _reselectFullnames)
                    AppPackageListVM.SetSelected(fullname, true);
            }
        }
        catch (Exception error)
        {
            Log?.Error("App scan failed: {0}", error.Message);
        }
        finally
        {
            // The finished report is sent from finally, so the UI leaves the loading state after a
            // failed scan too; the percent value 0 is not read.
            Progress?.Report((0, true));
        }
    }

    private void CheckForWingetUpdatesAsync()
    {
        // The flag is set on the UI thread before the task starts, so the updates bar reflects the
        // check immediately.
        _WingetCheckRunning = true;
        UpdateUpdatesAreaBar();

        Task.Run(() =>
        {
            try
            {
                AppPackageListVM.CheckForWingetUpdates(default);
                Dispatcher.BeginInvoke(() =>
                {
                    _WingetCheckRunning = false;
                    _LastWingetCheck = DateTime.Now;
                    // The selection is saved before UpdateCategoryViews and restored afterwards.
                    var selected = AppPackageListVM.SelectedPackagesList;
                    UpdateCategoryViews();
                    if (selected.Count > 0)
                        AppPackageListVM.SelectOnly(selected);
                    MenuUpdate();
                    OnPremiumWingetUpdatesKnown();
                    UpdateUpdatesAreaBar();
                    UpdateNoAppsHint();
                });
            }
            catch (Exception error)
            {
                Log?.Error("Winget update check failed: {0}", error.Message);
                // On failure only the flag is reset, and _LastWingetCheck keeps its previous
                // value.
                Dispatcher.BeginInvoke(() =>
                {
                    _WingetCheckRunning = false;
                    UpdateUpdatesAreaBar();
                });
            }
        });
    }

    private void UpdateStreamingCounts()
    {
        try
        {
            UpdateSmartViewCounts();

            // The visible count decides when the loading control gives way to the list.
            int count = GetVisibleItemCount();
            AppListView.Visibility = Visibility.Visible;

            int sessionCount = AppPackageListVM.Count;
            if (sessionCount > 0)
            {
                // Announce only on the first render.
                bool wasHidden = ScanProgressPanel.Visibility != Visibility.Visible;
                // The text shows the session's running package count, not the filtered visible
                // count.
                ScanProgressText.Text = string.Format(Properties.Resources.MainWindow_InitAppPackagesList_Progress_Text, sessionCount);
                ScanProgressPanel.Visibility = Visibility.Visible;
                if (wasHidden) AutomationHelper.Announce(ScanProgressText);
            }

            // The start-up controls appear as soon as at least one item is visible.
            if (count > 0)
            {
                InitPackageListControl.Visibility = Visibility.Collapsed;
                ShowStartupControls();
            }
        }
        catch { }
    }


    // UI thread - re-populates the on-screen lists after a scan or a rescan.
    public void UpdateStats()
    {
        // Queued on the dispatcher so calls from any thread are safe to make; while the initial
        // scan runs it returns, and the scan's finished callback calls it again.
        Dispatcher.BeginInvoke(() =>
        {
            if (_scanInProgress)
            {
                // The scan is still running - its end calls this again.
                return;
            }

            InitPackageListControl.Visibility = Visibility.Collapsed;
            ScanProgressPanel.Visibility = Visibility.Collapsed;
            UpdateSortControlsVisibility();
            AppsFilter.Visibility = Visibility.Visible;
            AppListView.Visibility = Visibility.Visible;

            try
            {
                // The selection is captured before the views are rebuilt and re-applied after
                // sorting.
                var selected = AppPackageListVM.SelectedPackagesList;
                UpdateCategoryViews();
                ApplySort();
                if (selected.Count > 0)
                    AppPackageListVM.SelectOnly(selected);
                GetVisibleItemCount();
                UpdateNoAppsHint();
                MenuUpdate();
                UpdateStatusBarApps();
            }
            catch { }

            // During a background refresh, the refresh's own finally sets Ready.
            if (!_backgroundRefreshRunning)
                SetAppListState("Ready");
        });
    }


    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // When premium cancels the close, nothing below runs, including saving the settings.
        bool cancel = false;
        OnPremiumCloseRequested(false, ref cancel);
        if (cancel)
        {
            e.Cancel = true;
            return;
        }

        if (!App.StartParameters.Quiet && !_closingForUpdate)
        {
            OnPremiumClosing();

            // Without a licence the paid edition is offered, after the window is hidden, until the
            // user asks not to see the offer again.
            if (AppConfig.Hosting.PromotionsAllowed && !AppConfig.UserSettings.DoNotShowPremiumOffer && !PremiumLicense.IsLicensed)
            {
                Hide();
                ShowPremiumOfferDialog();
            }

            // Product cards are shown once per session, after the window is hidden.
            if (!_closingForUpdate && AppConfig.Hosting.PromotionsAllowed &&
                !AppConfig.UserSettings.DoNotShowProductCards && !_productCardsShownThisSession)
            {
                Hide();
                ShowProductCardsDialog(default);
            }
        }

        // Each shutdown step has its own try block, so one failure does not skip the steps after
        // it.
        try { Close_Recording(); } catch { }

        try
        {
            // The handler is removed before Stop, so no event from the monitor reaches a closing
            // window.
            ServiceLocator.InstallationMonitor.InstallationChanged -= OnInstallationChanged;
            ServiceLocator.InstallationMonitor.Stop();
        }
        catch { }
        _installationMonitorDebounceTimer?.Stop();

        // Save window placement if not minimized (WindowState by property does not work for minimized windows - that's why we use the GetPlacement function passing Window
        String? wp = MainWindowEx.GetPlacement(this);
        // An empty placement string leaves the previously stored position in place.
        if (wp != null && !string.IsNullOrEmpty(wp))
        {
            AppConfig.UserSettings.WindowPosition = wp;
        }

        MelsaRa.AppBuster.WinApp.Configuration.AppConfig.Save();
    }

    //-------------------user methods-------------------
    private static void AutoResizeGridViewColumns(GridView? view)
    {
        // Setting width 1 when it is already NaN forces a real change, so the following NaN
        // assignment makes WPF auto-size the column again; assigning NaN to NaN would not.
        if (view is null || view.Columns.Count < 1)
            return;
        foreach (var column in view.Columns)
        {
            if (double.IsNaN(column.Width))
                column.Width = 1;
            column.Width = double.NaN;
        }
    }

    /// <summary>
    /// Refreshes the DataGrid and repopulates package to datagrid. AppPackageList List has to be filled out with Software packages before calling this subroutine
    /// </summary>
    private void RefreshDataGrid(bool keepSelection = false)
    {
        // Refreshes the view-model grid first, then the category views and menus built on it.
        AppPackageListVM.RefreshDataGrid(keepSelection);
        UpdateCategoryViews();
        MenuUpdate();
    }
    private void PackageListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A press on the list clears its current selection.
        var lv = (System.Windows.Controls.ListView)sender;
        if (lv != null && lv.SelectedItem != null)
            lv.SelectedItem = null;
    }

    private void ActiveSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The checkbox toggles on mouse down and the event is marked handled, so the normal click
        // does not toggle it a second time.
        var cb = (CheckBox)sender;
        cb.IsChecked = cb.IsChecked != true;
        e.Handled = true;
    }

    // Filters the app list by the search text
    private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
    {
        // Runs once per item each time the view is filtered.
        var app = (AppPackageVM)e.Item;
        if (app != null)
        {
            // Always clear SearchText so it doesn't leak between datasets
            app.SearchText = string.Empty;

            e.Accepted = false;

            // Custom text filter: match against DisplayName OR Description.
            if (Filter != string.Empty && app.DisplayName != null)
            {
                // For example, Filter "edit" matches DisplayName "Text Editor", because the name
                // is lowercased to "text editor" before the search.
                bool nameMatch = app.DisplayName.ToLower().IndexOf(Filter) >= 0;
                bool descMatch = app.Description.ToLower().IndexOf(Filter) >= 0;
                if (nameMatch || descMatch)
                {
                    app.SearchText = Filter;
                    e.Accepted = true;
                }
                else
                {
                    e.Accepted = false;
                }
            }
            else
            {
                // An item is accepted when there is no filter or when its DisplayName is null.
                e.Accepted = true;
            }
        }
    }

    // Instead of the window being placed maximized it is placed maximized AND undecorated
    private void Window_SourceInitialized(object sender, EventArgs e)
    {
        WindowPlacement.CompatibilityMaximizedNoneWindow(this);
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape first closes the identify tip, and deselection happens only when no tip was
        // closed.
        if (e.Key == Key.Escape && CloseIdentifyTipByEscape())
        {
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F5)
        {
            RefreshMainWindow();
            e.Handled = true;
            return;
        }

        // Escape does not deselect while focus is in a text box or combo box, so those controls
        // still get the key.
        if (e.Key == Key.Escape && AppPackageListVM.CountSelected > 0
            && System.Windows.Input.Keyboard.FocusedElement is not TextBoxBase and not ComboBox and not ComboBoxItem)
        {
            AppPackageListVM.DeselectAll();
            e.Handled = true;
            return;
        }

        // Ctrl+Tab / Ctrl+Shift+Tab - jump between the tab pages
        if (IsCtrlTab(e, out bool backwards) && CycleAreaTab(backwards))
        {
            e.Handled = true;
            return;
        }

        // Menu shortcuts are checked last, after every window-level key.
        if (HandleMenuShortcut(e))
        {
            e.Handled = true;
        }
    }

}
