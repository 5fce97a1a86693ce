/*
 * Drives the status bar, title bar and update parts of the main window. Security scan and CVE
 * database events are queued onto the window's dispatcher, where they turn status bar busy entries
 * on and off and refresh a cached CVE data date. The main menu and, for administrators, a badge
 * are moved into the templated title bar, and the search filter is then re-centred whenever the
 * row or its children change size. Update checks are handed to PremiumLiveUpdate or to the web
 * page, and the last updater outcome feeds the About box. For the winget updates area, it applies
 * per-package ranks, enables the area's buttons, fills the empty-list hint and sets up the user
 * scope footer for the current role.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Updates;
using MelsaRa.AppBuster.Security;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Install;
using MelsaRa.Shared.Lib.Products.Controls.AppUpdate;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using AboutUpdateStatus = MelsaRa.Shared.Lib.UI.Dialogs.AboutDialog.Parameters.UpdateStatusEnum;
using MelsaRa.AppBuster.WinApp.Globals;

namespace MelsaRa.AppBuster.WinApp;

/// <summary>
/// Main application window.
/// </summary>
public partial class MainWindow : Window, ISecurityMainWindow, IPremiumMainWindow
{
    #region Status bar activities (busy)

    // One busy activity per resource (assessment, CVE data refresh), so the
    // activities do not compete for the same status bar entry.
    private void InitStatusBarSecurity()
    {
        // Without security integration no handlers are subscribed, so the status bar never shows
        // security or CVE activity.
        if (!SecurityIntegration.IsInitialized)
            return;

        // Each handler queues its work with BeginInvoke, so the status bar is only touched on the
        // window's dispatcher thread, whichever thread raises the event.
        SecurityScanService.Instance.Changed += () =>
            Dispatcher.BeginInvoke(new Action(UpdateStatusBarSecurity));

        // The CVE database shows as busy while it is being (re)built and refreshes
        // the data date afterwards.
        CveDatabaseStore.Progress += _ => Dispatcher.BeginInvoke(new Action(() =>
            MainStatusBar.BeginActivity(ActivityCveDatabase, Properties.Resources.StatusBar_Busy_CveDatabase)));
        // Once the store reports an update, the busy entry ends and the cached read flag is
        // cleared, so the next UpdateStatusBarCveData call reads the new creation date.
        CveDatabaseStore.Updated += _ => Dispatcher.BeginInvoke(new Action(() =>
        {
            MainStatusBar.EndActivity(ActivityCveDatabase);
            _StatusCveDatabaseRead = false;
            UpdateStatusBarCveData();
        }));

        // Sets the first state once the application is idle, without waiting for the first Changed
        // event.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
            new Action(UpdateStatusBarSecurity));
    }

    private void UpdateStatusBarSecurity()
    {
        var scan = SecurityScanService.Instance;
        // The busy text depends on the scan state: LibrariesPending shows the libraries text, and
        // any other assessing state shows the security text.
        if (scan.Assessing && scan.State != SecurityScanState.NoDatabase)
            MainStatusBar.BeginActivity(ActivitySecurity,
                scan.State == SecurityScanState.LibrariesPending
                    ? Properties.Resources.StatusBar_Busy_Libraries
                    : Properties.Resources.StatusBar_Busy_Security);
        else
            MainStatusBar.EndActivity(ActivitySecurity);

        // Ends a CVE busy entry started by a Progress event once the store no longer reports that
        // it is updating.
        if (!CveDatabaseStore.IsUpdating)
            MainStatusBar.EndActivity(ActivityCveDatabase);

        // The CVE database info is read again once the assessment run is over.
        if (!scan.Assessing)
            _StatusCveDatabaseRead = false;

        UpdateStatusBarCveData();
    }

    // The data date shows the age of the CVE database – the data the
    // security assessment works with.
    private void UpdateStatusBarCveData()
    {
        // The database info is read at most once until the flag is cleared again. A failed read
        // also sets the flag, so it is not retried on every refresh.
        if (!_StatusCveDatabaseRead)
        {
            try
            {
                _StatusCveDatabaseCreated = CveDatabaseStore.ReadInfo()?.Created;
            }
            catch (Exception ex)
            {
                Internals.Log?.Info("Status bar: CVE database info could not be read: {0}", ex.Message);
                _StatusCveDatabaseCreated = null;
            }
            _StatusCveDatabaseRead = true;
        }

        // Without a creation date, both the text and the tooltip are cleared.
        if (_StatusCveDatabaseCreated is not { } created)
        {
            MainStatusBar.SetDataState(null, null);
            return;
        }

        var culture = CultureInfo.CurrentCulture;
        // Example: a database created at 22:30 UTC is shown in the local time zone. The status
        // text uses the short date ("d"), and the tooltip uses the short date and time ("g").
        var localTime = created.ToLocalTime().DateTime;
        MainStatusBar.SetDataState(
            string.Format(culture, Properties.Resources.StatusBar_CveData, localTime.ToString("d", culture)),
            string.Format(culture, Properties.Resources.StatusBar_CveData_ToolTip, localTime.ToString("g", culture)));
    }

    #endregion

    /// <summary>
    /// Toggles the visual style (Light / Dark / HighContrast / System).
    /// </summary>
    #region IPremiumMainWindow / ISecurityMainWindow

    public void ToggleResourceSheme()
    {
        try
        {
            // The switcher is created on first use and reused for later toggles.
            ResDictSwitch ??= new ResDictSwitch(this, StyleDictionaries);
            ResDictSwitch.ToggleResourceSheme(AppViewMode);
        }
        catch
        {
            // A failing dictionary switch is ignored; the icons are refreshed below either way.
        }

        // ToList takes a snapshot, so the loop does not iterate the live collection while icons
        // refresh. A failing refresh is ignored, like the switch above.
        try
        {
            // Refresh the app icons for the new style.
            foreach (var appPackage in AppPackageListVM.ToList())
                appPackage.RefreshIconSource();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The appearance the app is displayed in, as resolved by the configuration.
    /// </summary>
    public static SettingsBase.AppViewModeEnum AppViewMode => AppConfig.ResolvedAppViewMode;

    /// <summary>
    /// True when the app window is drawn with the dark palette. In high contrast the user's
    /// contrast theme decides, otherwise the explicit mode or, for the system modes, the Windows theme.
    /// </summary>
    public static bool IsDarkSurface
        => HighContrast.IsHighContrast
            ? !HighContrast.IsModeWhite
            : (AppViewMode switch {
                SettingsBase.AppViewModeEnum.Dark or SettingsBase.AppViewModeEnum.HighContrastDark => true,
                SettingsBase.AppViewModeEnum.System or SettingsBase.AppViewModeEnum.HighContrastSystem => ResDictSwitch.IsDarkModeOnSystemEnabled,
                _ => false,
            });
    #endregion

    #region Installation: title bar menu and updates

    // The main menu moves into the title bar row, left of the caption; for
    // administrators a badge follows it. The filter box that is the row's last
    // child is used as the search field and kept centered.
    private void InstallTitleBarMenu()
    {
        // The flag is only set after a successful move, so a call made before the template is
        // ready logs and leaves a later call free to try again.
        if (_TitleBarMenuInstalled)
            return;

        // PART_TITLE is the caption label of the title bar; its DockPanel is the
        // "title bar panel".
        if (Template?.FindName("PART_TITLE", this) is TextBlock title &&
            title.Parent is DockPanel titleBar &&
            MainMenu.Parent is Panel menuHost)
        {
            // The menu is inserted at the caption's index, which puts it left of the caption. The
            // badge is inserted at the same index afterwards, which places it between the menu and
            // the caption.
            menuHost.Children.Remove(MainMenu);
            DockPanel.SetDock(MainMenu, Dock.Left);
            titleBar.Children.Insert(titleBar.Children.IndexOf(title), MainMenu);
            // The caption stays in the panel but is collapsed. CenterSearch skips collapsed
            // children, so it takes no width in the layout sums.
            title.Visibility = Visibility.Collapsed;

            FrameworkElement? administratorMark = null;
            if (UserRole.IsAdministrator)
            {
                administratorMark = CreateAdministratorMark();
                DockPanel.SetDock(administratorMark, Dock.Left);
                titleBar.Children.Insert(titleBar.Children.IndexOf(title), administratorMark);
            }

            // The last child is read only after the inserts, so it is still the filter placed
            // there by the template, if any.
            _TitleBarMenuInstalled = true;

            // The filter is the last child and takes the DockPanel's remaining space.
            var filter = titleBar.Children[titleBar.Children.Count - 1] as TitleBarFilterControl;
            if (filter is not null)
            {
                // The search position depends on the row width, the menu width and the badge
                // width, so a size change of any of them re-runs the centring.
                titleBar.SizeChanged += (_, _) => CenterSearch(titleBar, filter);
                MainMenu.SizeChanged += (_, _) => CenterSearch(titleBar, filter);
                administratorMark?.SizeChanged += (_, _) => CenterSearch(titleBar, filter);
                CenterSearch(titleBar, filter);
            }
        }
        else
        {
            // No title bar panel to snap into: the menu stays in its own row.
            Internals.Log?.Info("Title bar menu: no title bar panel, the menu stays in its own row.");
        }
    }

    // Elevation shield plus the administrator label shown in the title bar.
    private FrameworkElement CreateAdministratorMark()
    {
        // The same text serves as the visible label, the tooltip and the automation name.
        var label = AdministratorLabel();

        var shield = new TextBlock {
            Margin = new Thickness(0, 0, 6, 0),
        };
        // Resource references rather than fixed values, so the badge follows style and system
        // colour changes.
        shield.SetResourceReference(StyleProperty, "ElevationShieldGlyph");
        shield.SetResourceReference(TextBlock.ForegroundProperty, SystemColors.ActiveCaptionTextBrushKey);

        var accountName = new TextBlock {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
        };
        accountName.SetResourceReference(TextBlock.ForegroundProperty, SystemColors.ActiveCaptionTextBrushKey);
        // Kept so that CenterSearch can hide just the label and leave the shield visible when the
        // row gets narrow.
        _AdministratorMarkLabel = accountName;

        var content = new StackPanel {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        content.Children.Add(shield);
        content.Children.Add(accountName);

        var badge = new Border {
            Child = content,
            Padding = new Thickness(8, 3, 10, 3),
            Margin = new Thickness(0, 0, 8, 0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true,
        };
        badge.SetResourceReference(Border.BorderBrushProperty, "CardStrokeBrush");
        badge.ToolTip = label;
        // Stable name for any UI automation or test harness.
        AutomationProperties.SetAutomationId(badge, "MainWindow.TitleBar.Administrator");
        AutomationProperties.SetName(badge, label);
        return badge;
    }

    // Reuses the shared application title format for administrators: formatted
    // with an empty name, the text left over without brackets is the label.
    // Falls back to "Administrator" if nothing is left.
    private static string AdministratorLabel()
    {
        try
        {
            // Example: a format of "{0} (Administrator)" gives " (Administrator)", and trimming
            // spaces and brackets leaves "Administrator". Brackets are stripped from both ends
            // only.
            var suffix = string.Format(Shared.Lib.UI.Properties.Resources.ApplicationName_Admin, string.Empty)
                .Trim().Trim('[', ']', '(', ')').Trim();
            if (suffix.Length > 0)
                return suffix;
        }
        catch (FormatException)
        {
            // A translation with an invalid format string.
        }

        return "Administrator";
    }

    // Keeps the title bar search field in the middle of the window. The
    // administrator label is hidden when the row has no room left for it; the
    // search box is centered on the width of the row's parent.
    private void CenterSearch(DockPanel titleBar, TitleBarFilterControl filter)
    {
        // Remember the widest administrator label seen and hide it when the row
        // cannot fit it next to the minimal search field.
        if (_AdministratorMarkLabel is { } adminLabel)
        {
            // Only a visible label has a meaningful DesiredSize, so the widest width is only
            // updated while it is shown.
            var claimDefenderLabel = adminLabel.Visibility == Visibility.Visible;
            if (claimDefenderLabel)
                _AdministratorMarkLabelWidth = Math.Max(_AdministratorMarkLabelWidth, adminLabel.DesiredSize.Width);

            // The room for the label is the row width minus 32, the filter's MinWidth and every
            // visible child except the filter. The label's own width is added back, because it is
            // already counted inside the badge. Example: row 1000, MinWidth 200, menu 300, badge
            // 130 with label 90 gives 1000-32-200+90-430 = 428, which is at least 90, so the label
            // stays.
            var dockFreeWidth = titleBar.ActualWidth - 32 - filter.MinWidth +
                                (claimDefenderLabel ? adminLabel.DesiredSize.Width : 0);
            foreach (UIElement child in titleBar.Children)
            {
                if (!ReferenceEquals(child, filter) && child.Visibility != Visibility.Collapsed)
                    dockFreeWidth -= child.DesiredSize.Width;
            }

            // Comparing against the widest width seen, rather than the current one, stops a
            // collapsed label from reappearing before there is room for its full width.
            var visibility = dockFreeWidth >= _AdministratorMarkLabelWidth ? Visibility.Visible : Visibility.Collapsed;
            if (adminLabel.Visibility != visibility)
            {
                adminLabel.Visibility = visibility;
                // A visibility change resizes the badge, and the badge's SizeChanged handler calls
                // this method again, so the position is computed there with the new widths.
                return;
            }
        }

        // The filter's left edge is the total width of the visible children before it plus one
        // gap.
        var left = 0.0;
        foreach (UIElement child in titleBar.Children)
        {
            if (!ReferenceEquals(child, filter) && child.Visibility != Visibility.Collapsed)
                left += child.DesiredSize.Width;
        }

        left += TitleBarSearchGap;
        var window = titleBar.Parent as FrameworkElement;
        var windowWidth = window?.ActualWidth ?? titleBar.ActualWidth;
        var freeWidth = Math.Max(0, titleBar.ActualWidth - left - TitleBarSearchGap);
        // The width is MaxWidth (or all the free room if MaxWidth is unbounded), capped by the
        // free room, but never below MinWidth unless the free room itself is smaller.
        var width = Math.Max(Math.Min(double.IsInfinity(filter.MaxWidth) ? freeWidth : filter.MaxWidth, freeWidth),
            Math.Min(filter.MinWidth, freeWidth));
        // idealLeft is the offset that centres the filter on the window. It is clamped to 0 to
        // keep the filter off the menu, and to freeWidth - width to keep it inside the row.
        // Example with a gap of 16: window and row 1000, children 200, MaxWidth 400 gives left
        // 216, free 768, width 400, idealLeft 84, so the filter spans 300 to 700.
        var idealLeft = (windowWidth - width) / 2 - left;
        var offset = Math.Max(0, Math.Min(idealLeft, freeWidth - width));

        // Left alignment with an explicit width and margin overrides the fill the DockPanel gives
        // its last child, so the computed position takes effect.
        filter.HorizontalAlignment = HorizontalAlignment.Left;
        filter.Width = width;
        var margin = new Thickness(TitleBarSearchGap + offset, 0, 0, 0);
        if (filter.Margin != margin)
            filter.Margin = margin;
    }

    // Hooks the updater to the status bar notification and keeps a reference
    // for the About box (last outcome).
    public void AttachUpdater(AppUpdater updater)
    {
        _updater = updater;
        MainStatusBar.UpdateStatus.ProductName = () => "O&O AppBuster";
        // An install is only offered while Worker is not busy. A missing Worker counts as not
        // busy.
        MainStatusBar.UpdateStatus.CanInstallNow = () => Worker?.IsBusy != true;
        MainStatusBar.UpdateStatus.ExitRequested += UpdateStatus_ExitRequested;
        MainStatusBar.UpdateStatus.Updater = updater;
    }

    // The update notification asks the app to close so the update can be installed.
    private void UpdateStatus_ExitRequested(object? sender, EventArgs e)
    {
        // The flag is set before Shutdown, so it already holds when shutdown closes the window.
        _closingForUpdate = true;
        Application.Current.Shutdown();
    }

    // Help > Check online for new version: with LiveUpdate the module checks
    // itself, otherwise the check-for-update web page opens.
    private void CheckForUpdatedVersion()
    {
        // The task is discarded and not awaited, so the menu handler returns immediately.
        _ = CheckForUpdatedVersionAsync();
    }

    private Task CheckForUpdatedVersionAsync()
    {
        // Premium handles the check itself...
        Task? handled = null;
        // OnPremiumCheckForUpdate leaves handled null only while the status bar updater can take
        // the check; a non-null task ends this method with that task.
        OnPremiumCheckForUpdate(report: false, ref handled);
        if (handled is not null)
            return handled;

        // ...otherwise the update viewmodel of the status bar drives the check,
        // and without it the web page opens.
        if (MainStatusBar.UpdateStatus.ViewModel is { } viewModel)
            return viewModel.CheckNowAsync();

        SharedGlobals.OpenCheckForUpdate();
        return Task.CompletedTask;
    }

    // Runs the check and reports its result: up to date, update available
    // (applied or offered for download) or failed.
    private async Task CheckForUpdatedVersionAndReportAsync()
    {
        Task? handled = null;
        // The report flag is passed through, so PremiumLiveUpdate is asked to report its own
        // result.
        OnPremiumCheckForUpdate(report: true, ref handled);
        if (handled is not null)
        {
            await handled;
            return;
        }

        var viewModel = MainStatusBar.UpdateStatus.ViewModel;
        if (viewModel is null)
        {
            SharedGlobals.OpenCheckForUpdate();
            return;
        }

        // The check is awaited before updater.State is read, so the switch sees the state that the
        // check produced.
        await viewModel.CheckNowAsync(false);
        var updater = viewModel.Updater;
        var appName = "O&O AppBuster";
        Internals.Log?.Info("Help > Check online for new version: {0}", updater.State);
        // Other states end without a message box.
        switch (updater.State)
        {
            case AppUpdateState.UpToDate:
                MessageBoxEx.Show(
                    string.Format(CultureInfo.CurrentCulture, Properties.Resources.Menu_Help_CheckUpdate_UpToDate,
                        appName, AppUpdateViewModel.FormatVersion(updater.InstalledVersion)),
                    appName, MessageBoxButton.OK, MessageBoxImage.Information, false);
                break;
            case AppUpdateState.UpdateAvailable:
                // When the updater can apply the update itself, the update runs through the
                // viewmodel. Otherwise the user is asked whether to open the download page.
                if (updater.CanApplyAvailableUpdate)
                {
                    // Download and apply the update.
                    await viewModel.ClickAsync();
                }
                else if (MessageBoxEx.Show(
                             string.Format(CultureInfo.CurrentCulture, Shared.Lib.Products.Properties.Resources.ToolPrompt_Update,
                                 appName, AppUpdateViewModel.FormatVersion(updater.AvailableVersion)),
                             appName, MessageBoxButton.YesNo, MessageBoxImage.Question, false) == MessageBoxResult.Yes)
                {
                    updater.OpenDownloadPage();
                }
                break;
            case AppUpdateState.Failed:
                MessageBoxEx.Show(AppUpdateViewModel.DescribeError(updater.LastError) ?? Shared.Lib.Products.Properties.Resources.AppUpdate_Failed,
                    appName, MessageBoxButton.OK, MessageBoxImage.Warning, false);
                break;
        }
    }

    // Hands the check to LiveUpdate while it is running; otherwise the status bar
    // updater is left to the caller, and without it the check-for-update web page opens.
    private void OnPremiumCheckForUpdate(bool report, ref Task? handled)
    {
        // While PremiumLiveUpdate runs, the check and any report are left to it.
        if (PremiumLiveUpdate.IsStarted)
        {
            handled = CheckWithLiveUpdateAsync(report);
            return;
        }

        if (MainStatusBar.UpdateStatus.ViewModel is not null)
        {
            handled = null;
            return;
        }

        Internals.Log?.Info("Check online for new version: O&O LiveUpdate is not set up, opening the web page.");
        SharedGlobals.OpenCheckForUpdate();
        // A completed task tells both callers that the check was handled, so they do not try
        // another route.
        handled = Task.CompletedTask;
    }

    // Maps the last update outcome to the About box status.
    private AboutUpdateStatus GetUpdateStatusForAbout()
        => _updater?.LastOutcome switch {
            AppUpdateOutcome.UpToDate => AboutUpdateStatus.UpToDate,
            AppUpdateOutcome.UpdateAvailable => AboutUpdateStatus.UpdateAvailable,
            AppUpdateOutcome.Failed => AboutUpdateStatus.Failed,
            AppUpdateOutcome.Cancelled => AboutUpdateStatus.Cancelled,
            _ => AboutUpdateStatus.NotYetChecked,
        };
    #endregion

    #region Software updates (winget) work area

    /// <summary>
    /// Example: ranks {A: 3} for a list of A and B gives A rank 3 and B rank 0. Items without a
    /// package model also get 0.
    /// </summary>
    internal void SetUpdateRanks(IReadOnlyDictionary<AppPackage, int> ranks, string? note)
    {
        var any = false;
        foreach (var item in AppPackageListVM)
        {
            var rank = item.AppPackageModel is { } package && ranks.TryGetValue(package, out var value) ? value : 0;
            item.UpdateRank = rank;
            any |= rank > 0;
        }

        // Records whether at least one item got a rank above 0. An empty dictionary leaves it
        // false.
        _UpdateRanksSet = any;
        UpdatesNoteText.Text = note ?? string.Empty;
        // A null or empty note hides the note strip.
        UpdatesNote.Visibility = string.IsNullOrEmpty(note) ? Visibility.Collapsed : Visibility.Visible;
        // The list is only re-sorted when the updates area is the one shown. Other areas keep
        // their order.
        if (_ActiveArea == AppArea.Updates && IsListAreaShown)
            ApplySort();
    }

    private void UpdateAll_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a scan runs or when another area is active, so a stray click cannot start
        // an update-all from another view.
        if (_scanInProgress || _ActiveArea != AppArea.Updates)
            return;

        AppPackageListVM.SelectAllVisiblePackages();
        // No single package remains set as the target before UpdateAppsViaWinget runs on the
        // selection.
        AppPackageListVM.SingleActionTarget = null;
        UpdateAppsViaWinget();
    }

    private void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // Manual recheck of the available updates.
        if (!_WingetCheckRunning && AppConfig.WingetFeatureUsable)
            CheckForWingetUpdatesAsync();
    }

    // Shows "last checked" once a check has run, "checking for updates..." while
    // a check runs (button disabled during the check), empty before the first check.
    private void UpdateUpdatesAreaBar()
    {
        UpdateStatusBarUpdateSearch();

        var count = UpdatesAvailableItemsView?.Count ?? 0;
        // Update-all needs at least one available item and neither a scan nor a check running. A
        // null view counts as zero items.
        UpdateAllButton.IsEnabled = count > 0 && !_scanInProgress && !_WingetCheckRunning;
        CheckUpdatesButton.IsEnabled = !_WingetCheckRunning;
        string text, notice;
        if (_WingetCheckRunning)
        {
            text = notice = Properties.Resources.MainWindow_Updates_Checking;
        }
        else if (_LastWingetCheck is { } lastCheck)
        {
            // A check from today shows only the time, an older one the date and time. Example: a
            // check at 14:05 today shows "14:05" in a 24-hour culture.
            notice = lastCheck.Date == DateTime.Today
                ? lastCheck.ToString("t", CultureInfo.CurrentCulture)
                : lastCheck.ToString("g", CultureInfo.CurrentCulture);
            text = string.Format(CultureInfo.CurrentCulture,
                Properties.Resources.MainWindow_Updates_LastCheck, notice);
        }
        else
        {
            text = notice = string.Empty;
        }

        UpdatesLastCheckText.Text = notice;
        UpdatesLastCheckText.ToolTip = string.IsNullOrEmpty(text) ? null : text;
        AutomationProperties.SetName(UpdatesLastCheckText, text);
        // While checking, or before any check has run, the tooltip is the plain check-now text.
        // Otherwise the last-check text is appended after " · ".
        CheckUpdatesButton.ToolTip = string.IsNullOrEmpty(text) || _WingetCheckRunning
            ? Properties.Resources.MainWindow_Updates_CheckNow
            : Properties.Resources.MainWindow_Updates_CheckNow + " · " + text;

        OnPremiumSummaryChanged();
    }

    private void UpdateNoAppsHint()
    {
        var (title, text) = _ActiveArea switch {
            AppArea.Updates => (Properties.Resources.Dashboard_KpiCard_Updates_None, Properties.Resources.Dashboard_Action_InstallUpdates_Subtitle_None),
            AppArea.Cleanup => (Properties.Resources.MainWindow_Cleanup_Empty, Properties.Resources.Dashboard_Action_ReviewApps_Subtitle_None),
            _ => (Properties.Resources.MainWindow_NoPackagesFoundControl_Title, Properties.Resources.MainWindow_NoPackagesFoundControl_Text),
        };

        // The no-match text replaces the area default only in the installed area and only when
        // CurrentSearchText returns a value.
        var search = _ActiveArea == AppArea.Apps ? CurrentSearchText() : null;
        if (search is not null)
        {
            title = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Identify_NoMatch_Title, search);
            text = Properties.Resources.Identify_NoMatch_Text;
        }

        UpdateNoMatchIdentifyHint(search is not null);

        NoPackagesFoundControl.Title = title;
        NoPackagesFoundControl.Text = text;
        AutomationProperties.SetName(NoPackagesFoundControl, title);

        // During a scan the texts are updated but the visibility is left as it is.
        if (_scanInProgress)
            return;

        var shown = InstalledAppsAppPackageDataGrid.Items.Count;
        // Hidden rather than Collapsed, so the hint keeps its place in the layout while the grid
        // has rows.
        NoPackagesFoundControl.Visibility = shown > 0 ? Visibility.Hidden : Visibility.Visible;
    }

    private void SetupUserRightsUi()
    {
        var admin = UserRole.IsAdministrator;
        // The title, the glyph and the scope texts all follow the administrator role.
        // Restart-as-administrator and show-all-users are only offered to users who are not
        // administrators.
        Title = Shared.Lib.UI.Support.Title.GetApplicationTitle("O&O AppBuster Premium", admin);
        RestartAsAdminMenuItem.Visibility = admin ? Visibility.Collapsed : Visibility.Visible;

        var user = SignedInUserName();
        UserScopeGlyph.Text = admin ? "\uE716" : "\uE77B";
        UserScopeLabel.Text = admin ? Properties.Resources.MainWindow_UserScope_AllUsers : user;
        UserScopeTitle.Text = admin
            ? Properties.Resources.MainWindow_UserScope_AllUsers
            : string.Format(Properties.Resources.MainWindow_CurrentUserOnly_Text, user);
        UserScopeExplanation.Text = admin
            ? Properties.Resources.MainWindow_UserScope_AllUsers_Text
            : Properties.Resources.MainWindow_CurrentUserOnly_Tooltip;
        ShowAllUsersButton.Visibility = admin ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetName(UserScopeButton, UserScopeTitle.Text);
        UserScopeButton.ToolTip = UserScopeTitle.Text;
    }

    // Shows the user scope footer and shortens it if it does not fit.
    private void ShowUserScopeFooter()
    {
        // The compact check only runs when the footer first becomes visible. Later width changes
        // have to call UpdateUserScopeCompact themselves.
        if (UserScopeButton.Visibility != Visibility.Visible)
        {
            UserScopeButton.Visibility = Visibility.Visible;
            UpdateUserScopeCompact();
        }
    }

    private void UserScopeButton_Click(object sender, RoutedEventArgs e)
    {
        // The horizontal offset is derived from the button's width. The popup opens on one click
        // and closes on the next.
        UserScopePopup.HorizontalOffset = UserScopeButton.ActualWidth - 380 + 10;
        UserScopePopup.IsOpen = !UserScopePopup.IsOpen;
    }

    // The footer's label is hidden whenever the tabs plus the footer would not
    // fit the tab control.
    private void UpdateUserScopeCompact()
    {
        // Nothing is measured before the footer is visible and the tab control has a width.
        if (UserScopeButton.Visibility != Visibility.Visible || AreaTabControl.ActualWidth <= 0)
            return;

        double tabWidth = 0;
        foreach (var item in AreaTabControl.Items)
        {
            if (item is FrameworkElement tab && tab.Visibility == Visibility.Visible)
            {
                tab.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                tabWidth += tab.DesiredSize.Width;
            }
        }

        // The label is made visible before measuring, so the button's desired width includes its
        // full text. The decision below is then made against that full width.
        UserScopeLabel.Visibility = Visibility.Visible;
        UserScopeButton.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var needed = UserScopeButton.DesiredSize.Width + 14 + 24;
        // Example: visible tabs 500 wide and a button 200 wide need 500+200+14+24 = 738, which
        // exceeds a 700-wide tab control, so the label collapses.
        UserScopeLabel.Visibility = tabWidth + needed > AreaTabControl.ActualWidth
            ? Visibility.Collapsed
            : Visibility.Visible;
    }
    #endregion
}
