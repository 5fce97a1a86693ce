/*
 * Keeps the app list's columns, "new feature" markers, search, category tabs, forced removal and
 * window/file identification in step with the stored user settings. Column and hint choices are
 * read from AppConfig.UserSettings and written back with a save each time they change. The hint
 * code has a required order: features are registered, the stored state is restored, the hints are
 * started, and only after _FeatureHintsStarted is set do use and notice events get saved or
 * markers get touched. Search and the category tabs both narrow the same grid, and each re-applies
 * its filter through InstalledAppsAppPackageDataGrid. Identification minimizes the window, lets a
 * picker return a window handle, maps the handle to an executable and then to a loaded package.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Profiles;
using MelsaRa.AppBuster.Security;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.UI.Controls;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.WinApp;


public partial class MainWindow : IPremiumMainWindow, ISecurityMainWindow
{
    // Column state: stored column names that no longer parse are dropped from the settings and
    // saved again; then the grid and the menu follow the stored state.
    private void Init_Columns()
    {
        // A missing setting counts as no hidden columns.
        string[] hiddenStored = AppConfig.UserSettings.HiddenAppColumns ?? [];
        // Duplicates are collapsed and unknown names removed, so ["Size", "Size", "Bogus"] becomes
        // ["Size"] if only Size parses.
        string[] hidden = [.. hiddenStored
            .Distinct(StringComparer.Ordinal)
            .Where(k => Enum.TryParse(k, out AppColumn _))];

        // A save happens only when cleaning removed something; in the example above the length
        // goes from 3 to 1.
        if (hidden.Length != hiddenStored.Length)
        {
            AppConfig.UserSettings.HiddenAppColumns = hidden;
            AppConfig.Save();
        }

        // A column the grid does not offer gets no menu entry either.
        foreach ((AppColumn column, System.Windows.Controls.MenuItem item) in ColumnMenuItems)
            if (!InstalledAppsDataGridControl.IsColumnAvailable(column))
                item.Visibility = Visibility.Collapsed;

        // Visibility is applied before the checks are synced, and both read the cleaned list just
        // stored.
        ApplyColumnVisibility();
        SyncColumnMenuChecks();
    }

    /// <summary>
    /// Names are compared as the enum member names that Menu_View_Column_Click stores.
    /// </summary>
    private bool IsColumnHidden(AppColumn col) =>
        AppConfig.UserSettings.HiddenAppColumns is { } hidden && hidden.Contains(col.ToString());

    private void ApplyColumnVisibility()
    {
        // Only the Details view reads columns: elsewhere the grid shows none of the toggleable
        // ones, and the settings are kept for whenever Details comes back.
        bool detailsView = AppConfig.UserSettings.AppListViewMode == AppListViewMode.Details;

        // Only the toggleable columns change.
        foreach (AppColumn col in AppPackageDataGridControl.ToggleableColumns)
            InstalledAppsDataGridControl.SetColumnVisible(col, detailsView && !IsColumnHidden(col));
    }

    /// <summary>
    /// A checked entry means a shown column, so an entry's check is the reverse of the stored
    /// hidden flag.
    /// </summary>
    private void SyncColumnMenuChecks()
    {
        foreach ((AppColumn col, System.Windows.Controls.MenuItem item) in ColumnMenuItems)
            item.IsChecked = !IsColumnHidden(col);
    }

    private void Menu_View_Column_Click(object sender, RoutedEventArgs e)
    {
        // The entry's Tag must hold an AppColumn name; anything else leaves the settings
        // untouched.
        if (sender is not System.Windows.Controls.MenuItem item
            || item.Tag is not string tag
            || !Enum.TryParse(tag, out AppColumn col))
        {
            return;
        }

        // The entry's check state after the click decides: checked shows the column, unchecked
        // hides it.
        bool show = item.IsChecked;
        string key = col.ToString();
        // The key is removed first and added back only when hiding, so repeated clicks never store
        // it twice.
        string[] hidden = [.. (AppConfig.UserSettings.HiddenAppColumns ?? [])
            .Where(k => k != key)];
        if (!show)
            hidden = [.. hidden, key];
        AppConfig.UserSettings.HiddenAppColumns = hidden;
        AppConfig.Save();

        ApplyColumnVisibility();

        // The presented app info follows the changed columns.
        this.AppPackageListVM.RefreshAppInfoPresentation();
    }

    // The feature version: major, minor and build of this assembly.
    private static Version CurrentFeatureVersion()
    {
        // An assembly without a version is treated as 0.0.
        Version asm = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0);
        return new Version(asm.Major, asm.Minor, Math.Max(asm.Build, 0));
    }

    /// <summary>
    /// Links a menu entry's AutomationId to a hint key and adds the hint to the catalogue.
    /// </summary>
    internal void AddFeatureHint(string key, Version introducedIn, string entryAutomationId)
    {
        // A second registration under the same AutomationId replaces the key linked to that entry.
        _FeatureHintEntries[entryAutomationId] = key;

        // During Init_FeatureHints nothing is saved yet; a hint added after start is saved right
        // away when the catalogue reports it as new.
        if (_FeatureHints.Add(new FeatureHint(key, introducedIn)) && _FeatureHintsStarted)
            SaveFeatureHintState();
        // Before the hints have started this returns at once.
        UpdateFeatureHintMarks();
    }

    // Starts after every feature has been registered: from then on the what's new bar and the
    // "new" markers can be offered.
    private void Init_FeatureHints()
    {
        // The catalogue: every feature the user may not have noticed. Later releases add theirs
        // right below, with the version of the release that introduced the feature.
        AddFeatureHint(HintIdentify, Version40, "MainWindow.Menu.Actions.Identify");
        // Each of these entries is linked by the AutomationId of its menu entry, which
        // MainMenu_EntryClickedForHints and OnMenuOpenedForHints look up.
        AddFeatureHint(HintForcedUninstall, Version40, "MainWindow.Menu.Actions.ForcedUninstall");
        AddFeatureHint(HintRecordInstall, Version40, "MainWindow.Menu.Actions.RecordInstall");
        AddFeatureHint(HintInstallLogs, Version40, "MainWindow.Menu.File.InstallLogs");
        // Runs after the catalogue is complete and before the stored state is restored.
        Init_WhatsNew();

        // Restore and catch up: a first run, anything introduced since the last visit is announced
        // at the next start, anything removed quietly stops being counted.
        UserSettings settings = AppConfig.UserSettings;
        // The stored state is copied into the live state; null lists add nothing.
        FeatureHintState state = _FeatureHints.State;
        state.LastSeenVersion = settings.LastSeenVersion;
        state.SinceUtc = settings.FeatureHintsSinceUtc;
        state.Seen.UnionWith(settings.SeenFeatureHints ?? []);
        state.Noticed.UnionWith(settings.NoticedFeatureHints ?? []);
        // Runs after the restore, so it sees the stored Seen and Noticed sets.
        Init_IdentifyHints();

        // Enabled is set before Start, so Start runs under the current switch and policy.
        UpdateFeatureHintsEnabled();
        // Start receives the first-run flag and saves only when it reports a change.
        if (_FeatureHints.Start(AppConfig.IsFirstRun))
            SaveFeatureHintState();
        // From here on, use, notice and marker updates take effect.
        _FeatureHintsStarted = true;

        // Logs whether hints are on, off by the user or off by policy, the last seen version, and
        // the keys the catalogue counts as new.
        Logging.Internals.Log?.Info(
            "Feature hints: {0}, version {1}, new: {2}",
            _FeatureHints.Enabled ? "on" : FeatureHintPolicy.IsTurnedOff() ? "off by policy" : "off",
            state.LastSeenVersion, string.Join(", ", _FeatureHints.Catalog
                .Where(h => _FeatureHints.IsNew(h.Key)).Select(h => h.Key)));

        // One handler for the whole menu, also for clicks already handled, instead of one per
        // catalogue entry.
        MainMenu.AddHandler(System.Windows.Controls.MenuItem.ClickEvent,
                            new RoutedEventHandler(MainMenu_EntryClickedForHints), true);

        // The markers come from the state just restored.
        UpdateFeatureHintMarks();
    }

    // The per-user switch and the policy both keep the hints from running; the session's state is
    // left as it is, so the marker situation is not cleared behind the policy's back.
    private void UpdateFeatureHintsEnabled() =>
        _FeatureHints.Enabled = AppConfig.UserSettings.ShowFeatureHints
            && !FeatureHintPolicy.IsTurnedOff();

    // Only the visible marker and what's-new reactions follow the switch. What a user reads or
    // notices is recorded regardless (and applies when the switch comes back), so nobody who
    // switched the hints off later gets welcomed with leftovers from the time they were still on.
    private void OnFeatureHintSettingChanged()
    {
        // Enabled is recomputed first, so the marker update and the check below both see the new
        // value.
        UpdateFeatureHintsEnabled();
        UpdateFeatureHintMarks();
        if (!_FeatureHints.Enabled)
        {
            CloseWhatsNewBar();
            CloseIdentifyTipForGood();
        }
    }

    /// <summary>
    /// Copies the live hint state into the user settings and writes them.
    /// </summary>
    private void SaveFeatureHintState()
    {
        UserSettings settings = AppConfig.UserSettings;
        FeatureHintState state = _FeatureHints.State;
        settings.LastSeenVersion = state.LastSeenVersion;
        settings.FeatureHintsSinceUtc = state.SinceUtc;

        // Sorted, so the stored value stays the same from run to run.
        settings.SeenFeatureHints = state.Seen.OrderBy(k => k, StringComparer.Ordinal).ToArray();
        settings.NoticedFeatureHints = state.Noticed.OrderBy(k => k, StringComparer.Ordinal).ToArray();

        AppConfig.SaveUserSettings();
    }

    // Counted as used, once the hints are running.
    internal void MarkFeatureUsed(string key)
    {
        // Nothing is saved and no marker changes unless MarkUsed reports a change.
        if (_FeatureHintsStarted && _FeatureHints.MarkUsed(key))
        {
            SaveFeatureHintState();
            UpdateFeatureHintMarks();
        }
    }

    // A menu entry was clicked (MenuItem.Click bubbling up through the menu): its feature counts
    // as used. Only the clicked entry itself, not the submenus the click bubbles through.
    private void MainMenu_EntryClickedForHints(object sender, RoutedEventArgs e)
    {
        // OriginalSource is the entry actually clicked, so parent menus the event passes through
        // are not looked up.
        if (e.OriginalSource is System.Windows.Controls.MenuItem entry
            && _FeatureHintEntries.TryGetValue(AutomationProperties.GetAutomationId(entry), out string? key))
        {
            MarkFeatureUsed(key);
        }
    }

    // Switching to an area counts the area's menu entry as used. The entry's AutomationId is
    // AreaMenuEntryIdPrefix followed by the last part of the tab's.
    private void MarkAreaUsed(System.Windows.Controls.TabItem tab)
    {
        // For a tab id "MainWindow.Tabs.Updates" the menu id is AreaMenuEntryIdPrefix + "Updates";
        // an id without a dot is used whole, as LastIndexOf gives -1 and the slice starts at 0.
        string tabId = AutomationProperties.GetAutomationId(tab);
        string menuId = AreaMenuEntryIdPrefix + tabId[(tabId.LastIndexOf('.') + 1)..];
        // A tab with no registered menu entry is ignored.
        if (_FeatureHintEntries.TryGetValue(menuId, out string? key))
            MarkFeatureUsed(key);
    }

    // The entries of a menu count as noticed when that menu is opened: not used, just noticed.
    private void OnMenuOpenedForHints(System.Windows.Controls.MenuItem menu)
    {
        // Opening a menu before the hints have started records nothing.
        if (!_FeatureHintsStarted)
            return;

        // Every registered entry whose first three id parts equal the opened menu's id is counted
        // as noticed.
        string menuId = AutomationProperties.GetAutomationId(menu);
        bool changed = _FeatureHints.MarkNoticed(_FeatureHintEntries
            .Where(p => MenuIdOf(p.Key) == menuId).Select(p => p.Value));
        // Saved only on a change, but the markers are refreshed on each opening.
        if (changed)
            SaveFeatureHintState();
        UpdateFeatureHintMarks();
    }

    // Sets the markers of every catalogue entry and of the top-level menus; ShowFeatureHintMarks
    // keeps them all off.
    private void UpdateFeatureHintMarks()
    {
        // Markers are left alone until Init_FeatureHints has started the hints.
        if (!_FeatureHintsStarted)
            return;

        // Walks each top-level menu and every nested entry under it.
        foreach (var menu in MainMenu.Items.OfType<System.Windows.Controls.MenuItem>())
        {
            bool hasNewEntries = false;
            foreach (var entry in MenuEntries(menu))
                if (_FeatureHintEntries.TryGetValue(AutomationProperties.GetAutomationId(entry), out string? key))
                {
                    bool isNew = ShowFeatureHintMarks && _FeatureHints.IsNew(key);
                    SetFeatureHintMark(entry, isNew);
                    if (isNew && !_FeatureHints.State.Noticed.Contains(key))
                        hasNewEntries = true;
                }

            // The top-level menu's flag shows whether it holds new entries not yet noticed.
            FeatureHintMarks.SetHasNewEntries(menu, hasNewEntries);
        }
    }

    // The header template is swapped only for the markers that need it: an untouched header is
    // not swapped (FeatureHintHeaderTemplate, see MainWindow.xaml).
    private void SetFeatureHintMark(System.Windows.Controls.MenuItem entry, bool isNew)
    {
        // The template is set at most once and is not removed when the marker is cleared.
        if (isNew && entry.HeaderTemplate == null)
            entry.HeaderTemplate = (DataTemplate)FindResource("FeatureHintHeaderTemplate");

        // The attached IsNew flag drives the chip that the header template shows.
        FeatureHintMarks.SetIsNew(entry, isNew);

        // The automation peer, too: the chip is invisible to screen readers.
        AutomationProperties.SetItemStatus(entry, isNew ? Properties.Resources.MainWindow_Chip_New : string.Empty);
    }

    // All the entries a menu contains, nested submenus included.
    private static IEnumerable<System.Windows.Controls.MenuItem> MenuEntries(
        System.Windows.Controls.MenuItem menu)
    {
        // Depth first: each entry is yielded before the entries of its own submenu.
        foreach (var entry in menu.Items.OfType<System.Windows.Controls.MenuItem>())
        {
            yield return entry;
            foreach (var nested in MenuEntries(entry))
                yield return nested;
        }
    }

    // The top-level menu an entry belongs to: the first three parts of its AutomationId.
    private static string MenuIdOf(string entryAutomationId)
    {
        // "MainWindow.Menu.Actions.Identify" gives "MainWindow.Menu.Actions"; an id with fewer
        // than three parts is returned as it is.
        string[] parts = entryAutomationId.Split('.');
        return parts.Length < 3 ? entryAutomationId : string.Join(".", parts.Take(3));
    }

    /// <summary>
    /// Looks up PART_FILTER in the window's template on first use and caches it; it stays null
    /// until the template provides the part.
    /// </summary>
    private TitleBarFilterControl? FilterControlOverview
    {
        get
        {
            _FilterControlOverview ??= 
                (TitleBarFilterControl?)Template.FindName("PART_FILTER", this);
            
            return _FilterControlOverview;
        }
    }

    private void Init_FilterControl()
    {
        // The "!" requires the template to be applied by the time this runs.
        FilterControlOverview!.AutoFireMilliseconds = 1000;
        
        _FilterControlOverview!.ApplyFilter += (s, e) =>
        {
            // Each ApplyFilter event runs the search with the control's current text.
            ApplySearch(FilterControlOverview.FilterText!);
        };
    }

    private void ApplySearch(string filterText)
    {
        // A null text changes nothing, not even the no-apps hint.
        if (filterText != null)
        {
            // The filter is stored and handed to the VM before any view is chosen, so the result
            // checks below count filtered rows.
            Filter = filterText;
            // Drive the VM directly instead of relying on PropertyChanged.
            this.AppPackageListVM.SetFilter(Filter);

            // An empty text clears the filter but stays on the current view.
            if (!string.IsNullOrEmpty(Filter))
            {
                // Updates keep the search only while the updates list has at least one match.
                bool applyToUpdates = IsListAreaShown
                    && _ActiveArea == AppArea.Updates
                    && (UpdatesAvailableItemsView?.Count ?? 0) > 0;
                bool applyToCurrent = IsListAreaShown
                    && _ActiveArea == AppArea.Apps
                    && ActiveViewHasItems();

                // 1. The updates, while they are shown and have a result.
                // 2. The software view that is shown, while it has a result.
                // 3. The first smart view with a result.
                // 4. All, when nothing matches and the software area is not shown already.
                SmartView? target = applyToUpdates ? SmartView.UpdatesAvailable
                    : applyToCurrent ? _AppsAreaView
                    : FindFirstSmartViewWithResults();
                // For example, searching in Software with no match there, but with matches in
                // Hidden, switches to Hidden; with no match anywhere while Software is shown, the
                // view stays.
                if (target is not null)
                    NavigateToInstalled(target.Value, true);
                else if (!IsListAreaShown || _ActiveArea != AppArea.Apps)
                    NavigateToInstalled(SmartView.All, true);
            }
            // The hint is refreshed for both empty and non-empty search text.
            UpdateNoAppsHint();
        }
    }

    // The search text of the title bar, else the applied filter; null when blank.
    private string? CurrentSearchText()
    {
        // The title bar text wins over Filter; "  foo " gives "foo", and whitespace alone gives
        // null.
        string text = _FilterControlOverview?.FilterText ?? Filter ?? string.Empty;
        string trimmed = text.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    // Whether the active catalogue view shows a row at all (filter included). The surface's item
    // filter decides; without one the answer is no.
    private bool ActiveViewHasItems()
    {
        // The grid's own row test is used, so the answer matches what the grid would show.
        Func<object, bool>? shown = InstalledAppsAppPackageDataGrid.FilterItemCallback;
        return shown is not null && this.AppPackageListVM.Any(item => shown(item));
    }

    private SmartView? FindFirstSmartViewWithResults()
    {
        // The order is the priority: All comes first, so whenever All has a match it wins over the
        // narrower views.
        foreach ((SmartView view, var items) in new[]
        {
            (SmartView.All, InstalledItemsView),
            (SmartView.NewlyDiscovered, NewlyDiscoveredItemsView),
            (SmartView.Hidden, HiddenItemsView),
            (SmartView.UpdatesAvailable, UpdatesAvailableItemsView),
            (SmartView.Orphaned, OrphanedItemsView),
            (SmartView.Defect, DefectAppsItemsView),
            (SmartView.System, SystemItemsView),
            (SmartView.Framework, FrameworkItemsView),
        })
        {
            // A view that has not been created counts as empty.
            if ((items?.Count ?? 0) > 0)
                return view;
        }

        return null;
    }

    // The forced uninstall hint, with the restore point sentence a premium may replace.
    private string ForcedUninstallHint()
    {
        // The restore point sentence is passed as the format argument of the hint text.
        string sentence = Properties.Resources.ActionDialog_Forced_RestorePoint;
        OnPremiumForcedUninstallSafety(ref sentence);
        return string.Format(CultureInfo.CurrentCulture, Properties.Resources.ActionDialog_Forced_Hint, sentence);
    }

    private void OnPremiumForcedUninstallSafety(ref string sentence)
    {
        // The sentence is replaced only when premium is loaded and supplies a non-null text.
        if (_Premium is not null
            && PremiumMainWindow.ForcedUninstallSafety is { } custom)
            sentence = custom;
    }

    // The uninstall window offers the guided removal after a failed uninstall, and does it after
    // the window has closed.
    private void OpenForcedUninstallFor(string appName)
    {
        // BeginInvoke queues the call, so it runs after the current handler has returned instead
        // of inside it.
        Logging.Internals.Log?.Info("Forced uninstall offered after a failed uninstall: {0}", appName);
        Dispatcher.BeginInvoke(() => ShowForcedUninstall(appName));
    }

    private void ForcedUninstallApp_Click(object sender, RoutedEventArgs e)
    {
        // No target, or a scan in progress, makes the click do nothing.
        AppPackageVM? target = ActionTargetFrom(sender);
        if (target is null || _scanInProgress)
            return;

        // Opens the forced uninstall for the program picked in the list.
        ShowForcedUninstall(target.DisplayName);
    }

    // An App is in view when the active view and the active category (the GroupBy tabs) both show
    // it: the two filter axes stay independent.
    private bool MatchesActiveGroupTab(AppPackageVM package)
        => _activeGroupTypeFilter is null || package.ComponentTypeText == _activeGroupTypeFilter;

    // Turns the category tabs on and off with GroupByCategory, and derives them from what is loaded.
    private void UpdateGroupByTypeTabs()
    {
        // When grouping is off, the tabs are cleared and hidden, and a category filter still set
        // is dropped.
        bool grouped = AppConfig.UserSettings.GroupByCategory;
        if (!grouped)
        {
            // The flag keeps the selection handler from acting on the selection change that Clear
            // causes.
            _updatingGroupTabs = true;
            try
            {
                GroupByTypeTabControl.Items.Clear();
            }
            finally
            {
                _updatingGroupTabs = false;
            }

            GroupByTypeTabControl.Visibility = Visibility.Collapsed;
            // The grid is refiltered only if a category filter was actually active.
            if (_activeGroupTypeFilter != null)
            {
                _activeGroupTypeFilter = null;
                RefreshGroupTabFilter();
            }
            return;
        }

        // The tabs follow the active view: one tab per component type in it.
        Func<AppPackageVM, bool> inView =
            _activeCategoryPredicate ?? InstalledAppsAppPackageDataGrid.ComponentItemFilter;
        // A package with a null name passes the name test, since null != false.
        var groups = this.AppPackageListVM
            .Where(x => inView(x) && x.Name?.Contains(Filter, StringComparison.InvariantCultureIgnoreCase) != false)
            .GroupBy(x => x.ComponentTypeText)
            .Select(g => new
            {
                Text = g.Key ?? string.Empty,
                Count = g.Count(),
                Order = g.Min(x => (long)x.ComponentType)
            })
            .OrderBy(x => x.Order)
            .ToList();

        string? previousFilter = _activeGroupTypeFilter;
        // FindIndex gives -1 when the previous category is gone or none was set.
        int selectedIndex = groups.FindIndex(g => g.Text == previousFilter);
        if (selectedIndex < 0 && groups.Count > 0)
            selectedIndex = 0; // if what was selected is gone, the first tab is selected

        // The selection handler must not fire while the tabs are rebuilt.
        _updatingGroupTabs = true;
        try
        {
            GroupByTypeTabControl.Items.Clear();
            foreach (var group in groups)
            {
                var tab = new System.Windows.Controls.TabItem();
                // The header shows the label and the count, such as "Drivers (12)" for twelve
                // packages.
                tab.Header = string.Format("{0} ({1})", group.Text, group.Count);
                tab.Tag = group.Text; // the raw key: the tab's group label is localized, the filter is not
                tab.Style = (Style)FindResource("DefaultTabItemStyle");

                // Named after the component type (enum member names); ", " of combined types
                // becomes "+".
                string storageName =
                    ((MelsaRa.AppBuster.LibEngine.App.ComponentType)(int)group.Order).ToString().Replace(", ", "+");
                AutomationProperties.SetAutomationId(tab, "MainWindow.GroupTabs." + storageName);

                GroupByTypeTabControl.Items.Add(tab);
            }

            // Set inside the guarded block, so the handler does not apply the selection early.
            GroupByTypeTabControl.SelectedIndex = selectedIndex;
        }
        finally
        {
            _updatingGroupTabs = false;
        }

        // With no groups the tab strip is hidden and selectedIndex stays -1.
        GroupByTypeTabControl.Visibility = groups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The filter is applied once, from the final selection: a freshly selected tab filters on
        // its group, no tab at all shows everything.
        string? newFilter = selectedIndex >= 0 ? groups[selectedIndex].Text : null;
        if (newFilter != _activeGroupTypeFilter)
        {
            _activeGroupTypeFilter = newFilter;
            RefreshGroupTabFilter();
        }
    }

    private void GroupByTypeTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The inner horizontal scroll bar bubbles the event up too: only tab selections count.
        if (_updatingGroupTabs || !ReferenceEquals(e.OriginalSource, GroupByTypeTabControl))
            return;

        // The Tag holds the raw group key, which is what MatchesActiveGroupTab compares.
        _activeGroupTypeFilter = (GroupByTypeTabControl.SelectedItem as System.Windows.Controls.TabItem)?.Tag as string;
        RefreshGroupTabFilter();
    }

    private void RefreshGroupTabFilter()
        => InstalledAppsAppPackageDataGrid.RefreshFilter();

    // Files dropped on the window are identified as well.
    private void Init_Identify()
    {
        // Drag and drop is enabled on the whole window and handled by the three handlers below.
        AllowDrop = true;
        DragOver += MainWindow_DragOver;
        DragLeave += MainWindow_DragLeave;
        Drop += MainWindow_Drop;
    }

    private void Identify_Click(object sender, RoutedEventArgs e) => StartIdentify();

    private void StartIdentify()
    {
        // A second request while the picker exists is ignored.
        if (_Picker is not null)
            return; // already picking

        MarkFeatureUsed(HintIdentify);

        // A minimized window is remembered as Normal, so it comes back visible once picking ends.
        _StateBeforePicking = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;
        WindowState = WindowState.Minimized; // out of the way of the windows to be identified

        // Give the minimize a moment before the crosshair starts.
        var delay = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        delay.Tick += (_, _) =>
        {
            delay.Stop();
            _Picker = new UI.Identify.WindowPicker(Properties.Resources.Identify_Hint);
            // Finished brings the result back to OnWindowPicked.
            _Picker.Finished += OnWindowPicked;
            _Picker.Start();
        };
        delay.Start();
    }

    private void OnWindowPicked(IntPtr hwnd)
    {
        // The picker is cleared first, so a new identification can start even when this one ends
        // early.
        _Picker = null;
        WindowState = _StateBeforePicking;
        Activate();

        // A zero handle means picking was cancelled; the window is restored but nothing is
        // reported.
        if (hwnd == IntPtr.Zero)
            return; // the user left with Esc / right click

        // The desktop and the taskbar do not count as a program: say so instead of reporting the
        // process of the shell window.
        if (LibEngine.Forced.WindowIdentifier.IsShellWindow(hwnd))
        {
            // The shell is reported with the fixed name "Windows" in place of a file name.
            ShowIdentifyMessage(string.Format(CultureInfo.CurrentCulture,
                                              Properties.Resources.Identify_Windows, "Windows"));
            return;
        }

        string? executable = LibEngine.Forced.WindowIdentifier.ExecutableOf(hwnd);
        if (string.IsNullOrEmpty(executable))
        {
            // Logs the window handle and process id when the executable path cannot be read.
            Logging.Internals.Log?.Info("Crosshair: the program of window {0} (process {1}) could not be read.",
                                        hwnd, LibEngine.Forced.WindowIdentifier.ProcessIdOf(hwnd));
            ShowIdentifyMessage(Properties.Resources.Identify_Unknown);
            return;
        }

        // From here the window's executable takes the same path as any other file.
        IdentifyFile(executable);
    }

    // The file says where it is, the package its program came with says which App that is.
    private void IdentifyFile(string file)
    {
        // The locations of every loaded package.
        var apps = new List<LibEngine.Forced.LocatableApp>();
        // Packages without a model are skipped; each remaining one is passed in with its locations
        // and with the VM itself for the way back.
        foreach (AppPackageVM package in AppPackageListVM)
        {
            var app = package.AppPackageModel;
            if (app is not null)
                apps.Add(new LibEngine.Forced.LocatableApp(package, LibEngine.Forced.ProgramLocator.LocationsOf(app)));
        }

        // The library decides which App the file belongs to.
        LibEngine.Forced.ProgramLocation located = LibEngine.Forced.ProgramLocator.Locate(file, apps);
        // The result kind is logged for every file.
        Logging.Internals.Log?.Info("Crosshair: {0} -> {1}.", file, located.Kind);

        switch (located.Kind)
        {
            case LibEngine.Forced.ProgramLocationKind.App:
            {
                // Tag returns the VM that was passed in when the LocatableApp was built.
                ShowAppInList((AppPackageVM)located.App!.Tag);
                break;
            }
            case LibEngine.Forced.ProgramLocationKind.NotApp:
                // Only the file name of the executable is shown, not its full path.
                ShowIdentifyMessage(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Identify_Windows,
                                                  Path.GetFileName(located.Executable)));
                break;
            case LibEngine.Forced.ProgramLocationKind.FolderLeft:
                // A folder left behind opens the forced uninstall for that folder's path.
                ShowForcedUninstall(located.Folder!);
                break;
            default:
                // Any other result is reported as unknown.
                ShowIdentifyMessage(Properties.Resources.Identify_Unknown);
                break;
        }
    }
}
