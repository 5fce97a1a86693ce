/*
 * Runs the background uninstall, install and update jobs, switches the list between the Apps,
 * Updates and Cleanup area tabs and any added Premium pages, sets UI Automation IDs, and fills the
 * Cleanup area bar. A job pairs a BackgroundWorker with an ActionDialog: the dialog receives the
 * worker's progress and completion events, the worker calls into AppPackageListVM, and failures
 * become an aborted-by-error status marshalled to the UI thread. FinishProgress then refreshes the
 * list and closes the dialog. For the tabs, _AreaSwitching marks selection changes made by code,
 * so that only the user's own tab picks navigate through ShowArea. _AreaPages maps each added tab
 * to the page that is shown over the app list.
 */
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Elevation;
using static MelsaRa.AppBuster.LibEngine.Support.FileOps;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Dialogs;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.AppBuster.WinApp.UI.Support;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.WinApp;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow
{
    #region Win 11/12 – uninstaller hub

    /// <summary>
    /// Builds a fresh worker and dialog for each run. A retry from the dialog calls this method
    /// again with only the failed packages. Passing null means the current uninstall selection.
    /// </summary>
    private void StartUninstall(AppPackage.RemovalType removalType, System.Collections.Generic.List<AppPackageVM>? retryPackages)
    {
        Worker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
        // Marks a leftover run only when a non-empty retry list holds leftovers and nothing else.
        // The Count check matters because All returns true on an empty list, so an empty retry
        // list would otherwise count as a leftover run.
        bool isLeftoverRun = retryPackages != null && retryPackages.Count > 0 && retryPackages.All(p => p.IsLeftover);
        ActionDialog = new ActionDialog(ActionDialog.ActionType.Uninstall, removalType, isLeftoverRun)
        {
            Worker = Worker,
            FinishProgress = FinishProgress,
            RetryRequested = failed => StartUninstall(removalType, failed),
            ForcedUninstallRequested = OpenForcedUninstallFor,
            ForcedUninstallHint = ForcedUninstallHint()
        };
        // The handlers are wired and the dialog is shown before RunWorkerAsync, so no early
        // progress or completion event arrives before the dialog is listening.
        Worker.ProgressChanged += ActionDialog.RunBackup_Worker_ProgressChanged;
        Worker.RunWorkerCompleted += ActionDialog.RunBackup_Worker_RunWorkerCompleted;
        Worker.DoWork += _UninstallApps;
        // Icons come from the retry list when there is one, otherwise from the current selection,
        // so a retry dialog shows only the failed apps.
        ActionDialog.RememberIcons(retryPackages ?? AppPackageListVM.SelectedPackagesForUninstall);
        ShowActionDialogExclusive(ActionDialog);
        // The event is created signalled, so any code waiting on it runs straight through until it
        // is reset.
        PauseEvent = new ManualResetEvent(true);
        // Packages stays null for a first run. _UninstallApps passes it on unchanged to
        // AppPackageListVM.Uninstall together with the removal type.
        Worker.RunWorkerAsync(new UninstallRequest { RemovalType = removalType, Packages = retryPackages });
    }

    /// <summary>
    /// Asks once for the whole update queue (the selected apps with an update available,
    /// shown as a list in the question dialog) and then runs the update worker for it.
    /// </summary>
    private void UpdateAppsViaWinget()
    {
        // no updates while a scan is still running
        if (_scanInProgress) return;

        // The list is read once and used both for the question dialog and for the worker, so both
        // show the same apps.
        System.Collections.Generic.List<AppPackageVM> queue = AppPackageListVM.SelectedPackagesForUpdate;
        int count = queue.Count;
        // With an empty queue the dialog is never shown and nothing runs. One app uses the
        // singular confirmation text; two or more use the plural text.
        if (count > 0 && AppsQuestionDialog.Ask(
                Properties.Resources.Winget_UpdateDialog_Title,
                count == 1 ? Properties.Resources.Winget_Confirm_Update_1 : Properties.Resources.Winget_Confirm_Update_N,
                AppsQuestionDialog.SelectedHeader(count),
                queue.Select(vm => AppListItem.From(vm)),
                MessageBoxImage.Question))
            RunWorker(ActionDialog.ActionType.Update, queue);
    }

    /// <summary>
    /// Runs the winget update for the queued apps and reports a declined elevation or a failed
    /// update on the action dialog.
    /// </summary>
    private void _UpdateApps(object? sender, DoWorkEventArgs e)
    {
        // Runs on the worker thread. A false result from the update call marks the run as
        // cancelled. Every failure below becomes an AbortedByError status instead of an unhandled
        // worker exception.
        try
        {
            // The argument is cast with "as", so an argument that is not a package list reaches
            // UpdateViaWinget as null.
            if (Worker != null && !AppPackageListVM.UpdateViaWinget(Worker, e.Argument as System.Collections.Generic.List<AppPackageVM>))
                e.Cancel = true;
        }
        catch (ElevationDeclinedException)
        {
            // Dialog calls must run on the UI thread, so Invoke marshals them there. The
            // null-conditional call skips the update if no dialog exists.
            Dispatcher.Invoke(() => ActionDialog?.SetStatus(new ActionDialog.Status
            {
                Progress = ActionDialog.Status.ProgressType.AbortedByError,
                ErrorMessage = Properties.Resources.Elevation_Declined_Message
            }));
        }
        catch (AppPackageListVM.InstallOrUninstallException exc) when (exc.InnerException is ElevationDeclinedException)
        {
            // Reached only when the wrapped inner exception is a declined elevation. This filtered
            // catch must stay ahead of the general one below, or a declined elevation would be
            // reported as a failed update.
            Dispatcher.Invoke(() => ActionDialog?.SetStatus(new ActionDialog.Status
            {
                Progress = ActionDialog.Status.ProgressType.AbortedByError,
                ErrorMessage = Properties.Resources.Elevation_Declined_Message
            }));
        }
        catch (AppPackageListVM.InstallOrUninstallException exc)
        {
            // The message and the full exception text go to the log separately. The user sees only
            // the formatted text with the application name.
            Logging.Internals.Log?.Error("Winget update failed, error message: {0}", exc.Message);
            Logging.Internals.Log?.Error("Full Stacktrace: {0}", exc.ToString());
            string msg = string.Format(Properties.Resources.Winget_Update_Error, exc.NameOfApplication);
            Dispatcher.Invoke(() => ActionDialog?.SetStatus(new ActionDialog.Status
            {
                Progress = ActionDialog.Status.ProgressType.AbortedByError,
                ErrorMessage = msg
            }));
        }
    }

    /// <summary>
    /// Same pattern as the update worker: a false result cancels the run, and a declined elevation,
    /// whether thrown directly or wrapped, shows the elevation message.
    /// </summary>
    private void _InstallApps(object? sender, DoWorkEventArgs e)
    {
        try
        {
            // A missing worker skips the install entirely and leaves e.Cancel unset.
            if (Worker != null && !AppPackageListVM.Install(Worker, e.Argument as System.Collections.Generic.List<AppPackageVM>))
                e.Cancel = true;
        }
        catch (ElevationDeclinedException)
        {
            Dispatcher.Invoke(() => ActionDialog?.SetStatus(new ActionDialog.Status
            {
                Progress = ActionDialog.Status.ProgressType.AbortedByError,
                ErrorMessage = Properties.Resources.Elevation_Declined_Message
            }));
        }
        catch (AppPackageListVM.InstallOrUninstallException exc) when (exc.InnerException is ElevationDeclinedException)
        {
            Dispatcher.Invoke(() => ActionDialog?.SetStatus(new ActionDialog.Status
            {
                Progress = ActionDialog.Status.ProgressType.AbortedByError,
                ErrorMessage = Properties.Resources.Elevation_Declined_Message
            }));
        }
        catch (AppPackageListVM.InstallOrUninstallException exc)
        {
            Logging.Internals.Log?.Error("Uninstall failed, error message: {0}", exc.Message);
            Logging.Internals.Log?.Error("Full Stacktrace: {0}", exc.ToString());

            // The user message names the application taken from the exception.
            string msg = string.Format(Properties.Resources.Msg_Install_Error, exc.NameOfApplication);
            Dispatcher.Invoke(() => ActionDialog?.SetStatus(new ActionDialog.Status
            {
                Progress = ActionDialog.Status.ProgressType.AbortedByError,
                ErrorMessage = msg
            }));
        }
    }

    /// <summary>
    /// Works like the other worker methods but adds a detailed message for files locked by running
    /// processes.
    /// </summary>
    private void _UninstallApps(object? sender, DoWorkEventArgs e)
    {
        try
        {
            // The argument must be the UninstallRequest built in StartUninstall. Any other value
            // throws here, and the catch blocks below do not handle that exception.
            var request = (UninstallRequest)e.Argument!;
            if (Worker != null && !AppPackageListVM.Uninstall(Worker, request.RemovalType, request.Packages))
                e.Cancel = true;
        }
        catch (ElevationDeclinedException)
        {
            Dispatcher.Invoke(() => ActionDialog?.SetStatus(new ActionDialog.Status
            {
                Progress = ActionDialog.Status.ProgressType.AbortedByError,
                ErrorMessage = Properties.Resources.Elevation_Declined_Message
            }));
        }
        catch (AppPackageListVM.InstallOrUninstallException exc) when (exc.InnerException is ElevationDeclinedException)
        {
            Dispatcher.Invoke(() => ActionDialog?.SetStatus(new ActionDialog.Status
            {
                Progress = ActionDialog.Status.ProgressType.AbortedByError,
                ErrorMessage = Properties.Resources.Elevation_Declined_Message
            }));
        }
        catch (AppPackageListVM.InstallOrUninstallException exc)
        {
            Logging.Internals.Log?.Error("Uninstall failed, error message: {0}", exc.Message);
            Logging.Internals.Log?.Error("Full Stacktrace: {0}", exc.ToString());

            // The message stays empty when a locked-file exception lacks its path or its process
            // list, so the dialog then shows an empty error text.
            string msg = string.Empty;
            // For Uninstall Error
            if (exc.InnerException is FileLockedByAtLeastOneProcessException)
            {
                Logging.Internals.Log?.Debug("ex.InnerException is FileLockedByAtLeastOneProcessException");

                // The cast is safe only because the type test on the line above already matched.
                FileLockedByAtLeastOneProcessException lockedException = (FileLockedByAtLeastOneProcessException)exc.InnerException;
                // Check if all properties are set as we need them
                if (lockedException.PathOfFileLocked != null && lockedException.ProcessesLockingFile != null)
                {
                    // Now build the message that will be shown on StatusDialog
                    string fileName = lockedException.PathOfFileLocked;

                    string processMsg = string.Empty;
                    // Adds one formatted line per locking process, each ending in a newline. Two
                    // processes give two lines, each with that process's name and id.
                    foreach (Process p in lockedException.ProcessesLockingFile)
                    {
                        processMsg = processMsg + string.Format(Properties.Resources.Msg_Uninstall_Error_FileLocked_Process, p.ProcessName, p.Id) + Environment.NewLine;
                    }

                    // Format arguments are, in order: the application name, the locked file path,
                    // and the block of process lines.
                    msg = string.Format(Properties.Resources.Msg_Uninstall_Error_FileLocked, exc.NameOfApplication, fileName, processMsg);
                }
            }
            else
            {
                Logging.Internals.Log?.Debug("ex.InnerException is other exception");
                // Inner Exception is of other type
                msg = string.Format(Properties.Resources.Msg_Uninstall_Error, exc.NameOfApplication);
            }

            Logging.Internals.Log?.Debug(msg);

            Dispatcher.Invoke(() => ActionDialog?.SetStatus(new ActionDialog.Status
            {
                Progress = ActionDialog.Status.ProgressType.AbortedByError,
                ErrorMessage = msg
            }));
        }
    }

    /// <summary>
    /// Handed to the dialog as its finish callback and may be called off the UI thread, so all work
    /// is marshalled through the Dispatcher.
    /// </summary>
    private void FinishProgress()
    {
        Dispatcher.Invoke(() =>
        {
            // The single-action target is cleared before the refresh, so the rebuilt list no
            // longer carries it.
            AppPackageListVM.SingleActionTarget = null;
            RefreshMainWindow();
            // The dialog is closed only while it is still visible, so a dialog the user already
            // closed is left alone.
            if (ActionDialog is { IsVisible: true })
                ActionDialog.Close();
        });
    }

    private void RefreshMainWindow() => RefreshAppPackageList();

    #endregion

    #region Win 11/12 – area tabs

    /// <summary>
    /// Creates the three fixed area tabs in the order Apps, Updates, Cleanup. The second
    /// constructor argument is each tab's automation ID.
    /// </summary>
    private void InitAreaTabs()
    {
        _AppsAreaTab = new AreaTab(Properties.Resources.MainWindow_AreaTab_Apps, "MainWindow.AreaTabs.Apps");
        _UpdatesAreaTab = new AreaTab(Properties.Resources.MainWindow_AreaTab_Updates, "MainWindow.AreaTabs.Updates");
        _CleanupAreaTab = new AreaTab(Properties.Resources.MainWindow_AreaTab_Cleanup, "MainWindow.AreaTabs.Cleanup");
        AreaTabControl.Items.Add(_AppsAreaTab.Item);
        AreaTabControl.Items.Add(_UpdatesAreaTab.Item);
        AreaTabControl.Items.Add(_CleanupAreaTab.Item);
        // the tab widths change with the header - re-plan the compact scope row
        foreach (AreaTab area in new[] { _AppsAreaTab, _UpdatesAreaTab, _CleanupAreaTab })
            area.Item.SizeChanged += (_, _) => UpdateUserScopeCompact();
        // Count 0 sets the Updates tab's visibility from the winget setting before any data
        // arrives.
        UpdateUpdatesAreaTab(0);
        // Selecting Apps here happens with the switching guard set, so SelectionChanged does not
        // navigate during startup.
        _AreaSwitching = true;
        try { AreaTabControl.SelectedItem = _AppsAreaTab.Item; }
        finally { _AreaSwitching = false; }
    }

    /// <summary>Premium area page: inserted as the first or last tab, its page hosted over the
    /// app list; the app list returns by selecting an area tab.</summary>
    internal TabItem AddAreaPage(string automationId, string header, FrameworkElement page, bool first)
    {
        // Adds a Premium page as a tab. The page starts collapsed and becomes visible only when
        // its tab is selected.
        var area = new AreaTab(header, automationId);
        area.Item.SizeChanged += (_, _) => UpdateUserScopeCompact();
        page.Visibility = Visibility.Collapsed;
        AreaPageHost.Children.Add(page);
        _AreaPages.Add(area.Item, (area, page));
        // Inserting at index 0 puts the page tab in front of the three area tabs; otherwise it is
        // appended after them.
        if (first)
            AreaTabControl.Items.Insert(0, area.Item);
        else
            AreaTabControl.Items.Add(area.Item);
        return area.Item;
    }

    /// <summary>
    /// Selecting the tab triggers SelectionChanged, which shows the page and hides the app list.
    /// </summary>
    internal void ShowAreaPage(TabItem tab) => AreaTabControl.SelectedItem = tab;

    internal void SetAreaPageAlert(TabItem tab, bool alert, string? description = null)
    {
        // Tabs that were not added through AddAreaPage are ignored.
        if (_AreaPages.TryGetValue(tab, out var page))
            page.Area.SetAlert(alert, description);
    }

    /// <summary>Whether the app-list host is showing (as opposed to a Premium page).</summary>
    private bool IsListAreaShown => AreaTabControl.SelectedItem is not TabItem tab || !_AreaPages.ContainsKey(tab);

    /// <summary>
    /// The Apps area goes back to the remembered apps view in _AppsAreaView rather than a fixed
    /// view.
    /// </summary>
    private void ShowArea(AppArea area)
    {
        SmartView view = area switch
        {
            AppArea.Updates => SmartView.UpdatesAvailable,
            AppArea.Cleanup => SmartView.Cleanup,
            _ => _AppsAreaView
        };
        NavigateToInstalled(view, true);
    }

    /// <summary>
    /// Four views count as Cleanup and UpdatesAvailable counts as Updates. Every other view falls
    /// back to Apps.
    /// </summary>
    private static AppArea AreaOf(SmartView view) => view switch
    {
        SmartView.UpdatesAvailable => AppArea.Updates,
        SmartView.RecommendedRemoval or SmartView.Orphaned or SmartView.Defect or SmartView.Cleanup => AppArea.Cleanup,
        _ => AppArea.Apps
    };

    /// <summary>
    /// Before InitAreaTabs runs the tab is null and its count is skipped, but the cleanup bar is
    /// still refreshed.
    /// </summary>
    private void UpdateCleanupAreaTab(int count)
    {
        _CleanupAreaTab?.SetCount(count);
        UpdateCleanupAreaBar();
    }

    /// <summary>Re-plans the compact user-scope row when the area header changes its size.</summary>
    private void AreaTabControl_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateUserScopeCompact();

    /// <summary>Keeps the area page in step with its tab and the what's-new bar in place, and -
    /// when the user picks a different area tab - shows that area, so a switched filter can never
    /// leave the list empty behind an unrelated tab.</summary>
    private void AreaTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // only the area tab control's own selection drives area switching - selection changes
        // bubbling up from nested controls must not clobber it
        if (!ReferenceEquals(e.OriginalSource, AreaTabControl))
            return;
        // Selecting a Premium tab shows only its page and collapses the list. Any other tab
        // collapses every page and shows the list.
        var selected = AreaTabControl.SelectedItem as TabItem;
        FrameworkElement? pageShown = selected != null && _AreaPages.TryGetValue(selected, out var page)
            ? page.Page : null;
        foreach (var area in _AreaPages.Values)
            area.Page.Visibility = ReferenceEquals(area.Page, pageShown)
                ? Visibility.Visible : Visibility.Collapsed;
        ListAreaContent.Visibility = pageShown == null ? Visibility.Visible : Visibility.Collapsed;
        UpdateStatusBarApps();
        PlaceWhatsNewBar();
        if (selected != null)
            MarkAreaUsed(selected);
        // Navigation happens only for a user pick of a list area tab. It is skipped for Premium
        // pages, for selections made by code, and when nothing is selected.
        if (pageShown != null || _AreaSwitching || selected == null)
            return;
        // Identity checks map the selected tab to its area. Any unmatched tab counts as Apps.
        ShowArea(ReferenceEquals(selected, _UpdatesAreaTab?.Item) ? AppArea.Updates
            : ReferenceEquals(selected, _CleanupAreaTab?.Item) ? AppArea.Cleanup
            : AppArea.Apps);
    }

    /// <summary>Toolbar/chip routing follows the active area: the Apps tab shows the view chip,
    /// the Updates/Cleanup tabs carry their own context bar; the matching tab gets selected
    /// without triggering another area switch.</summary>
    private void SelectListAreaTab(AppArea area)
    {
        // Records the active area, which the Cleanup button handler and the Updates fallback read.
        _ActiveArea = area;
        AppsAreaChipHost.Visibility = area == AppArea.Apps ? Visibility.Visible : Visibility.Collapsed;
        UpdatesAreaBar.Visibility = area == AppArea.Updates ? Visibility.Visible : Visibility.Collapsed;
        CleanupAreaBar.Visibility = area == AppArea.Cleanup ? Visibility.Visible : Visibility.Collapsed;
        TabItem? tab = area switch
        {
            AppArea.Updates => _UpdatesAreaTab?.Item,
            AppArea.Cleanup => _CleanupAreaTab?.Item,
            _ => _AppsAreaTab?.Item
        };
        // Leaving an already-selected tab alone avoids a needless SelectionChanged event.
        if (tab == null || AreaTabControl.SelectedItem == tab) return;
        // The guard stops SelectionChanged from calling ShowArea again while the code moves the
        // selection.
        _AreaSwitching = true;
        try { AreaTabControl.SelectedItem = tab; }
        finally { _AreaSwitching = false; }
    }

    /// <summary>The Updates tab shows only where the winget update path is usable; otherwise it is
    /// hidden and an open Updates view falls back to the Apps area.</summary>
    private void UpdateUpdatesAreaTab(int count)
    {
        // Nothing to do before InitAreaTabs has created the tab.
        if (_UpdatesAreaTab == null) return;
        bool usable = AppConfig.WingetFeatureUsable;
        _UpdatesAreaTab.Item.Visibility = usable ? Visibility.Visible : Visibility.Collapsed;
        // A hidden tab always shows count 0, so no stale count remains when it reappears.
        _UpdatesAreaTab.SetCount(usable ? count : 0);
        UpdateUpdatesAreaBar();
        // Falls back only while the app list is shown, so an open Premium page is not replaced.
        if (!usable && _ActiveArea == AppArea.Updates && IsListAreaShown)
            ShowArea(AppArea.Apps);
    }

    /// <summary>
    /// Cycles only through visible, enabled tabs, wrapping at both ends. With three tabs, forward
    /// from index 2 goes to 0 and backwards from 0 goes to 2. With no selection (index -1), forward
    /// picks the first tab and backwards the last. With fewer than two tabs it changes nothing and
    /// returns false.
    /// </summary>
    private bool CycleAreaTab(bool backwards)
    {
        var tabs = AreaTabControl.Items.OfType<TabItem>()
            .Where(t => t.Visibility == Visibility.Visible && t.IsEnabled).ToList();
        if (tabs.Count < 2) return false;
        int index = AreaTabControl.SelectedItem is TabItem selected ? tabs.IndexOf(selected) : -1;
        int next = backwards
            ? (index <= 0 ? tabs.Count - 1 : index - 1)
            : (index + 1) % tabs.Count;
        AreaTabControl.SelectedItem = tabs[next];
        return true;
    }

    private static bool IsCtrlTab(KeyEventArgs e, out bool backwards)
    {
        // Shift is read before the key is tested, so backwards is set even when the key is not
        // Ctrl+Tab.
        backwards = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        return e.Key == Key.Tab && Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
    }

    #endregion

    #region Automation IDs

    /// <summary>Wires the stable automation IDs of the title bar parts, the search box and the
    /// view-mode selector.</summary>
    private void Init_Automation()
    {
        // Template parts are looked up by name in the window template. A part that the template
        // lacks is skipped without error.
        SetTemplatePartAutomationId("SystemMenu", "MainWindow.TitleBar.SystemMenu");
        SetTemplatePartAutomationId("PART_HELP", "MainWindow.TitleBar.Help");
        SetTemplatePartAutomationId("PART_MINIMIZE", "MainWindow.TitleBar.Minimize");
        SetTemplatePartAutomationId("PART_MAXIMIZE", "MainWindow.TitleBar.Maximize");
        SetTemplatePartAutomationId("PART_RESTORE", "MainWindow.TitleBar.Restore");
        SetTemplatePartAutomationId("PART_CLOSE", "MainWindow.TitleBar.Close");

        AutomationProperties.SetAutomationId(FilterControlOverview, "MainWindow.TitleBar.Search");
        // The reset and stop buttons are searched within the inner filter control's name scope,
        // not the window's.
        if (FilterControlOverview.FindName("InnerFilterControl") is FrameworkElement innerFilter)
        {
            SetNamedAutomationId(innerFilter, "Filter", "MainWindow.TitleBar.Search.Text");
            SetNamedAutomationId(innerFilter, "FilterReset", "MainWindow.TitleBar.Search.Reset");
            SetNamedAutomationId(innerFilter, "FilterStop", "MainWindow.TitleBar.Search.Stop");
        }

        // Every view-mode item gets an ID built from its Mode value and a name taken from its
        // Label. Items that are not ViewModeOption get null for both.
        AutomationHelper.ApplyToContainers(ViewModeComboBox,
            item => item is ViewModeOption option ? "MainWindow.Toolbar.ViewMode." + option.Mode : null,
            item => (item as ViewModeOption)?.Label);
    }

    private void SetTemplatePartAutomationId(string partName, string automationId)
    {
        if (Template?.FindName(partName, this) is DependencyObject element)
            AutomationProperties.SetAutomationId(element, automationId);
    }

    private static void SetNamedAutomationId(FrameworkElement scope, string name, string automationId)
    {
        if (scope.FindName(name) is DependencyObject element)
            AutomationProperties.SetAutomationId(element, automationId);
    }

    /// <summary>State hook for the smoke layer – <c>selected-count=N</c>, <c>view=...</c> –
    /// readable without UI navigation; it is attached to the data grid.</summary>
    private void SetAppListState(string state) =>
        AutomationHelper.SetState(InstalledAppsDataGridControl, state);

    #endregion

    #region Items / interaction

    /// <summary>Selects the apps recommended for removal; only active in the Cleanup area and
    /// while no scan is running.</summary>
    private void SelectRecommendedForRemoval_Click(object sender, RoutedEventArgs e)
    {
        // only works in the Cleanup area, so no recommendations get marked while the
        // Apps list is showing
        if (!_scanInProgress && _ActiveArea == AppArea.Cleanup)
            Menu_Edit_SelectRecommendedRemove_Click(sender, e);
    }

    /// <summary>Cleanup area bar: total size of the recommended leftovers and the state of the
    /// select-recommended button.</summary>
    private void UpdateCleanupAreaBar()
    {
        // Without a cleanup view only the size text is cleared. The button state and the summary
        // are left as they were.
        if (CleanupItemsView == null)
        {
            CleanupSizeText.Text = string.Empty;
            return;
        }
        long bytes = CleanupBytes();
        // A total of 0 bytes gives an empty size. The tooltip then becomes null and the automation
        // name an empty string.
        string size = bytes > 0 ? Converter.ConvertBytes(bytes, 2, true) ?? string.Empty : string.Empty;
        // tooltip and automation name carry the wording of the dashboard's recommended card
        string total = size.Length > 0 ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dashboard_KpiCard_Recommended_Subtitle, size) : string.Empty;
        CleanupSizeText.Text = size;
        CleanupSizeText.ToolTip = total.Length > 0 ? total : null;
        AutomationProperties.SetName(CleanupSizeText, total);
        // The button is enabled only when no scan is running and the cleanup view has at least one
        // entry.
        SelectRecommendedButton.IsEnabled = !_scanInProgress && CleanupItemsView.Count > 0;
        OnPremiumSummaryChanged();
    }

    /// <summary>Sum of the sizes of the entries in the cleanup view.</summary>
    private long CleanupBytes() =>
        CleanupItemsView?.Cast<object>().OfType<AppPackageVM>().Sum(vm => vm.TotalSize) ?? 0L;

    /// <summary>
    /// The optional list columns, paired with their View-menu item.
    /// </summary>
    private (AppColumn col, System.Windows.Controls.MenuItem menu)[] ColumnMenuItems => new (AppColumn, System.Windows.Controls.MenuItem)[]
    {
        (AppColumn.Recommendation, Menu_View_Column_Recommendation),
        (AppColumn.Publisher, Menu_View_Column_Publisher),
        (AppColumn.Size, Menu_View_Column_Size),
        (AppColumn.Status, Menu_View_Column_Status),
        (AppColumn.InstalledDate, Menu_View_Column_InstalledDate),
        (AppColumn.Version, Menu_View_Column_Version),
        (AppColumn.WingetUpdate, Menu_View_Column_WingetUpdate),
        (AppColumn.InstalledFor, Menu_View_Column_InstalledFor),
        (AppColumn.Type, Menu_View_Column_Type),
    };
    #endregion
}
