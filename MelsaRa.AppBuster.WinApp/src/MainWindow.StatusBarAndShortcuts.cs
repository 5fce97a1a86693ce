/*
 * Runs the main window's glue between installation recording, view filters, keyboard shortcuts,
 * start requests and the status bar. A finished recording either goes back to the recording
 * window, which is still asking, or is stored, released and announced in the action dialog or a
 * message box. Filter properties write straight through to the user settings and refresh the app
 * grid only when a value really changes. Key presses pass through HandleMenuShortcut, which raises
 * the matching menu entry's Click or selects an area tab. Grid changes, refresh and update-check
 * activity all feed the status bar, whose app counts are coalesced into one update at Background
 * priority.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Recording;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Security;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.AppBuster.WinApp.Support;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.AppBuster.WinApp;

public partial class MainWindow : IPremiumMainWindow, ISecurityMainWindow
{
    private void OnRecordingFinished(RecordingSession session, InstallationLog log, bool announceEmpty)
    {
        // A session that is no longer the current recording is stale, so its result is dropped
        // here.
        if (_Recording != session)
        {
            return;
        }
        // While the recording window is still asking, the log is not stored here: an empty log
        // withdraws the question, and any other log is held in _HeldLog for the window to decide
        // on.
        if (_RecordingWindow is { IsAsking: true })
        {
            if (log.IsEmpty)
            {
                Internals.Log?.Info("Installation recording of {0}: nothing changed, the question is withdrawn.",
                    session.Setup);
                // An empty log has nothing to ask about, so all recording state is torn down here
                // and the gate is released.
                _Recording = null;
                _RecordingWindow.Close();
                _RecordingWindow = null;
                session.Dispose();
                ReleaseRecordingGate();
            }
            else
            {
                _HeldLog = log;
                _RecordingWindow.RecordingEnded();
            }
            return;
        }
        // A session that was stored already is not stored twice, nor is a log without entries; a
        // failed store is logged and announced instead of the saved text, and teardown below still
        // runs.
        string failure = null;
        if (!session.IsStored && !log.IsEmpty)
        {
            // The default is to store it - a failure here must not lose the changes.
            try
            {
                session.Store(log);
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Installation log of {0} could not be stored: {1}", session.Setup, ex.Message);
                failure = string.Format(CultureInfo.CurrentCulture, Properties.Resources.ActionDialog_SaveLog_Error, ex.Message);
            }
        }
        // Teardown order: the current-recording reference is cleared, the window is closed, the
        // session is disposed and the gate is released last.
        _Recording = null;
        _RecordingHost = null;
        _RecordingWindow?.Close();
        _RecordingWindow = null;
        session.Dispose();
        ReleaseRecordingGate();
        // Result text: the failure of the store if it failed, else for example Recording_Saved
        // filled with the program name, the entry count and the file count; an empty log yields
        // Recording_Nothing only when announceEmpty is set, otherwise null.
        string result = failure ?? (!log.IsEmpty
            ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Recording_Saved,
                            log.ProgramName, log.Entries.Count, log.FileCount)
            : (announceEmpty ? Properties.Resources.Recording_Nothing : null));
        // The result is shown in the action dialog - unless that one is gone
        if (ActionDialog is { IsVisible: true } dialog)
        {
            if (result != null)
            {
                dialog.RecordingBanner.ShowResult(result);
            }
            else
            {
                // A null result clears the banner instead of leaving an older message in it.
                dialog.RecordingBanner.Clear();
            }
        }
        else if (result != null)
        {
            // Falls back to a message box only when there is text to show, so an unannounced empty
            // log stays silent.
            MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.Show(result, Properties.Resources.Recording_Title,
                                                               MessageBoxButton.OK, MessageBoxImage.Information, false);
        }
    }

    /// <summary>
    /// Each filter property below reads and writes the user setting directly; setting the current
    /// value does nothing, so there is no extra save and no extra grid refresh.
    /// </summary>
    private bool GroupByCategory
    {
        get { return AppConfig.UserSettings.GroupByCategory; }
        set
        {
            if (value != AppConfig.UserSettings.GroupByCategory)
            {
                AppConfig.UserSettings.GroupByCategory = value;
                AppConfig.Save();
                RefreshDataGrid(false);
            }
        }
    }

    private bool ShowOnlyAppsWithRecommendation
    {
        get { return AppConfig.UserSettings.ShowOnlyAppsWithRecommendation; }
        set
        {
            if (value != AppConfig.UserSettings.ShowOnlyAppsWithRecommendation)
            {
                AppConfig.UserSettings.ShowOnlyAppsWithRecommendation = value;
                AppConfig.Save();
                RefreshDataGrid(false);
            }
        }
    }

    private bool ShowOrphanedApps
    {
        get { return AppConfig.UserSettings.ShowOrphanedApps; }
        set
        {
            if (value != AppConfig.UserSettings.ShowOrphanedApps)
            {
                AppConfig.UserSettings.ShowOrphanedApps = value;
                AppConfig.Save();
                RefreshDataGrid(false);
            }
        }
    }

    private bool ShowOrphanedDesktopApps
    {
        get { return AppConfig.UserSettings.ShowOrphanedDesktopApps; }
        set
        {
            if (value != AppConfig.UserSettings.ShowOrphanedDesktopApps)
            {
                AppConfig.UserSettings.ShowOrphanedDesktopApps = value;
                AppConfig.Save();
                RefreshDataGrid(false);
            }
        }
    }

    private bool ShowAvailableAppsForInstall
    {
        get { return AppConfig.UserSettings.ShowAvailableAppsForInstall; }
        set
        {
            if (value != AppConfig.UserSettings.ShowAvailableAppsForInstall)
            {
                AppConfig.UserSettings.ShowAvailableAppsForInstall = value;
                AppConfig.Save();
                RefreshDataGrid(false);
            }
        }
    }

    private bool FilterMicrosoftApps
    {
        get { return AppConfig.UserSettings.FilterMicrosoftApps; }
        set
        {
            if (value != AppConfig.UserSettings.FilterMicrosoftApps)
            {
                AppConfig.UserSettings.FilterMicrosoftApps = value;
                AppConfig.Save();
                RefreshDataGrid(false);
            }
        }
    }

    /// <summary>
    /// The explicit interface members that follow forward to the window's own area, rank and
    /// navigation methods.
    /// </summary>
    Window ISecurityMainWindow.Window => this;

    TabItem ISecurityMainWindow.AddAreaPage(string automationId, string header, FrameworkElement page, bool first)
    { return AddAreaPage(automationId, header, page, first); }

    void ISecurityMainWindow.ShowAreaPage(TabItem tab) { ShowAreaPage(tab); }

    void ISecurityMainWindow.SetAreaPageAlert(TabItem tab, bool alert, string description)
    { SetAreaPageAlert(tab, alert, description); }

    void ISecurityMainWindow.SetUpdateRanks(IReadOnlyDictionary<AppPackage, int> ranks, string note)
    { SetUpdateRanks(ranks, note); }

    IReadOnlyList<AppPackage> ISecurityMainWindow.GetAllApps()
    { return this.AppPackageListVM.Select(vm => vm.AppPackageModel).OfType<AppPackage>().ToList(); }

    void ISecurityMainWindow.ShowAllApps()
    {
        // An active search would hide apps from the All view, so it is cleared first, both in the
        // filter box and in the applied search.
        if (!string.IsNullOrEmpty(this.Filter))
        {
            FilterControlOverview.FilterText = string.Empty;
            ApplySearch(string.Empty);
        }
        NavigateToInstalled(SmartView.All, true);
    }

    void ISecurityMainWindow.SetExtensionView(string label, Func<AppPackage, bool> filter, int count)
    {
        // A null label unregisters the filter, and ShowExtensionView then does nothing.
        _ExtensionViewFilter = label == null ? null : filter;
        AppsFilter.SetExtensionView(label);
        AppsFilter.SetCount(SmartView.Extension, count);
        // the view lost its entry while it was open
        if (_activeSmartView == SmartView.Extension)
        {
            // Re-navigates so the open view picks up the new filter, or falls back to All when the
            // filter was removed.
            NavigateToInstalled(_ExtensionViewFilter == null ? SmartView.All : SmartView.Extension, false);
        }
    }

    void ISecurityMainWindow.ShowExtensionView()
    {
        if (_ExtensionViewFilter == null)
        {
            return;
        }
        if (!string.IsNullOrEmpty(this.Filter))
        {
            FilterControlOverview.FilterText = string.Empty;
            ApplySearch(string.Empty);
        }
        NavigateToInstalled(SmartView.Extension, true);
    }

    void ISecurityMainWindow.SetAppBadges(IReadOnlyDictionary<AppPackage, AppBadgeInfo> badges)
    {
        // Every row is rewritten, so a row whose app is not in the dictionary loses any earlier
        // badge.
        foreach (AppPackageVM vm in this.AppPackageListVM)
        {
            AppPackage app = vm.AppPackageModel;
            vm.ExtraBadge = app != null && badges.TryGetValue(app, out AppBadgeInfo badge)
                            ? new AppBadge(badge.Text, badge.Background, badge.Foreground, badge.ToolTip)
                            : null;
        }
    }

    void ISecurityMainWindow.UpdateApps(IReadOnlyCollection<AppPackage> apps)
    {
        if (!string.IsNullOrEmpty(this.Filter))
        {
            FilterControlOverview.FilterText = string.Empty;
            ApplySearch(string.Empty);
        }
        // Order matters: the search is cleared and the Updates area is shown before the selection
        // is made and the winget update starts.
        ShowArea(AppArea.Updates);
        ((ISecurityMainWindow)this).SelectOnly(apps);
        // A target set for another view is not kept where the updatable apps are shown
        this.AppPackageListVM.SingleActionTarget = null;
        UpdateAppsViaWinget();
    }

    /// <summary>
    /// Maps each app to its row, marks only those rows, and returns the apps that could not be
    /// handled: the models of the rows that the list's SelectOnly returns, plus every app without a
    /// row.
    /// </summary>
    IReadOnlyList<AppPackage> ISecurityMainWindow.SelectOnly(IReadOnlyCollection<AppPackage> apps)
    {
        var rows = new Dictionary<AppPackage, AppPackageVM>();
        foreach (AppPackageVM vm in this.AppPackageListVM)
        {
            AppPackage app = vm.AppPackageModel;
            // When one app has several rows, the first row wins.
            if (app != null && !rows.ContainsKey(app))
            {
                rows.Add(app, vm);
            }
        }
        List<AppPackageVM> markable = apps.Where(rows.ContainsKey).Select(app => rows[app]).ToList();
        List<AppPackage> missing = this.AppPackageListVM.SelectOnly(markable, true)
                                                        .Select(vm => vm.AppPackageModel).OfType<AppPackage>().ToList();
        // Example: for apps A, B and C where only A and B have rows, C is appended here.
        missing.AddRange(apps.Where(app => !rows.ContainsKey(app)));
        return missing;
    }

    /// <summary>
    /// Builds the gesture text by prepending, so the output order is Ctrl, Alt, Shift, then the
    /// key; Control|Shift with "I" gives the localized form of Ctrl+Shift+I.
    /// </summary>
    internal static string FormatGesture(ModifierKeys modifiers, string key)
    {
        string gesture = key;
        if ((modifiers & ModifierKeys.Shift) != 0) { gesture = Properties.Resources.Key_Shift + "+" + gesture; }
        if ((modifiers & ModifierKeys.Alt) != 0) { gesture = Properties.Resources.Key_Alt + "+" + gesture; }
        if ((modifiers & ModifierKeys.Control) != 0) { gesture = Properties.Resources.Key_Ctrl + "+" + gesture; }
        return gesture;
    }

    private void InitMenuShortcuts()
    {
        SetGesture(SettingsMenuItem, FormatGesture(ModifierKeys.Control, ","));
        SetGesture(Exit_Button, FormatGesture(ModifierKeys.Alt, "F4"));
        SetGesture(RemoveSelectedApps, Properties.Resources.Key_Delete);
        SetGesture(Menu_Action_Properties, FormatGesture(ModifierKeys.Alt, Properties.Resources.Key_Enter));
        SetGesture(Menu_Action_CopyToClipboard, FormatGesture(ModifierKeys.Control, "C"));
        SetGesture(Menu_Actions_Identify, FormatGesture(ModifierKeys.Control | ModifierKeys.Shift, "I"));
        SetGesture(Menu_Help_OnlineHelp, "F1");
        // Keeps the refresh entry's existing gesture text, but passes it through SetGesture so the
        // accelerator key is set as well.
        SetGesture(Menu_File_Refresh_Button, Menu_File_Refresh_Button.InputGestureText);
    }

    /// <summary>
    /// Sets the shortcut shown in the menu and announced as AcceleratorKey.
    /// </summary>
    internal static void SetGesture(MenuItem entry, string gesture)
    {
        entry.InputGestureText = gesture;
        AutomationProperties.SetAcceleratorKey(entry, gesture);
    }

    private void UpdateEditionShortcuts()
    {
        // The report entry may be absent, so it is looked up by automation id and left alone when
        // it is not found.
        MenuItem eitem = FindMenuEntry(FileMenuButton, CreateReportAutomationId);
        if (eitem != null)
        {
            SetGesture(eitem, FormatGesture(ModifierKeys.Control, "P"));
        }
    }

    private static MenuItem FindMenuEntry(MenuItem menu, string automationId)
    {
        // Searches only the direct MenuItem children of the menu, not submenus.
        return menu.Items.OfType<MenuItem>().FirstOrDefault(i => AutomationProperties.GetAutomationId(i) == automationId);
    }

    /// <summary>
    /// Returns false for a missing, hidden or disabled entry so the caller leaves the key
    /// unhandled; otherwise it raises Click as if the entry had been chosen.
    /// </summary>
    private static bool ClickMenuEntry(MenuItem entry)
    {
        if (entry == null || entry.Visibility != Visibility.Visible || !entry.IsEnabled)
        {
            return false;
        }
        entry.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, entry));
        return true;
    }

    private bool ListKeysApply
    {
        get
        {
            // List keys apply only while the list area is shown and the focus is not in an
            // editable text control, so Ctrl+C, Delete and Alt+Enter keep their text-editing
            // meaning there.
            bool listActive = this.IsListAreaShown
                              && !(Keyboard.FocusedElement is TextBoxBase
                                   || Keyboard.FocusedElement is PasswordBox
                                   || Keyboard.FocusedElement is ComboBox { IsEditable: true });
            return listActive;
        }
    }

    private bool HandleMenuShortcut(KeyEventArgs e)
    {
        ModifierKeys modifiers = Keyboard.Modifiers;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey; without this,
        // Alt+Enter would never match.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Modifiers are compared exactly, so Ctrl+Shift+P does not trigger Ctrl+P.
        if (modifiers == ModifierKeys.Control)
        {
            switch (key)
            {
                case Key.P:
                    // MenuUpdate runs before the click, so ClickMenuEntry checks the entry state
                    // that MenuUpdate leaves behind.
                    MenuUpdate();
                    return ClickMenuEntry(FindMenuEntry(FileMenuButton, CreateReportAutomationId));
                case Key.OemComma:
                    return ClickMenuEntry(SettingsMenuItem);
                // When the list keys do not apply, Ctrl+C falls through to the digit check, which
                // yields 0, so the key is not handled.
                case Key.C when ListKeysApply:
                    MenuUpdate();
                    return ClickMenuEntry(Menu_Action_CopyToClipboard);
            }
            // Ctrl+1 through 9
            int area = AreaShortcutDigit(key);
            if (area > 0)
            {
                return SelectAreaTabByNumber(area);
            }
        }
        else if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && key == Key.I)
        {
            return ClickMenuEntry(Menu_Actions_Identify);
        }
        else if (modifiers == ModifierKeys.Alt && key == Key.Return && ListKeysApply)
        {
            MenuUpdate();
            return ClickMenuEntry(Menu_Action_Properties);
        }
        else if (modifiers == ModifierKeys.None && key == Key.Delete && ListKeysApply)
        {
            MenuUpdate();
            return ClickMenuEntry(RemoveSelectedApps);
        }
        // Returning false lets the key go on to its normal handling.
        return false;
    }

    /// <summary>
    /// Ctrl+1 through 9 - including the digits of the number pad. 0 names no tab.
    /// </summary>
    private static int AreaShortcutDigit(Key key)
    {
        // Example: D3 gives 3 and NumPad7 gives 7; D0, NumPad0 and every other key give 0.
        return key >= Key.D1 && key <= Key.D9
               ? (int)key - (int)Key.D1 + 1
               : key >= Key.NumPad1 && key <= Key.NumPad9
                 ? (int)key - (int)Key.NumPad1 + 1
                 : 0;
    }

    private bool SelectAreaTabByNumber(int number)
    {
        // Counts only visible, enabled tabs, so 2 selects the second usable tab, not the second
        // tab in the control.
        var tab = AreaTabControl.Items.OfType<TabItem>()
                                .Where(t => t.Visibility == Visibility.Visible && t.IsEnabled)
                                .Skip(number - 1)
                                .FirstOrDefault();
        if (number > 9 || tab == null)
        {
            return false;
        }
        AreaTabControl.SelectedItem = tab;
        return true;
    }

    private void OnPremiumStartRequest(StartRequest request)
    {
        // OfferUpdate is handled here; every other request goes to _Premium and is dropped when
        // _Premium is null.
        if (request == StartRequest.OfferUpdate)
        {
            OfferNoticedLiveUpdateAsync();
            return;
        }
        _Premium?.ShowRequested(request == StartRequest.ReviewEnforced, request == StartRequest.ShowSecurity);
    }

    private void Init_StartRequests()
    {
        // Requests sent from outside while the window runs arrive through the relay; a request
        // carried by this start is handled once the content has rendered.
        StartRequestRelay.Listen(this, HandleStartRequest);
        if (App.StartParameters.Request != StartRequest.None)
        {
            ContentRendered += ShowRequestOfThisStart;
        }
    }

    private void ShowRequestOfThisStart(object sender, EventArgs e)
    {
        // Unsubscribes first, so the start request is shown only once.
        ContentRendered -= ShowRequestOfThisStart;
        StartRequest request = App.StartParameters.Request;
        // Behind the window's own start events
        Dispatcher.BeginInvoke(() => HandleStartRequest(request), DispatcherPriority.ApplicationIdle);
    }

    private void HandleStartRequest(StartRequest request)
    {
        // Requests are not queued: while a modal loop, the picker or any visible owned window is
        // open, the request is logged and dropped.
        if (ComponentDispatcher.IsThreadModal || _Picker != null
            || OwnedWindows.Cast<Window>().Any(w => w.IsVisible))
        {
            Internals.Log?.Info("Start request {0} not shown: a dialog of AppBuster is open.", request);
            return;
        }
        Internals.Log?.Info("Start request: {0}", request);
        switch (request)
        {
            case StartRequest.Identify:
                StartIdentify();
                break;

            case StartRequest.InstallLogs:
                ShowInstallLogs(null);
                break;

            case StartRequest.About:
                OpenAboutDialog();
                break;

            default:
                OnPremiumStartRequest(request);
                break;
        }
    }

    private void InitStatusBar()
    {
        MainStatusBar.ShowAllRequested += StatusBar_ShowAllRequested;
        MainStatusBar.MonitoringClicked += (_, _) => OnPremiumMonitoringClicked();
        ((INotifyCollectionChanged)InstalledAppsAppPackageDataGrid.Items).CollectionChanged += (_, _) => ScheduleStatusBarApps();
        InitStatusBarSecurity();
        // The null check keeps the timer from being created twice; the monitoring state is
        // refreshed every 15 seconds, and a first update is posted at ApplicationIdle so the text
        // appears without waiting for the first tick.
        if (_MonitoringTimer == null && HasMonitoringEntry())
        {
            _MonitoringTimer = new DispatcherTimer(TimeSpan.FromSeconds(15), DispatcherPriority.Background,
                                                   (_, _) => UpdateStatusBarMonitoring(), Dispatcher);
            _MonitoringTimer.Start();
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, UpdateStatusBarMonitoring);
        }
    }

    private bool HasMonitoringEntry()
    {
        // The ref parameter starts at false, and OnPremiumHasMonitoring sets it.
        bool has = false;
        OnPremiumHasMonitoring(ref has);
        return has;
    }

    private void UpdateStatusBarMonitoring()
    {
        string text = null;
        string toolTip = null;
        OnPremiumMonitoringState(ref text, ref toolTip);
        MainStatusBar.SetMonitoring(text, toolTip);
    }

    private void OnPremiumHasMonitoring(ref bool has)
    {
        // Always reports that a monitoring entry exists.
        has = true;
    }

    private void OnPremiumMonitoringState(ref string text, ref string toolTip)
    {
        (text, toolTip) = MelsaRa.AppBuster.Premium.Lib.KeepRemoved.MonitoringStatus.Describe();
    }

    private void OnPremiumMonitoringClicked()
    {
        // The state is read again after the settings dialog, so changes made there show at once.
        OpenSettingsDialog("autostart");
        UpdateStatusBarMonitoring();
    }

    /// <summary>
    /// Coalesces bursts of collection changes into a single count update at Background priority.
    /// </summary>
    private void ScheduleStatusBarApps()
    {
        if (_StatusAppsUpdatePending)
        {
            return;
        }
        _StatusAppsUpdatePending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // The flag is cleared before the update, so changes made during the update schedule
            // another one.
            _StatusAppsUpdatePending = false;
            UpdateStatusBarApps();
        });
    }

    private void UpdateStatusBarApps()
    {
        try
        {
            // While the list is hidden, a scan is running or there are no apps, the app text is
            // cleared rather than showing stale counts.
            if (ListAreaContent.Visibility != Visibility.Visible || _scanInProgress || this.AppPackageListVM.Count == 0)
            {
                MainStatusBar.SetApps(null, null);
                return;
            }
            // Counts the grid's items, that is the rows left after the current view and filters.
            int shown = InstalledAppsAppPackageDataGrid.Items.Count;
            string text = shown == 0 ? Properties.Resources.MainWindow_AppStats_Installed_0
                                     : shown.DecideOnCount1orN(Properties.Resources.MainWindow_AppStats_Installed_1,
                                                               Properties.Resources.MainWindow_AppStats_Installed_N);
            // The RecommendedRemoval view counts its hidden apps differently from the installed
            // views.
            bool inInstalled = _activeSmartView != SmartView.RecommendedRemoval;
            Func<AppPackageVM, bool> categoryFilter = _activeCategoryPredicate ?? (_ => true);
            // Hidden apps are counted only while the filter bar is visible; a missing category
            // predicate counts every app as in the category.
            int hidden = AppsFilter.Visibility == Visibility.Visible
                         ? this.AppPackageListVM.CountHiddenByViewFilters(categoryFilter, inInstalled)
                         : 0;
            string notShown = hidden > 0
                              ? hidden.DecideOnCount1orN(Properties.Resources.MainWindow_AppStats_Installed_NotVisible_1,
                                                         Properties.Resources.MainWindow_AppStats_Installed_NotVisible_N)
                              : null;
            MainStatusBar.SetApps(text, notShown);
        }
        catch (Exception e)
        {
            // A failure is logged at Info and swallowed, so the status bar keeps its previous
            // text.
            Internals.Log?.Info("Status bar: app count failed: {0}", e.Message);
        }
    }

    private void StatusBar_ShowAllRequested(object sender, EventArgs e)
    {
        // Reset the detail filters
        FilterMicrosoftApps = false;
        // In the RecommendedRemoval view the recommendation filter is left as it is, so only the
        // Microsoft filter is reset there.
        if (_activeSmartView != SmartView.RecommendedRemoval)
        {
            ShowOnlyAppsWithRecommendation = false;
        }
    }

    private void UpdateStatusBarUpdateSearch()
    {
        // The activity is keyed by ActivityUpdates, so ending it removes only the update check's
        // entry.
        if (_WingetCheckRunning)
        {
            MainStatusBar.BeginActivity(ActivityUpdates, Properties.Resources.MainWindow_Updates_Checking);
        }
        else
        {
            MainStatusBar.EndActivity(ActivityUpdates);
        }
    }

    private void UpdateStatusBarRefresh()
    {
        // Keyed by ActivityRefresh, separate from the update-check activity.
        if (_backgroundRefreshRunning)
        {
            MainStatusBar.BeginActivity(ActivityRefresh, Properties.Resources.StatusBar_Busy_Refresh);
        }
        else
        {
            MainStatusBar.EndActivity(ActivityRefresh);
        }
        // The refresh changes the counts too
        ScheduleStatusBarApps();
    }
}
