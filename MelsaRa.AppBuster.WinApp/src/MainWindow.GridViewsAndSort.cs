/*
 * Builds the filtered views behind the main app list, switches between smart views, keeps the sort
 * choice and its direction, and shows the bar for acting on several selected apps.
 * InitCategoryGrids wires the grid events once, creates one ListCollectionView per category over
 * the shared AppPackageListVM collection, and then applies the All view. ApplySmartView picks one
 * of those views and a category predicate, records them as the active state, and installs a grid
 * filter callback that also checks the active group tab. Sorting is held as a selected SortOption
 * plus a _sortReversed flag, and header clicks and the sort menu both update it. UpdateBatchBar
 * swaps the filter/sort panel for the batch bar whenever anything is selected, then compacts the
 * bar until it fits.
 */
using Microsoft.Win32;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Security;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Install;
using MelsaRa.Shared.Lib.Products;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Shell;
using System.Windows.Threading;

namespace MelsaRa.AppBuster.WinApp;

public partial class MainWindow : Window, IPremiumMainWindow, ISecurityMainWindow
{
    #region Grid Filters and Categories

    private void InitCategoryGrids()
    {
        // These five flags are set to true on every run, overwriting whatever the stored user
        // settings held.
        AppConfig.UserSettings.ShowDesktopApps = true;
        AppConfig.UserSettings.ShowWindowsApps = true;
        AppConfig.UserSettings.ShowHiddenApps = true;
        AppConfig.UserSettings.ShowOrphanedApps = true;
        AppConfig.UserSettings.ShowOrphanedDesktopApps = true;

        InitializeCategoryGridEvents();

        // Each call creates its own ListCollectionView over the same AppPackageListVM collection,
        // so each category has an independent filter. The views must exist before ApplySmartView
        // runs, because it hands one of them to the grid as ItemsSource.
        InstalledItemsView = CreateCategoryView(IsInstalledCategory);
        HiddenItemsView = CreateCategoryView(IsAvailableForInstallCategory);
        NewlyDiscoveredItemsView = CreateCategoryView(IsNewlyDiscoveredCategory);
        UpdatesAvailableItemsView = CreateCategoryView(IsUpdateAvailableCategory);
        CleanupItemsView = CreateCategoryView(IsCleanupCategory);
        OrphanedItemsView = CreateCategoryView(IsOrphanedCategory);
        DefectAppsItemsView = CreateCategoryView(IsDefectCategory);
        SystemItemsView = CreateCategoryView(IsSystemCategory);
        FrameworkItemsView = CreateCategoryView(IsFrameworkCategory);

        ApplySmartView(SmartView.All);
        ConfigureChipVisibility();
        UpdateCategoryViews();
    }

    private void ConfigureChipVisibility()
    {
        // Only the chips are hidden. The views still exist, and ApplySmartView still handles these
        // three cases if they are requested.
        AppsFilter.SetViewAvailable(SmartView.UpdatesAvailable, available: false);
        AppsFilter.SetViewAvailable(SmartView.System, available: false);
        AppsFilter.SetViewAvailable(SmartView.Framework, available: false);

        // The toggle reads its state from ShowSystemApps. When toggled, it sets the menu item's
        // check and calls the menu click handler with the menu item as sender, so the chip and the
        // menu run through one handler.
        AppsFilter.AddToggle(
            Properties.Resources.Menu_View_ShowSystemFrameworkApps,
            "MainWindow.AppsFilter.ShowSystemFrameworkApps",
            () => AppConfig.UserSettings.ShowSystemApps,
            isChecked =>
            {
                Menu_View_ShowSystemFrameworkApps.IsChecked = isChecked;
                Menu_View_ShowSystemFrameworkApps_Click(Menu_View_ShowSystemFrameworkApps, new RoutedEventArgs());
            });
    }

    private void ApplySmartView(SmartView view)
    {
        Func<AppPackageVM, bool> category;
        ListCollectionView sourceView;

        // Every case sets both list flags, a source view and a predicate. RecommendedRemoval and
        // RecentlyInstalled share InstalledItemsView and IsInstalledCategory and differ only in
        // which flag is true.
        switch (view)
        {
            case SmartView.RecommendedRemoval:
                ShowRecentlyInstalledOnly = false;
                ShowOnlyAppsWithRecommendation = true;
                sourceView = InstalledItemsView;
                category = IsInstalledCategory;
                break;
            case SmartView.RecentlyInstalled:
                ShowOnlyAppsWithRecommendation = false;
                ShowRecentlyInstalledOnly = true;
                sourceView = InstalledItemsView;
                category = IsInstalledCategory;
                break;
            case SmartView.NewlyDiscovered:
                ShowOnlyAppsWithRecommendation = false;
                ShowRecentlyInstalledOnly = false;
                sourceView = NewlyDiscoveredItemsView;
                category = IsNewlyDiscoveredCategory;
                break;
            case SmartView.Hidden:
                ShowOnlyAppsWithRecommendation = false;
                ShowRecentlyInstalledOnly = false;
                sourceView = HiddenItemsView;
                category = IsAvailableForInstallCategory;
                break;
            case SmartView.UpdatesAvailable:
                ShowOnlyAppsWithRecommendation = false;
                ShowRecentlyInstalledOnly = false;
                sourceView = UpdatesAvailableItemsView;
                category = IsUpdateAvailableCategory;
                break;
            case SmartView.Orphaned:
                ShowOnlyAppsWithRecommendation = false;
                ShowRecentlyInstalledOnly = false;
                sourceView = OrphanedItemsView;
                category = IsOrphanedCategory;
                break;
            case SmartView.Defect:
                ShowOnlyAppsWithRecommendation = false;
                ShowRecentlyInstalledOnly = false;
                sourceView = DefectAppsItemsView;
                category = IsDefectCategory;
                break;
            case SmartView.System:
                ShowOnlyAppsWithRecommendation = false;
                ShowRecentlyInstalledOnly = false;
                sourceView = SystemItemsView;
                category = IsSystemCategory;
                break;
            case SmartView.Framework:
                ShowOnlyAppsWithRecommendation = false;
                ShowRecentlyInstalledOnly = false;
                sourceView = FrameworkItemsView;
                category = IsFrameworkCategory;
                break;
            case SmartView.Cleanup:
                ShowOnlyAppsWithRecommendation = false;
                ShowRecentlyInstalledOnly = false;
                sourceView = CleanupItemsView;
                category = IsCleanupCategory;
                break;
            case SmartView.Desktop:
            case SmartView.Windows:
                ShowOnlyAppsWithRecommendation = false;
                ShowRecentlyInstalledOnly = false;
                sourceView = InstalledItemsView;
                // The chosen kind is captured by the lambda. For example, SmartView.Windows yields
                // MSIX, so an installed app whose ComponentType is PE_DesktopApp fails the
                // predicate.
                ComponentType kind = view == SmartView.Desktop ? ComponentType.PE_DesktopApp : ComponentType.MSIX;
                category = vm => IsInstalledCategory(vm) && vm.ComponentType == kind;
                break;
            case SmartView.Extension:
                ShowOnlyAppsWithRecommendation = false;
                ShowRecentlyInstalledOnly = false;
                sourceView = InstalledItemsView;
                // The filter is copied into a local when the view is applied. A later change to
                // _ExtensionViewFilter takes effect only when ApplySmartView runs again, and while
                // it is null the Extension view shows no items.
                Func<AppPackage, bool>? extensionPredicate = _ExtensionViewFilter;
                category = vm => IsInstalledCategory(vm)
                    && extensionPredicate is not null
                    && vm.AppPackageModel is AppPackage pkg
                    && extensionPredicate(pkg);
                break;
            case SmartView.All:
            default:
                ShowOnlyAppsWithRecommendation = false;
                ShowRecentlyInstalledOnly = false;
                sourceView = InstalledItemsView;
                category = IsInstalledCategory;
                break;
        }

        _activeSmartView = view;
        _activeCategoryPredicate = category;

        // The grid callback repeats the hidden and category checks of the source view's own Filter
        // and adds MatchesActiveGroupTab. It closes over the same local predicate that is stored
        // above, and it is assigned before the refresh below so the refresh uses it.
        InstalledAppsAppPackageDataGrid.FilterItemCallback = item =>
            item is AppPackageVM vm
            && !vm.IsHidden
            && category(vm)
            && MatchesActiveGroupTab(vm);

        // ItemsSource is reassigned only when the view actually changes. Switching between views
        // that share InstalledItemsView, such as All and Desktop, keeps the grid's current source.
        if (sourceView is not null
            && !ReferenceEquals(InstalledAppsAppPackageDataGrid.ItemsSource, sourceView))
        {
            InstalledAppsAppPackageDataGrid.ItemsSource = sourceView;
        }
        // Refresh re-runs the collection view's Filter, then RefreshFilter re-applies the grid
        // callback, so both predicates see the new category.
        sourceView?.Refresh();
        InstalledAppsAppPackageDataGrid.RefreshFilter();

        // A view whose AreaOf is the default value drives the menu checks itself; any other view
        // checks the menu using _AppsAreaView instead.
        var effective = AreaOf(view) == default ? view : _AppsAreaView;
        UpdateSmartViewMenuChecks(effective);
        UpdateStatusBarApps();
        UpdateGroupByTypeTabs();
    }

    /// <summary>
    /// Only six views have menu items. For any other view, such as Orphaned, all six end up
    /// unchecked.
    /// </summary>
    private void UpdateSmartViewMenuChecks(SmartView active)
    {
        Menu_View_SmartView_All.IsChecked = active == SmartView.All;
        Menu_View_SmartView_RecentlyInstalled.IsChecked = active == SmartView.RecentlyInstalled;
        Menu_View_SmartView_NewlyDiscovered.IsChecked = active == SmartView.NewlyDiscovered;
        Menu_View_SmartView_Hidden.IsChecked = active == SmartView.Hidden;
        Menu_View_SmartView_Desktop.IsChecked = active == SmartView.Desktop;
        Menu_View_SmartView_Windows.IsChecked = active == SmartView.Windows;
    }

    private void InitializeCategoryGridEvents()
    {
        // The flag stops a second call from subscribing the handlers again, which would make each
        // selection change, double click or smart view choice run its handler twice.
        if (CategoryGridEventsInitialized) return;

        foreach (AppPackageDataGridControl grid in GetCategoryGridControls())
        {
            grid.GridSelectionChanged += AppPackageDataGrid_SelectionChanged;
            grid.GridMouseDoubleClick += AppPackageDataGrid_MouseDoubleClick;
        }
        AppsFilter.SmartViewChanged += InstalledApps_SmartViewChanged;

        CategoryGridEventsInitialized = true;
    }

    private IEnumerable<AppPackageDataGridControl> GetCategoryGridControls()
    {
        // Only the installed apps grid is yielded, so the event wiring above applies to that
        // single control.
        yield return InstalledAppsDataGridControl;
    }

    private ListCollectionView CreateCategoryView(Func<AppPackageVM, bool> categoryFilter)
    {
        ListCollectionView view = new(AppPackageListVM);
        // Hidden items are dropped before categoryFilter runs, so no category predicate is ever
        // called for an item with IsHidden set.
        view.Filter = item => item is AppPackageVM vm && !vm.IsHidden && categoryFilter(vm);
        return view;
    }

    private void InstalledApps_SmartViewChanged(object? sender, SmartViewChangedEventArgs e)
    {
        // true is passed on every chip change from the filter control.
        NavigateToInstalled(e.View, true);
    }

    #endregion

    #region Sort

    private void Init_Sort()
    {
        // Each option carries its natural direction, and the first one (InstalledDate, descending)
        // becomes the default selection. SortMemberPath values must match the grid columns'
        // SortMemberPath for header clicks to find an option, and must match
        // ColumnFromSortMemberPath.
        _sortOptions = new List<SortOption>
        {
            new() { Label = Properties.Resources.SmartView_RecentlyInstalled, SortMemberPath = "InstalledDate", Direction = ListSortDirection.Descending },
            new() { Label = Properties.Resources.DataGrid_AppPackage_Name, SortMemberPath = "DisplayName", Direction = ListSortDirection.Ascending },
            new() { Label = Properties.Resources.DataGrid_AppPackage_Size, SortMemberPath = "TotalSize", Direction = ListSortDirection.Descending },
            new() { Label = Properties.Resources.DataGrid_AppPackage_Publisher, SortMemberPath = "Publisher", Direction = ListSortDirection.Ascending },
            new() { Label = Properties.Resources.DataGrid_AppPackage_Recommendation, SortMemberPath = "Recommendation", Direction = ListSortDirection.Ascending },
            new() { Label = Properties.Resources.DataGrid_AppPackage_Version, SortMemberPath = "Version", Direction = ListSortDirection.Ascending },
            new() { Label = Properties.Resources.DataGrid_AppPackage_Status, SortMemberPath = "Status", Direction = ListSortDirection.Ascending },
            new() { Label = Properties.Resources.DataGrid_AppPackage_InstalledFor, SortMemberPath = "IsInstalledForCurrentUser", Direction = ListSortDirection.Ascending },
            new() { Label = Properties.Resources.DataGrid_AppPackage_ComponentType, SortMemberPath = "ComponentType", Direction = ListSortDirection.Ascending },
            new() { Label = Properties.Resources.SmartView_UpdatesAvailable, SortMemberPath = "IsWingetUpdateAvailable", Direction = ListSortDirection.Descending }
        }.ToArray();

        _selectedSort = _sortOptions[0];
        UpdateSortDirectionGlyph();

        // Header clicks sort the grid directly. This handler only brings _selectedSort and the
        // glyph back in line with the clicked column.
        InstalledAppsAppPackageDataGrid.Sorting += AppGrid_Sorting;
    }

    private void SelectSort(SortOption option)
    {
        _selectedSort = option;
        // Choosing a new option resets the reversal, so it starts in its natural direction. For
        // example, picking Size sorts descending.
        _sortReversed = false;
        UpdateSortDirectionGlyph();
        ApplySort();
    }

    private void AppGrid_Sorting(object? sender, DataGridSortingEventArgs e)
    {
        DataGridColumn? column = e.Column;
        // BeginInvoke lets WPF finish its header click handling (toggling SortDirection) before we read it.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // If the clicked column has no SortMemberPath, or no option matches it, the sort state
            // is left unchanged.
            if (_sortOptions is null || column?.SortMemberPath is null) return;

            SortOption? option = _sortOptions.FirstOrDefault(o =>
                string.Equals(o.SortMemberPath, column.SortMemberPath, StringComparison.Ordinal));
            if (option is null) return;

            // The grid has already sorted, so only the state is updated here and ApplySort is not
            // called. Example: clicking the Name header gives SortDirection Descending, while the
            // natural direction is Ascending, so _sortReversed becomes true.
            ListSortDirection direction = column.SortDirection ?? option.Direction;
            _selectedSort = option;
            _sortReversed = direction != option.Direction;
            UpdateSortDirectionGlyph();
        });
    }

    private void SetSortDirection(ListSortDirection direction)
    {
        if (_selectedSort is null) return;

        // The direction is stored relative to the option's natural direction. Choosing Descending
        // for Name (natural Ascending) sets _sortReversed to true, and choosing Descending for
        // Size (natural Descending) sets it to false.
        _sortReversed = direction != _selectedSort.Direction;
        UpdateSortDirectionGlyph();
        ApplySort();
    }

    /// <summary>
    /// Reversal flips the natural direction. For example, Size is Descending and becomes Ascending
    /// when reversed.
    /// </summary>
    private ListSortDirection EffectiveSortDirection(SortOption opt) =>
        _sortReversed
            ? (opt.Direction == ListSortDirection.Descending ? ListSortDirection.Ascending : ListSortDirection.Descending)
            : opt.Direction;

    private void UpdateSortDirectionGlyph()
    {
        // Returns early when the button has not been created yet or no option is selected.
        if (SortButton is null || _selectedSort is not { } opt) return;

        string direction = EffectiveSortDirection(opt) == ListSortDirection.Ascending
            ? Properties.Resources.MainWindow_SortDirection_Ascending
            : Properties.Resources.MainWindow_SortDirection_Descending;
        SortButtonLabel.Text = opt.Label;
        // The tooltip and the automation item status carry both the label and the direction, while
        // the automation name stays the same fixed text.
        SortButton.ToolTip = $"{Properties.Resources.MainWindow_SortBy_AccessibleName}: {opt.Label} · {direction}";
        AutomationProperties.SetName(SortButton, Properties.Resources.MainWindow_SortBy_AccessibleName);
        AutomationProperties.SetItemStatus(SortButton, $"{opt.Label} · {direction}");
    }

    private void SortButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_sortOptions is null || _selectedSort is not { } currentOption) return;

        // The menu is rebuilt on every click, so its check marks reflect the current option and
        // direction.
        SortMenu.Items.Clear();

        foreach (SortOption option in _sortOptions)
        {
            var item = new MenuItem
            {
                Header = option.Label,
                IsCheckable = true,
                IsChecked = ReferenceEquals(option, currentOption)
            };
            AutomationProperties.SetAutomationId(item, "MainWindow.Toolbar.SortBy." + option.SortMemberPath);
            var picked = option;
            item.Click += (_, _) => SelectSort(picked);
            SortMenu.Items.Add(item);
        }

        SortMenu.Items.Add(new Separator());

        // The direction items are checked against the effective direction, not the option's
        // natural one.
        ListSortDirection effective = EffectiveSortDirection(currentOption);
        (ListSortDirection direction, string label)[] directions =
        [
            (ListSortDirection.Ascending, Properties.Resources.MainWindow_SortDirection_Ascending),
            (ListSortDirection.Descending, Properties.Resources.MainWindow_SortDirection_Descending)
        ];
        foreach ((ListSortDirection direction, string label) in directions)
        {
            var item = new MenuItem
            {
                Header = label,
                IsCheckable = true,
                IsChecked = direction == effective
            };
            AutomationProperties.SetAutomationId(item, "MainWindow.Toolbar.SortDirection." + direction);
            item.Click += (_, _) => SetSortDirection(direction);
            SortMenu.Items.Add(item);
        }

        SortMenu.PlacementTarget = SortButton;
        SortMenu.IsOpen = true;
    }

    private void UpdateSortControlsVisibility()
    {
        // The sort controls are shown only when no scan is running and the list is in a mode other
        // than Details.
        SortControlsPanel.Visibility = !_scanInProgress
            && AppConfig.UserSettings.AppListViewMode != AppListViewMode.Details
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Maps a sort path to its column. An unknown path returns null, and EnsureSortedColumnVisible
    /// then does nothing.
    /// </summary>
    private static AppColumn? ColumnFromSortMemberPath(string sortMemberPath) => sortMemberPath switch
    {
        "DisplayName" => AppColumn.Name,
        "Version" => AppColumn.Version,
        "IsWingetUpdateAvailable" => AppColumn.WingetUpdate,
        "Recommendation" => AppColumn.Recommendation,
        "Publisher" => AppColumn.Publisher,
        "InstalledDate" => AppColumn.InstalledDate,
        "Status" => AppColumn.Status,
        "IsInstalledForCurrentUser" => AppColumn.InstalledFor,
        "TotalSize" => AppColumn.Size,
        "ComponentType" => AppColumn.Type,
        _ => null
    };

    private void EnsureSortedColumnVisible()
    {
        if (_selectedSort is not { } option) return;

        AppColumn? column = ColumnFromSortMemberPath(option.SortMemberPath);
        // The Name column is never unhidden by this method.
        if (column is null or AppColumn.Name) return;
        if (!IsColumnHidden(column.Value)) return;

        // The key is the enum name, for example "Size" for AppColumn.Size, and is removed from the
        // stored list. A null list is treated as empty.
        string key = column.Value.ToString();
        AppConfig.UserSettings.HiddenAppColumns = (AppConfig.UserSettings.HiddenAppColumns ?? [])
            .Where(k => k != key)
            .ToArray();
        // The settings are saved before the menu checks and column visibility are refreshed, so
        // all three agree on the new hidden list.
        AppConfig.Save();

        SyncColumnMenuChecks();
        ApplyColumnVisibility();
        AppPackageListVM.RefreshAppInfoPresentation();
    }

    #endregion

    #region Batch-Action Bar

    private void UpdateBatchBar()
    {
        int count = AppPackageListVM.CountSelected;

        // With nothing selected, the batch bar is collapsed and the filter/sort panel comes back.
        if (count > 0)
        {
            BatchSelectedCount.Text = count.ToString();
            int removable = AppPackageListVM.CountSelectedUninstallable;
            // Uninstalling is blocked while a scan is in progress.
            BatchUninstallButton.IsEnabled = removable > 0 && !_scanInProgress;
            string removeVerb = UninstallActionText;    // tracks leftovers-selected or not, matching Menu_Actions_*
            // The count is shown only for a partial match. For example, with 5 selected and 3
            // removable the label is the formatted verb with 3. With 5 of 5, or 0 removable, only
            // the verb is shown.
            BatchUninstallLabel.Text = removable > 0 && removable < count
                ? string.Format(Properties.Resources.MainWindow_BatchBar_ActionCount, removeVerb, removable)
                : removeVerb;
            int updatable = AppPackageListVM.CountSelectedForUpdate;
            // _batchUpdateAvailable needs the winget feature to be usable and at least one
            // updatable app. The update button and menu item depend only on the scan state.
            _batchUpdateAvailable = AppConfig.WingetFeatureUsable && updatable > 0;
            BatchUpdateButton.IsEnabled = BatchMoreUpdateItem.IsEnabled = !_scanInProgress;
            BatchUpdateLabel.Text = updatable > 0 && updatable < count
                ? string.Format(Properties.Resources.MainWindow_BatchBar_ActionCount, Properties.Resources.MainWindow_Button_Update, updatable)
                : Properties.Resources.MainWindow_Button_Update;
            BatchMoreUpdateItem.Header = BatchUpdateLabel.Text;

            // Hidden rather than Collapsed keeps the panel's layout space, so the area under the
            // batch bar does not shift.
            FilterSortPanel.Visibility = Visibility.Hidden;
            BatchBarFrame.Visibility = Visibility.Visible;
            BatchActionBar.Visibility = Visibility.Visible;
            // The layout is computed only after the bar has been made visible, because
            // UpdateBatchBarLayout returns early otherwise.
            UpdateBatchBarLayout();
        }
        else
        {
            BatchBarFrame.Visibility = Visibility.Collapsed;
            BatchActionBar.Visibility = Visibility.Collapsed;
            FilterSortPanel.Visibility = Visibility.Visible;
        }
    }

    private string UninstallActionText =>
        AppPackageListVM.AreSelectedUninstallablesLeftovers
            ? Properties.Resources.Menu_Actions_RemoveLeftovers
            : Properties.Resources.Menu_Actions_RemoveSelectedApp;

    private void BatchActionBar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only width changes can change whether the bar fits, so height-only changes are ignored.
        if (e.WidthChanged) UpdateBatchBarLayout();
    }

    private void UpdateBatchBarLayout()
    {
        if (BatchActionBar.Visibility != Visibility.Visible) return;

        // The bar starts from the full layout and steps to level 1, then level 2, while it still
        // does not fit. It stops at level 2 even if it is still too wide. For example, when level
        // 1 fits, the loop ends at level 1.
        SetBatchBarCompactLevel(0);
        for (int level = 1; level <= 2 && !BatchBarFits(); level++)
            SetBatchBarCompactLevel(level);
    }

    private bool BatchBarFits()
    {
        // Before the first layout pass the width is 0, and this counts as fitting, so the bar
        // stays at level 0.
        if (BatchActionBar.ActualWidth <= 0) return true;
        // Measuring with unbounded space gives the width the content wants, which is then compared
        // with the width the bar actually has.
        BatchBarContent.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Thickness margin = BatchBarContent.Margin;
        return BatchBarContent.DesiredSize.Width + margin.Left + margin.Right <= BatchActionBar.ActualWidth;
    }

    #endregion

}
