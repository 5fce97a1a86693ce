/*
 * Holds the main window's state and connects it to a premium live-update service and a premium
 * add-on. StartLiveUpdate registers LiveUpdateRequest as the service callback: a download start
 * hides the window, a failed start brings it back, and an exit request sets _closingForUpdate and
 * shuts the application down. CheckWithLiveUpdateAsync runs one check at a time and, when asked to
 * report, passes the result to ReportLiveUpdateCheck, which turns it into a message box. The About
 * dialog gets lambdas that read the service's state each time they are called. The add-on reaches
 * menus, the app grid, the selection and a summary only through the explicit IPremiumMainWindow
 * members.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Recording;
using MelsaRa.AppBuster.LibEngine.Uninstall;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Dialogs;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.AppBuster.WinApp.UI.Dialogs;
using MelsaRa.AppBuster.WinApp.UI.Identify;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using Microsoft.Win32;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.Install;
using BackgroundWorker = System.ComponentModel.BackgroundWorker;
using Button = System.Windows.Controls.Button;
using DataGrid = System.Windows.Controls.DataGrid;
using ListViewItem = System.Windows.Controls.ListViewItem;
using MenuItem = System.Windows.Controls.MenuItem;
using TabControl = System.Windows.Controls.TabControl;
using WinText = System.Windows.Documents.TextElement;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.AppBuster.WinApp.UI;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Security;
using MelsaRa.AppBuster.WinApp.Globals;

namespace MelsaRa.AppBuster.WinApp;

public partial class MainWindow : Window, IPremiumMainWindow, ISecurityMainWindow
{
    /// <summary>
    /// True only while CheckWithLiveUpdateAsync awaits the service check. A call that arrives
    /// meanwhile returns at once, with no check and no report.
    /// </summary>
    bool _liveUpdateCheckRunning;

    private PremiumMainWindow _Premium;

    bool _BackgroundRecordingSwitchedOff;

    #region Collection views

    ListCollectionView InstalledItemsView;

    ListCollectionView HiddenItemsView;

    ListCollectionView NewlyDiscoveredItemsView;

    /// <summary>
    /// GetSummary reads this view for the update count and reports 0 while the view is still null.
    /// </summary>
    ListCollectionView UpdatesAvailableItemsView;

    /// <summary>
    /// GetSummary reads this view for the cleanup count and reports 0 while the view is still null.
    /// </summary>
    ListCollectionView CleanupItemsView;

    ListCollectionView OrphanedItemsView;

    ListCollectionView DefectAppsItemsView;

    ListCollectionView SystemItemsView;

    ListCollectionView FrameworkItemsView;

    #endregion

    #region State

    /// <summary>
    /// Created signaled, so a wait on it passes straight through until something resets it.
    /// </summary>
    public System.Threading.ManualResetEvent PauseEvent = new(true);

    #endregion

    #region Loaded Event

    bool CategoryGridEventsInitialized;

    #endregion

    #region Live Update

    /// <summary>
    /// Registers the window with the premium live-update service. Checking is enabled only when the
    /// user setting allows it and neither AppConfig.IsFortressMode nor AppConfig.IsBlueCon is set.
    /// Any exception during setup is logged at info level and swallowed, so the window keeps
    /// running without update support.
    /// </summary>
    internal void StartLiveUpdate()
    {
        try
        {
            MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.Start(
                icon: ImageConvert.PathToIconSource(SharedGlobals.ApplicationIcon, new(48, 48)),
                productName: SharedGlobals.InstallDisplayName,
                visibleVersion: Product.VersionWithoutRevision,
                enabled: AppConfig.UserSettings.UpdateCheckEnabled
                         && !AppConfig.IsFortressMode
                         && !AppConfig.IsBlueCon,
                handleAction: LiveUpdateRequest,
                openMoreInfo: SharedGlobals.OpenLiveUpdateMoreInfo);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Info("Setting up ALRITRA LiveUpdate failed: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Callback the service uses to drive the window around a download. StartFailed shows and
    /// activates the window again after Start hid it. Request values without a case are ignored.
    /// </summary>
    private void LiveUpdateRequest(MelsaRa.License.LiveUpdateLib.Logic.LiveUpdateInfo.DownloadRequestEnum request)
    {
        switch (request)
        {
            case MelsaRa.License.LiveUpdateLib.Logic.LiveUpdateInfo.DownloadRequestEnum.Start:
                Hide();
                break;
            case MelsaRa.License.LiveUpdateLib.Logic.LiveUpdateInfo.DownloadRequestEnum.StartFailed:
                Show();
                Activate();
                break;
            case MelsaRa.License.LiveUpdateLib.Logic.LiveUpdateInfo.DownloadRequestEnum.ExitApplication:
                Logging.Internals.Log?.Info("ALRITRA LiveUpdate: closing AppBuster for the setup.");
                // Set before Shutdown so the flag is already true when the shutdown closes the
                // window.
                _closingForUpdate = true;
                Application.Current.Shutdown();
                break;
        }
    }

    /// <summary>Help, check for a newer version: one check with its result shown.</summary>
    private async void Menu_Help_CheckUpdate_Click(object sender, RoutedEventArgs e) => await CheckWithLiveUpdateAsync(report: true);

    /// <summary>
    /// Runs one update check and, when report is true, shows the result.
    /// </summary>
    private async Task CheckWithLiveUpdateAsync(bool report)
    {
        if (_liveUpdateCheckRunning)
        {
            return;
        }

        // Read before the check starts, so ReportLiveUpdateCheck gets the suppression state from
        // before this check ran.
        var allNoticesSuppressed = MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.AllUpdateNoticesSuppressed;
        _liveUpdateCheckRunning = true;
        MelsaRa.AppBuster.Premium.Lib.Updates.PremiumUpdateCheckResult result;
        try
        {
            result = await MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.CheckNowAsync();
        }
        finally
        {
            // Cleared in finally, so a failing check doesn't leave the guard set and block every
            // later call. The exception still propagates, which skips the log line and the report.
            _liveUpdateCheckRunning = false;
        }

        Logging.Internals.Log?.Info("Check online for new version (ALRITRA LiveUpdate): {0}", result);

        if (report)
        {
            ReportLiveUpdateCheck(result, allNoticesSuppressed);
        }
    }

    /// <summary>
    /// Maps a check result to a message box. UpdateAvailable gets a message here only when all
    /// update notices are suppressed. Any other combination without a case, including
    /// UpdateAvailable while notices are not suppressed, shows nothing.
    /// </summary>
    private static void ReportLiveUpdateCheck(MelsaRa.AppBuster.Premium.Lib.Updates.PremiumUpdateCheckResult result, bool allNoticesSuppressed)
    {
        // Used both as the dialog title and as format argument 0 of the up-to-date text.
        var product = "ALRITRA AppBuster";
        switch (result)
        {
            case MelsaRa.AppBuster.Premium.Lib.Updates.PremiumUpdateCheckResult.UpdateAvailable when allNoticesSuppressed:
                ShowKnownUpdate();
                break;

            case MelsaRa.AppBuster.Premium.Lib.Updates.PremiumUpdateCheckResult.UpToDate:
                // The up-to-date text takes the product name as argument 0 and the version without
                // revision as argument 1.
                MessageBoxEx.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Menu_Help_CheckUpdate_UpToDate, product, Product.VersionWithoutRevision), product, MessageBoxButton.OK, MessageBoxImage.Information);
                break;

            case MelsaRa.AppBuster.Premium.Lib.Updates.PremiumUpdateCheckResult.Failed:
                MessageBoxEx.Show(Properties.Resources.Menu_Help_CheckUpdate_Failed, product, MessageBoxButton.OK, MessageBoxImage.Warning);
                break;

            case MelsaRa.AppBuster.Premium.Lib.Updates.PremiumUpdateCheckResult.Throttled:
                ReportThrottledLiveUpdateCheck();
                break;
        }
    }

    /// <summary>
    /// Handles a check the service refused to repeat so soon. If an update is already known, it is
    /// shown as usual. Otherwise the message says whether the last attempt got an answer, with an
    /// information icon, or failed, with a warning icon.
    /// </summary>
    private static void ReportThrottledLiveUpdateCheck()
    {
        if (MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.IsUpdateAvailable)
        {
            ShowKnownUpdate();
            return;
        }

        var answered = MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.LastCheckAnswered;
        // The last attempt time is converted from UTC to local time and formatted with "g", the
        // current culture's short date plus short time. With no recorded attempt, the placeholder
        // gets an empty string.
        var lastCheck = MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.LastCheckAttemptUtc?.ToLocalTime()
            .ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        MessageBoxEx.Show(
            string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                answered ? Properties.Resources.Menu_Help_CheckUpdate_Throttled_UpToDate : Properties.Resources.Menu_Help_CheckUpdate_Throttled_Failed,
                lastCheck),
            "ALRITRA AppBuster",
            MessageBoxButton.OK,
            answered ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Names the known new version. If the service holds none, the placeholder is filled with an
    /// empty string rather than failing.
    /// </summary>
    private static void ShowKnownUpdate()
    {
        MessageBoxEx.Show(
            string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Properties.Resources.Menu_Help_CheckUpdate_UpdateAvailable,
                MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.NewVersionAvailable?.ToString() ?? string.Empty),
            "ALRITRA AppBuster",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Leaves the About parameters untouched when the service was never started, so the dialog
    /// keeps its defaults. Otherwise it installs lambdas, so the dialog reads the current service
    /// state each time it asks, not a snapshot taken here.
    /// </summary>
    private void ApplyLiveUpdateToAbout(MelsaRa.Shared.Lib.UI.Dialogs.AboutDialog.Parameters parameters)
    {
        if (!MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.IsStarted)
        {
            return;
        }

        parameters.UpdateStatusProvider = () =>
        {
            var outcome = MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.LastCheckOutcome;
            // A failed last check takes precedence over a known update.
            if (outcome == MelsaRa.License.LiveUpdateLib.Logic.LiveUpdate.CheckOutcomeEnum.CheckFailed)
            {
                return MelsaRa.Shared.Lib.UI.Dialogs.AboutDialog.Parameters.UpdateStatusEnum.Failed;
            }

            if (MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.IsUpdateAvailable)
            {
                return MelsaRa.Shared.Lib.UI.Dialogs.AboutDialog.Parameters.UpdateStatusEnum.UpdateAvailable;
            }

            // With no update known, an UpToDate or UpdateAvailable outcome both mean the last
            // check got an answer, so both count as up to date. Any other outcome gives Unknown.
            // For example, outcome UpdateAvailable with IsUpdateAvailable false yields UpToDate.
            return outcome is MelsaRa.License.LiveUpdateLib.Logic.LiveUpdate.CheckOutcomeEnum.UpToDate
                    or MelsaRa.License.LiveUpdateLib.Logic.LiveUpdate.CheckOutcomeEnum.UpdateAvailable
                ? MelsaRa.Shared.Lib.UI.Dialogs.AboutDialog.Parameters.UpdateStatusEnum.UpToDate
                : MelsaRa.Shared.Lib.UI.Dialogs.AboutDialog.Parameters.UpdateStatusEnum.Unknown;
        };
        parameters.AppUpdateAvailableProvider = () => MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.IsUpdateAvailable;
        parameters.NewVersionAvailableProvider = () => MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.NewVersionAvailable;

        // The download argument is ignored and the returned task is discarded. Exceptions thrown
        // by the offer are caught and logged inside OfferKnownLiveUpdateAsync.
        parameters.DoUpdateCheckCallback = download => _ = OfferKnownLiveUpdateAsync();
    }

    /// <summary>
    /// Returns at once when no new version is known. A version already acknowledged goes straight
    /// to OfferKnownLiveUpdateAsync. Otherwise the offer is tried, and the version is marked
    /// acknowledged unless OfferAsync returns true.
    /// </summary>
    private async Task OfferNoticedLiveUpdateAsync()
    {
        var newVersion = MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.NewVersionAvailable;
        if (newVersion == null)
        {
            return;
        }

        if (MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.UpdateAcknowledged(newVersion))
        {
            await OfferKnownLiveUpdateAsync();
            return;
        }

        try
        {
            if (await MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.OfferAsync())
            {
                return;
            }
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Info("ALRITRA LiveUpdate offer failed: {0}", ex.Message);
        }

        // Reached when the offer returned false or threw.
        MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.MarkAcknowledged(newVersion);
    }

    /// <summary>
    /// Offers the update without reading or changing acknowledgement state. The offer's result is
    /// ignored, and exceptions are only logged.
    /// </summary>
    private async Task OfferKnownLiveUpdateAsync()
    {
        try
        {
            await MelsaRa.AppBuster.Premium.Lib.Updates.PremiumLiveUpdate.OfferAsync();
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Info("ALRITRA LiveUpdate offer failed: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Reads the non-public static IsShuttingDown property of the WPF Application type by
    /// reflection. If the property is missing, its value isn't a bool, or reading it throws, the
    /// answer is false, so callers treat the application as still running.
    /// </summary>
    private static bool IsApplicationShuttingDown()
    {
        try
        {
            var value = typeof(System.Windows.Application)
                .GetProperty("IsShuttingDown", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(null);
            return value is bool shuttingDown && shuttingDown;
        }
        catch
        {
            return false;
        }
    }

    #endregion

    #region Smart Views

    SmartView _activeSmartView;

    #endregion

    #region Category Filtering

    Func<AppPackageVM, bool> _activeCategoryPredicate;

    #endregion

    #region IPremiumMainWindow Members

    /// <summary>
    /// These explicit members hand the premium add-on window menu items and a separator, to use as
    /// menus and as anchor points.
    /// </summary>
    MenuItem IPremiumMainWindow.FileMenu => FileMenuButton;

    MenuItem IPremiumMainWindow.FileMenuAnchor => SettingsMenuItem;

    MenuItem IPremiumMainWindow.FileOutputAnchor => Menu_File_InstallLogs;

    Control IPremiumMainWindow.FileDataEnd => FileDataEndSeparator;

    MenuItem IPremiumMainWindow.ActionsMenu => ActionsMenuButton;

    MenuItem IPremiumMainWindow.ActionsMenuAnchor => Package_CreateSystemRestorePoint;

    void IPremiumMainWindow.AddFeatureHint(string key, Version introducedIn, string entryAutomationId)
    {
        AddFeatureHint(key, introducedIn, entryAutomationId);
    }

    /// <summary>
    /// Builds a snapshot of window state at call time. The app counts come from
    /// ComputeSmartViewCount for All, Desktop and Windows, and the update and cleanup counts from
    /// their collection views. The flags report scan, refresh and winget check state, and
    /// CleanupBytes supplies the cleanup size.
    /// </summary>
    HostSummary IPremiumMainWindow.GetSummary()
    {
        return new HostSummary
        {
            ScanInProgress = _scanInProgress,
            InstalledApps = ComputeSmartViewCount(SmartView.All),
            DesktopApps = ComputeSmartViewCount(SmartView.Desktop),
            WindowsApps = ComputeSmartViewCount(SmartView.Windows),
            UpdatesUsable = AppConfig.WingetFeatureUsable,
            Updates = UpdatesAvailableItemsView?.Count ?? 0,
            RefreshRunning = _backgroundRefreshRunning,
            UpdateCheckRunning = _WingetCheckRunning,
            LastUpdateCheck = _LastWingetCheck,
            Cleanup = CleanupItemsView?.Count ?? 0,
            CleanupBytes = CleanupBytes()
        };
    }

    void IPremiumMainWindow.RefreshApps()
    {
        RefreshMainWindow();
    }

    /// <summary>
    /// Maps host areas to window areas. Any value other than Updates or Cleanup falls back to Apps.
    /// </summary>
    void IPremiumMainWindow.ShowArea(HostArea area)
    {
        AppArea target;
        switch (area)
        {
            case HostArea.Updates:
                target = AppArea.Updates;
                break;
            case HostArea.Cleanup:
                target = AppArea.Cleanup;
                break;
            default:
                target = AppArea.Apps;
                break;
        }

        ShowArea(target);
    }

    /// <summary>
    /// Reads the grid's Items, which follow the view's current filtering and sorting. Only rows
    /// whose view model wraps an AppPackage are kept, and ToList hands the caller a separate list.
    /// </summary>
    IReadOnlyList<AppPackage> IPremiumMainWindow.GetDisplayedApps()
    {
        return InstalledAppsAppPackageDataGrid.Items
            .OfType<AppPackageVM>()
            .Select(vm => vm.AppPackageModel)
            .OfType<AppPackage>()
            .ToList();
    }

    /// <summary>
    /// Same projection as GetDisplayedApps, but over the selected view models. Models that are not
    /// AppPackage are dropped.
    /// </summary>
    IReadOnlyList<AppPackage> IPremiumMainWindow.GetSelectedApps()
    {
        return AppPackageListVM.SelectedPackagesList
            .Select(vm => vm.AppPackageModel)
            .OfType<AppPackage>()
            .ToList();
    }

    #endregion

    #region FilterApps

    /// <summary>
    /// Reported to the premium add-on as ScanInProgress.
    /// </summary>
    bool _scanInProgress = false;

    Func<AppPackage, bool> _ExtensionViewFilter;

    private static System.Reflection.FieldInfo _MenuDropAlignmentField;

    #endregion

    #region Installation monitor utilities

    /// <summary>
    /// Debounce delay in milliseconds: 1500 ms is 1.5 seconds.
    /// </summary>
    const int InstallationMonitorDebounceMs = 1500;

    DispatcherTimer _installationMonitorDebounceTimer;

    bool _rescanPending;

    bool _rescanPendingKeepSelection;

    #endregion

    #region Background Refresh

    /// <summary>
    /// Reported to the premium add-on as RefreshRunning.
    /// </summary>
    bool _backgroundRefreshRunning = false;


    #endregion

    #region Background Worker

    BackgroundWorker Worker;

    ActionDialog ActionDialog;



    #endregion

    #region Filter Options Controls

    bool _sortReversed = false;

    SortOption[] _sortOptions;

    SortOption _selectedSort;

    bool _batchUpdateAvailable = false;

    #endregion

    #region Special view filters

    private bool _showRecentlyInstalledOnly = false;

    /// <summary>
    /// Width of the recently installed window, in days.
    /// </summary>
    private const int RecentlyInstalledWindowDays = 30;

    #endregion

    #region About Dialog

    private AboutDialog AboutDialog;

    #endregion

    #region Area tab bar

    AreaTab _AppsAreaTab;

    AreaTab _UpdatesAreaTab;

    AreaTab _CleanupAreaTab;

    AppArea _ActiveArea;

    SmartView _AppsAreaView = SmartView.All;

    bool _AreaSwitching;

    bool _CleanupSizeRefreshPending;

    #endregion

    #region Hints

    internal const string HintIdentify = "Actions.Identify";

    internal const string HintForcedUninstall = "Actions.ForcedUninstall";

    internal const string HintRecordInstall = "Actions.RecordInstall";

    internal const string HintInstallLogs = "File.InstallLogs";

    private const string HintIdentifyTip = "Tip.Identify";

    internal const bool ShowFeatureHintMarks = false;

    bool _FeatureHintsStarted;


    #endregion

    #region "Whats new" info bar

    bool _WhatsNewBarOpen;

    #endregion

    #region Identify teaching tip

    bool _IdentifyTipChecked;

    bool _IdentifyTipShown;

    #endregion

    #region Product header

    private MelsaRa.Shared.Lib.UI.Controls.TitleBarFilterControl _FilterControlOverview;

    bool _productCardsShownThisSession;

    #endregion

    #region Group type tabs

    string _activeGroupTypeFilter;

    #endregion

    #region Picker

    WindowPicker _Picker;

    WindowState _StateBeforePicking;

    #endregion

    #region Recording Sub Installation

    RecordingSession _Recording;

    RecordingWindow _RecordingWindow;

    SetupDetector _SetupDetector;

    List<int> _PendingFollow;

    IDisposable _RecordingGate;

    InstallationLog _HeldLog;

    ActionDialog _RecordingHost;

    #endregion

    #region Menu automation ids

    const string CreateReportAutomationId = "MainWindow.Menu.File.CreateReport";

    #endregion

    #region Areas

    private const int MaxAreaShortcuts = 9;

    #endregion

    #region Activities

    const string ActivityUpdates = "updates";

    const string ActivityRefresh = "refresh";

    const string ActivitySecurity = "security";

    const string ActivityCveDatabase = "cvedb";

    bool _updatingGroupTabs;
    #endregion

    #region Monitoring

    bool _StatusAppsUpdatePending;

    DispatcherTimer _MonitoringTimer;

    DateTimeOffset? _StatusCveDatabaseCreated;
    bool _StatusCveDatabaseRead;

    #endregion

    #region Localization/Resources

    MelsaRa.Shared.Lib.UI.Support.ResDictSwitch ResDictSwitch;

    #endregion

    #region Title Bar

    const double TitleBarSearchGap = 16;

    bool _TitleBarMenuInstalled;

    TextBlock _AdministratorMarkLabel;

    double _AdministratorMarkLabelWidth;

    #endregion

    #region LiveUpdates

    MelsaRa.Shared.Lib.Install.AppUpdater _updater;

    /// <summary>
    /// Set to true by LiveUpdateRequest when the service asks the tool to exit for its setup.
    /// </summary>
    private bool _closingForUpdate;

    #endregion

    #region Backup

    /// <summary>
    /// Passed to the premium add-on by GetSummary as LastUpdateCheck; null is passed through
    /// unchanged.
    /// </summary>
    DateTime? _LastWingetCheck;

    /// <summary>
    /// Reported to the premium add-on as UpdateCheckRunning.
    /// </summary>
    bool _WingetCheckRunning;

    bool _UpdateRanksSet;

    #endregion

    #region Area menu

    private const string AreaMenuEntryIdPrefix = "MainWindow.Menu.View.Area.";

    #endregion

    bool _syncingViewModeComboBox;
}
