/*
 * Backs the app list grid with an observable collection of package rows, working out each row's
 * visibility from user settings, the view mode, the search text and the changed-only switch, and
 * counting visible and selected rows for the main window's stats. Rows arrive in two ways:
 * streamed in by MergeSnapshot after BeginStreamingScan, or from a finished scan through InitMain
 * or ReconcileWith. Both paths update the collection in place and use the reference set
 * _hydratedPackages to know which packages already have a row. Selection lives in the active
 * DataGrid's SelectedItems, so every selection read or write goes through InvokeOnGrid onto that
 * grid's dispatcher. Uninstall, Install and UpdateViaWinget run on a BackgroundWorker thread: each
 * walks a list taken once from the selection, reports every step through ActionDialog.Status,
 * collects per-app failure reasons and ends with one summary status. CheckForWingetUpdates
 * attaches matched winget ids and available versions to packages.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelsaRa.AppBuster.LibEngine;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.History;
using static MelsaRa.AppBuster.LibEngine.Support.FileOps;
using MelsaRa.AppBuster.LibEngine.Undo;
using MelsaRa.AppBuster.LibEngine.Winget;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Dialogs;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.AppBuster.WinApp {
    public partial class AppPackageListVM : ObservableCollection<AppPackageVM> {

        [Flags]
        public enum ShowItemsType { All = 0, Desktop = 1, Windows = 2, Framework = 4, System = 8 }

        /// <summary>
        /// Current search text, stored lowercased by SetFilter. Matching lowercases each row's name
        /// and description and looks for the text as a substring, so the search ignores case. An
        /// empty value means no search is applied.
        /// </summary>
        private string Filter = string.Empty;
        /// <summary>
        /// Grid passed to InitMain. ActiveDataGrid uses it only when the main window offers no
        /// current grid.
        /// </summary>
        private DataGrid PrimaryDataGrid;
        private bool _ShowOnlyChangedItems;
        private ShowItemsType _ShowItems;

        /// <summary>
        /// The DataGrid the main window currently shows, falling back to the primary one.
        /// Resolved per operation rather than cached at INIT.
        /// </summary>
        private DataGrid ActiveDataGrid => MainWindow.Instance?.GetCurrentDataGrid() ?? PrimaryDataGrid;

        /// <summary>
        /// Runs <paramref name="action"/> against the active DataGrid on its own dispatcher,
        /// marshalling only when the caller is on a different thread.
        /// </summary>
        private T InvokeOnGrid<T>(Func<DataGrid, T> action, T fallback = default) {
            // The grid is read once, so the thread check and the call use the same instance even
            // if the current grid changes in between. With no grid the action never runs and the
            // caller gets fallback: an empty sequence for the selection lists, false for
            // GetSelected.
            var grid = ActiveDataGrid;
            if (grid == null) {
                return fallback;
            }
            if (grid.Dispatcher.CheckAccess()) {
                return action(grid);
            }
            // Dispatcher.Invoke blocks the calling thread until the action has run on the grid's
            // thread and rethrows any exception from it there. The selection methods below swallow
            // such exceptions in their own catch blocks.
            return grid.Dispatcher.Invoke(() => action(grid));
        }

        /// <summary>
        /// Same marshalling as the generic overload, for actions without a result. With no grid the
        /// call does nothing.
        /// </summary>
        private void InvokeOnGrid(Action<DataGrid> action) {
            var grid = ActiveDataGrid;
            if (grid == null) {
                return;
            }
            if (grid.Dispatcher.CheckAccess()) {
                action(grid);
            } else {
                grid.Dispatcher.Invoke(() => action(grid));
            }
        }

        /// <summary>
        /// Setting the same value does nothing. A change refilters every row and also clears the
        /// grid selection, because RefreshDataGrid is called without keepSelection.
        /// </summary>
        public bool ShowOnlyChangedItems {
            get => _ShowOnlyChangedItems;
            set {
                if (_ShowOnlyChangedItems != value) {
                    _ShowOnlyChangedItems = value;
                    RefreshDataGrid();
                }
            }
        }

        #region INIT
        /// <summary>
        /// Runs synchronously on the main window's dispatcher, so the grid assignment and the row
        /// building happen on the UI thread. When MainWindow.Instance is null nothing runs at all,
        /// not even the assignment of primaryDataGrid.
        /// </summary>
        public void InitMain(AppPackageList appPackageList, DataGrid primaryDataGrid = null) {
            MainWindow.Instance?.Dispatcher.Invoke(() => {
                PrimaryDataGrid = primaryDataGrid;
                _Init(appPackageList);
            });
        }

        /// <summary>
        /// The order matters. Init builds rows without filtering the new ones, and only the
        /// following RefreshDataGrid computes IsHidden for every row and updates the stats. The
        /// initial sort is applied after that.
        /// </summary>
        private void _Init(AppPackageList appPackageList) {
            Init(appPackageList);
            RefreshDataGrid();
            // The cast below assumes the active grid is a SortKeepingDataGrid; any other DataGrid
            // type makes it throw InvalidCastException.
            if (ActiveDataGrid != null) {
                ((SortKeepingDataGrid)ActiveDataGrid).Sort(0, ListSortDirection.Ascending, -1, ListSortDirection.Ascending, true);
            }
        }
        #endregion

        #region SELECTION
        /// <summary>
        /// The list is copied inside the dispatcher call, so the caller gets a snapshot it can
        /// enumerate on any thread. Each read of this property, and of every count built on it,
        /// costs one round trip to the UI thread.
        /// </summary>
        private IEnumerable<AppPackageVM> SelectedPackages =>
            InvokeOnGrid(g => g.SelectedItems.OfType<AppPackageVM>().ToList(), Enumerable.Empty<AppPackageVM>());

        private IEnumerable<AppPackageVM> AllSelectedItems =>
            InvokeOnGrid(g => g.SelectedItems.OfType<AppPackageVM>().ToList(), Enumerable.Empty<AppPackageVM>());

        /// <summary>
        /// Rows whose IsHidden flag is false, as set by the most recent FilterItem call for each
        /// row.
        /// </summary>
        private IEnumerable<AppPackageVM> VisiblePackages => this.Where(p => !p.IsHidden);

        /// <summary>
        /// Visible rows with IsNotUninstallable set. The bulk select and deselect methods, the
        /// tri-state Selected and GetSelected all work only on this subset, so those methods never
        /// add hidden rows to the selection.
        /// </summary>
        private IEnumerable<AppPackageVM> SelectablePackages => VisiblePackages.Where(p => p.IsNotUninstallable);

        public List<AppPackageVM> SelectedPackagesList => SelectedPackages.ToList();

        /// <summary>
        /// A null IsInstalledForCurrentUser counts as not installed.
        /// </summary>
        public int CountInstalledForCurrentUser =>
            VisiblePackages.Count(p => p.IsInstalledForCurrentUser.GetValueOrDefault());

        /// <summary>
        /// Counts every selected row, including rows outside SelectablePackages, so it can differ
        /// from the subset that Selected compares against.
        /// </summary>
        public int CountSelected => SelectedPackages.Count();

        public int CountSelectedForInstall => SelectedPackages.Count(p => p.CanBeInstalled);

        private int CountSelectedAndInstalled => SelectedPackages.Count(p => p.IsInstalledForCurrentUser.GetValueOrDefault());

        private int CountSelectedAndNotInstalled => SelectedPackages.Count(p => p.CanBeInstalled);

        public int CountAvailableForInstall => VisiblePackages.Count(p => p.IsAvailableForInstall);

        public int CountCannotBeUninstalled => VisiblePackages.Count(p => p.IsUninstallable);

        /// <summary>
        /// How many of the loaded rows are hidden by the Recommendations and MS-apps view filters
        /// (not the header search): counted for the navigation menu when only those are active.
        /// </summary>
        public int CountHiddenByViewFilters(Func<AppPackageVM, bool> inView, bool countRecommendationFilter) {
            // The MS-apps filter is counted whenever its setting is on. The recommendation filter
            // is counted only when the caller asks for it and its setting is on. With neither in
            // play nothing can be hidden by them, so the loop is skipped. A null inView lets every
            // row take part.
            bool ms = AppConfig.UserSettings.FilterMicrosoftApps;
            bool rec = AppConfig.UserSettings.ShowOnlyAppsWithRecommendation && countRecommendationFilter;
            if (!ms && !rec) {
                return 0;
            }

            int n = 0;
            foreach (AppPackageVM item in this) {
                if (inView != null && !inView(item)) {
                    continue;
                }

                // A row counts when it passes with these filters lifted but fails with them
                // applied. Example: MS filter on, recommendation setting on,
                // countRecommendationFilter false. Then rec is false, the second call keeps the
                // recommendation filter, and only rows hidden by the MS filter alone are counted.
                // With countRecommendationFilter true, the second call lifts both filters. Rows of
                // the Hidden component type never count, since IsAccepted judges them by the
                // search alone.
                bool acceptedWithFilters = IsAccepted(item, AppConfig.UserSettings.FilterMicrosoftApps, AppConfig.UserSettings.ShowOnlyAppsWithRecommendation);
                bool acceptedWithoutFilters = IsAccepted(item, false, !rec && AppConfig.UserSettings.ShowOnlyAppsWithRecommendation);
                if (acceptedWithoutFilters && !acceptedWithFilters) {
                    n++;
                }
            }

            return n;
        }

        /// <summary>
        /// Only requires a non-empty grid selection. Which of the selected rows are actually
        /// uninstalled is decided later by SelectedPackagesForUninstall.
        /// </summary>
        public bool IsUninstallForSelectedAppsPossible => CountSelected > 0;

        /// <summary>
        /// Install also needs the process to run with the administrator role and at least one
        /// selected row that CanBeInstalled.
        /// </summary>
        public bool IsInstallForSelectedAppsPossible =>
            CountSelected > 0 && UserRole.IsAdministrator && CountSelectedAndNotInstalled > 0;

        /// <summary>
        /// Reads the tri-state Selected. Writing true selects, and any other value deselects, every
        /// selectable row whose type fits ComponentType.All.
        /// </summary>
        public bool? AllSelected { get => Selected; set => SetSelected(ComponentType.All, value == true); }

        /// <summary>
        /// When set, the three action lists below return just this row, ignoring both the grid
        /// selection and their own per-list filters.
        /// </summary>
        public AppPackageVM SingleActionTarget { get; set; }

        /// <summary>
        /// Without a single target, this returns the selected rows with IsNotUninstallable set,
        /// ordered by ascending SortPriority. That fixes the order Uninstall processes them in when
        /// no snapshot is passed.
        /// </summary>
        public List<AppPackageVM> SelectedPackagesForUninstall {
            get {
                return SingleActionTarget == null
                    ? SelectedPackages.Where(p => p.IsNotUninstallable).OrderBy(p => p.SortPriority).ToList()
                    : new List<AppPackageVM> { SingleActionTarget };
            }
        }

        public List<AppPackageVM> SelectedPackagesForInstall {
            get {
                return SingleActionTarget == null
                    ? SelectedPackages.Where(p => p.CanBeInstalled).ToList()
                    : new List<AppPackageVM> { SingleActionTarget };
            }
        }
        #endregion

        #region Refresh
        /// <summary>
        /// Setting SelectedIndex to -1 drops the whole selection before refiltering; keepSelection
        /// skips that step. UpdateStats runs last so the counts see the new IsHidden values.
        /// </summary>
        public void RefreshDataGrid(bool keepSelection = false) {
            if (!keepSelection) {
                InvokeOnGrid(g => g.SelectedIndex = -1);
            }
            RefreshFilter();
            UpdateStats();
        }

        /// <summary>
        /// Only asks each row to raise its app-info change notification; no filtering or stats
        /// update happens here.
        /// </summary>
        public void RefreshAppInfoPresentation() {
            foreach (var item in this) {
                item.RaiseAppInfoChanged();
            }
        }

        public void UpdateStats() => MainWindow.Instance?.UpdateStats();

        /// <summary>
        /// Decides one row's visibility in a fixed order: the MS-apps filter, then the
        /// recommendation filter, then the category setting for the row's first matching
        /// ComponentType flag, then the search text. The changed-only switch comes last and
        /// overrides everything before it. A null item is left untouched.
        /// </summary>
        private void FilterItem(AppPackageVM item) {
            bool visible = true;

            if (item != null) {
                // Reset first, so a row hidden by an earlier pass starts out visible. The final
                // IsHidden is written at the end from visible.
                item.IsHidden = false;

                // An earlier branch wins. A Microsoft app that also has no recommendation is
                // hidden by the MS filter, and the recommendation check is never reached.
                if (AppConfig.UserSettings.FilterMicrosoftApps && item.IsMicrosoftApp) {
                    item.IsHidden = true;
                    visible = false;
                } else if (AppConfig.UserSettings.ShowOnlyAppsWithRecommendation && item.HasNoRecommendation) {
                    item.IsHidden = true;
                    visible = false;
                } else if (ShowItems == ShowItemsType.All) {
                    // Flags are tested in this order and the first match decides, so a row
                    // carrying both DesktopApp and System follows ShowDesktopApps. AppX, System
                    // and Framework rows that are available for install follow
                    // ShowAvailableAppsForInstall instead of their own category setting.
                    if (item.ComponentType.HasFlag(ComponentType.DesktopApp)) {
                        visible = AppConfig.UserSettings.ShowDesktopApps;
                    } else if (item.ComponentType.HasFlag(ComponentType.AppX)) {
                        visible = item.IsAvailableForInstall ? AppConfig.UserSettings.ShowAvailableAppsForInstall :
                                  AppConfig.UserSettings.ShowWindowsApps;
                    } else if (item.ComponentType.HasFlag(ComponentType.Hidden)) {
                        visible = AppConfig.UserSettings.ShowHiddenApps;
                    } else if (item.ComponentType.HasFlag(ComponentType.System)) {
                        visible = item.IsAvailableForInstall ? AppConfig.UserSettings.ShowAvailableAppsForInstall :
                                  AppConfig.UserSettings.ShowSystemApps;
                    } else if (item.ComponentType.HasFlag(ComponentType.Framework)) {
                        visible = item.IsAvailableForInstall ? AppConfig.UserSettings.ShowAvailableAppsForInstall :
                                  AppConfig.UserSettings.ShowFrameworkApps;
                    } else if (item.ComponentType.HasFlag(ComponentType.OrphanedApp)) {
                        visible = AppConfig.UserSettings.ShowOrphanedApps;
                    } else if (item.ComponentType.HasFlag(ComponentType.OrphanedDesktopApp)) {
                        visible = AppConfig.UserSettings.ShowOrphanedDesktopApps;
                    } else if (item.ComponentType.HasFlag(ComponentType.AppXRemnant)) {
                        visible = AppConfig.UserSettings.ShowStagedRemnants;
                    } else if (item.ComponentType.HasFlag(ComponentType.DefectApp)) {
                        // 0.10.5.1: defect entries are always shown, never filtered out.
                        visible = true;
                    } else {
                        visible = true;
                    }
                } else if (ShowItems.HasFlag(ShowItemsType.Desktop) && item.ComponentType.HasFlag(ComponentType.DesktopApp)) {
                    visible = AppConfig.UserSettings.ShowDesktopApps;
                } else if (ShowItems.HasFlag(ShowItemsType.Windows) && (item.ComponentType.HasFlag(ComponentType.AppX)
                                                                     || item.ComponentType.HasFlag(ComponentType.Hidden))) {
                    visible = AppConfig.UserSettings.ShowWindowsApps;
                } else if (ShowItems.HasFlag(ShowItemsType.Framework) && item.ComponentType.HasFlag(ComponentType.Framework)) {
                    visible = AppConfig.UserSettings.ShowSystemApps;
                } else if (ShowItems.HasFlag(ShowItemsType.System) && item.IsSystemApp) {
                    visible = AppConfig.UserSettings.ShowSystemApps;
                } else {
                    visible = false;
                }

                // The search only narrows rows that are still visible and have a display name. A
                // match on name or description also stores the filter in SearchText. Rows with a
                // null DisplayName ignore the search entirely.
                if (visible && !string.IsNullOrEmpty(Filter) && item.DisplayName != null) {
                    if (item.DisplayName.ToLower().IndexOf(Filter) >= 0 || item.Description.ToLower().IndexOf(Filter) >= 0) {
                        item.SearchText = Filter;
                        visible = true;
                    } else {
                        visible = false;
                    }
                }

                // The changed-only switch replaces the result outright. A new or changed row shows
                // even when the MS filter, a category setting or the search hid it, and every
                // other row is hidden.
                if (ShowOnlyChangedItems) {
                    visible = item.IsNewOrChanged;
                }
            } else {
                visible = false;
            }

            if (item != null) {
                // Rows of the Hidden component type bypass every rule above, the changed-only
                // switch included, and are hidden only when they fail the search. With an empty
                // filter they are always shown, whatever ShowHiddenApps says.
                if (item.ComponentType.HasFlag(ComponentType.Hidden)) {
                    bool searchMatch = MatchesSearch(item);
                    if (searchMatch && !string.IsNullOrEmpty(Filter)) {
                        item.SearchText = Filter;
                    }
                    item.IsHidden = !searchMatch;
                } else {
                    item.IsHidden = !visible;
                }
            }
        }

        /// <summary>
        /// An empty filter or a missing display name counts as a match. A null Description is
        /// treated as not matching.
        /// </summary>
        private bool MatchesSearch(AppPackageVM item) {
            if (string.IsNullOrEmpty(Filter) || item.DisplayName == null) {
                return true;
            }

            return item.DisplayName.ToLower().IndexOf(Filter) >= 0
                   || (item.Description?.ToLower().IndexOf(Filter) ?? -1) >= 0;
        }

        /// <summary>
        /// Side-effect-free twin of FilterItem, used for counting. It returns the visibility
        /// FilterItem would compute but lets the caller switch the MS and recommendation filters
        /// off, and it writes neither IsHidden nor SearchText. A rule change in FilterItem needs
        /// the same change here, or CountHiddenByViewFilters drifts from what the grid shows.
        /// </summary>
        private bool IsAccepted(AppPackageVM item, bool applyMsFilter, bool applyRecommendationFilter) {
            if (item == null) {
                return false;
            }

            // Same special case as at the end of FilterItem: Hidden component rows depend only on
            // the search.
            if (item.ComponentType.HasFlag(ComponentType.Hidden)) {
                return MatchesSearch(item);
            }

            bool visible;
            if (applyMsFilter && AppConfig.UserSettings.FilterMicrosoftApps && item.IsMicrosoftApp) {
                visible = false;
            } else if (applyRecommendationFilter && AppConfig.UserSettings.ShowOnlyAppsWithRecommendation && item.HasNoRecommendation) {
                visible = false;
            } else if (ShowItems == ShowItemsType.All) {
                if (item.ComponentType.HasFlag(ComponentType.DesktopApp)) {
                    visible = AppConfig.UserSettings.ShowDesktopApps;
                } else if (item.ComponentType.HasFlag(ComponentType.AppX)) {
                    visible = item.IsAvailableForInstall ? AppConfig.UserSettings.ShowAvailableAppsForInstall
                        : AppConfig.UserSettings.ShowWindowsApps;
                } else if (item.ComponentType.HasFlag(ComponentType.Hidden)) {
                    visible = AppConfig.UserSettings.ShowHiddenApps;
                } else if (item.ComponentType.HasFlag(ComponentType.System)) {
                    visible = item.IsAvailableForInstall ? AppConfig.UserSettings.ShowAvailableAppsForInstall
                        : AppConfig.UserSettings.ShowSystemApps;
                } else if (item.ComponentType.HasFlag(ComponentType.Framework)) {
                    visible = item.IsAvailableForInstall ? AppConfig.UserSettings.ShowAvailableAppsForInstall
                        : AppConfig.UserSettings.ShowFrameworkApps;
                } else if (item.ComponentType.HasFlag(ComponentType.OrphanedApp)) {
                    visible = AppConfig.UserSettings.ShowOrphanedApps;
                } else if (item.ComponentType.HasFlag(ComponentType.OrphanedDesktopApp)) {
                    visible = AppConfig.UserSettings.ShowOrphanedDesktopApps;
                } else if (item.ComponentType.HasFlag(ComponentType.AppXRemnant)) {
                    visible = AppConfig.UserSettings.ShowStagedRemnants;
                } else if (item.ComponentType.HasFlag(ComponentType.DefectApp)) {
                    // 0.10.5.1: defect entries are always shown — same treatment as in FilterItem.
                    visible = true;
                } else {
                    visible = true;
                }
            } else if (ShowItems.HasFlag(ShowItemsType.Desktop) && item.ComponentType.HasFlag(ComponentType.DesktopApp)) {
                visible = AppConfig.UserSettings.ShowDesktopApps;
            } else if (ShowItems.HasFlag(ShowItemsType.Windows) && (item.ComponentType.HasFlag(ComponentType.AppX)
                    || item.ComponentType.HasFlag(ComponentType.Hidden))) {
                visible = AppConfig.UserSettings.ShowWindowsApps;
            } else if (ShowItems.HasFlag(ShowItemsType.Framework) && item.ComponentType.HasFlag(ComponentType.Framework)) {
                visible = AppConfig.UserSettings.ShowSystemApps;
            } else if (ShowItems.HasFlag(ShowItemsType.System) && item.IsSystemApp) {
                visible = AppConfig.UserSettings.ShowSystemApps;
            } else {
                visible = false;
            }

            if (visible && !string.IsNullOrEmpty(Filter) && item.DisplayName != null) {
                visible = item.DisplayName.ToLower().IndexOf(Filter) >= 0 || item.Description.ToLower().IndexOf(Filter) >= 0;
            }

            if (ShowOnlyChangedItems) {
                visible = item.IsNewOrChanged;
            }

            return visible;
        }

        /// <summary>
        /// Refilters every row. Callers follow it with UpdateStats so the counts match.
        /// </summary>
        private void RefreshFilter() {
            foreach (var item in this) {
                FilterItem(item);
            }
        }

        /// <summary>
        /// The filter must not be null, because it is lowercased before it is stored. The early
        /// return compares against the stored lowercased text, so repeating the same lowercase
        /// search does nothing.
        /// </summary>
        public void SetFilter(string filter) {
            if (Filter == filter) {
                return;
            }

            // Old SearchText values are wiped from every row first. FilterItem writes SearchText
            // only on a match, so without this step rows that no longer match would keep the
            // previous search.
            Filter = filter.ToLower();
            foreach (var item in this) {
                item.SearchText = string.Empty;
            }

            // The selection is cleared on every search change, so rows filtered out by the new
            // text cannot stay selected.
            InvokeOnGrid(g => g.SelectedIndex = -1);

            RefreshFilter();
            UpdateStats();
        }
        #endregion

        #region Streaming scan (0.10.6.12)
        //
        // Progressive population: the scanners hand over packages as they are produced and these
        // members fold them into the view. Rows are inserted / removed in place, never cleared and
        // re-added, so the DataGrid's sort and selection survive.

        /// <summary>
        /// Starts a streaming populate: clears any stale rows and the selection. Rows are filtered
        /// one by one as they arrive (see <see cref="MergeSnapshot"/>).
        /// </summary>
        public void BeginStreamingScan() {
            // The rows and the reference set must be emptied together. A package left in
            // _hydratedPackages without a row would be skipped by MergeSnapshot and never appear.
            Clear();
            _hydratedPackages.Clear();
            InvokeOnGrid(g => g.SelectedIndex = -1);
        }

        /// <summary>
        /// Packages that already have a row, keyed by <see cref="AppPackage"/> reference.
        /// </summary>
        private readonly HashSet<AppPackage> _hydratedPackages = new HashSet<AppPackage>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Folds a scanner's current result into the view: adds a filtered row for each package
        /// not seen before. Never restructures the collection.
        /// </summary>
        public void MergeSnapshot(IReadOnlyList<AppPackage> snapshot) {
            // Called repeatedly with growing snapshots. Only packages not yet seen get a row.
            // Without a grid nothing is recorded, so those packages still get rows from a later
            // snapshot.
            if (snapshot == null) {
                return;
            }

            var grid = ActiveDataGrid;
            if (grid == null) {
                return;
            }

            foreach (var pkg in snapshot) {
                // HashSet.Add returns false for a package instance that already has a row.
                // Matching is by reference, so an equal but separately created package object gets
                // a second row.
                if (pkg == null || !_hydratedPackages.Add(pkg)) {
                    continue;
                }

                // The row is filtered before it is added, so it enters the collection with
                // IsHidden already set.
                var vm = new AppPackageVM(grid, this, pkg, isTest: true);
                FilterItem(vm);
                Add(vm);
            }
        }

        /// <summary>
        /// Initialisation of the view from a completed scan, update-in-place: rows whose package
        /// is no longer in the list are removed, packages without a row get one appended.
        /// </summary>
        private void Init(AppPackageList appPackageList) {
            // Without a grid the list is left as it is and none of the packages are recorded.
            if (ActiveDataGrid == null) {
                return;
            }

            // Comparison is by reference here too. A package that is equal to, but a different
            // instance from, the one a row holds counts as dropped, so its row is replaced by a
            // new one.
            var scannedSet = new HashSet<AppPackage>(appPackageList, ReferenceEqualityComparer.Instance);

            // Remove rows whose package was dropped by this scan.
            for (int i = Count - 1; i >= 0; i--) {
                // Walks backwards so RemoveAt does not shift rows still to be checked; rows
                // without a model are removed too. Dropped packages leave the reference set, so a
                // later scan can add them again.
                var pkg = this[i].AppPackageModel;
                if (pkg == null || !scannedSet.Contains(pkg)) {
                    if (pkg != null) {
                        _hydratedPackages.Remove(pkg);
                    }

                    RemoveAt(i);
                }
            }

            // A package that already has a row keeps it; the others get a fresh row at the end.
            foreach (var pkg in appPackageList) {
                // New rows are not filtered here. _Init's RefreshDataGrid filters all rows
                // afterwards, so calling Init on its own would leave new rows unfiltered.
                if (_hydratedPackages.Add(pkg)) {
                    Add(new AppPackageVM(ActiveDataGrid, this, pkg, isTest: true));
                }
            }

            // Numbering runs after the removals and additions, so the indices reflect the final
            // set of orphaned rows.
            AssignOrphanedDuplicateIndices();

            // Every row, kept or new, gets RefreshAfterScan here. ReconcileWith, by contrast,
            // refreshes only the rows it added.
            foreach (var item in this) {
                item.RefreshAfterScan();
            }
        }

        /// <summary>
        /// Reconciles the view against a freshly-scanned package list without restructuring it:
        /// each existing row is matched to a scanned package by `ScanIdentity` and rebound onto the
        /// fresh instance; rows whose package disappeared are removed and brand-new packages get
        /// new rows. The grid's sort and selection survive, since the rows are kept.
        /// </summary>
        public void ReconcileWith(IReadOnlyList<AppPackage> scannedPackages) {
            // Unlike Init, matching is by ScanIdentity rather than by reference. A rescan that
            // produces new package objects for the same apps therefore keeps their rows and
            // rebinds them.
            var grid = ActiveDataGrid;
            if (grid == null || scannedPackages == null) {
                return;
            }

            // Rows are grouped, in collection order, into one queue per ScanIdentity, compared
            // ordinally and so case-sensitively; duplicate identities are then matched one to one.
            // Example: two rows with identity X and a scan with three X packages. The first two
            // packages rebind those rows in order and the third becomes a fresh row. Rows without
            // a model never enter the map and are removed below.
            var existingByIdentity = new Dictionary<string, Queue<AppPackageVM>>(StringComparer.Ordinal);
            foreach (var row in this) {
                var pkg = row.AppPackageModel;
                if (pkg == null) continue;
                if (!existingByIdentity.TryGetValue(pkg.ScanIdentity, out var queue)) {
                    queue = new Queue<AppPackageVM>();
                    existingByIdentity[pkg.ScanIdentity] = queue;
                }

                queue.Enqueue(row);
            }

            var surviving = new HashSet<AppPackageVM>(ReferenceEqualityComparer.Instance);
            var fresh = new List<AppPackage>();

            foreach (var pkg in scannedPackages) {
                if (pkg == null) continue;

                // A queue emptied by earlier matches sends the package to the fresh list, so
                // surplus duplicates still get rows.
                if (existingByIdentity.TryGetValue(pkg.ScanIdentity, out var queue) && queue.Count > 0) {
                    // Identity-matched — rebind the existing row onto the fresh package rather
                    // than re-adding it.
                    var vm = queue.Dequeue();
                    vm.RebindModel(pkg);
                    surviving.Add(vm);
                } else {
                    fresh.Add(pkg);
                }
            }

            // Drop every row that was not matched; loop downward so removing by index doesn't
            // disturb the positions of not-yet-visited rows.
            for (int i = Count - 1; i >= 0; i--) {
                // Removal happens only after all matching is done, so a rebound row is never
                // removed. Only rows left unmatched in their queues, or rows without a model, are
                // removed.
                if (!surviving.Contains(this[i])) {
                    RemoveAt(i);
                }
            }

            // Fresh rows are filtered before they are added, as in MergeSnapshot. Survivors are
            // not passed through FilterItem here.
            foreach (var pkg in fresh) {
                var vm = new AppPackageVM(grid, this, pkg, isTest: true);
                FilterItem(vm);
                Add(vm);
            }

            // The reference set is rebuilt from the scanned instances, because rebound rows now
            // hold the fresh objects. A later MergeSnapshot or Init then recognises them by
            // reference.
            _hydratedPackages.Clear();
            foreach (var pkg in scannedPackages) {
                if (pkg != null) {
                    _hydratedPackages.Add(pkg);
                }
            }

            AssignOrphanedDuplicateIndices();

            // Only the newly added rows get the post-scan refresh; rebound survivors are left
            // as RebindModel put them.
            foreach (var row in this) {
                // Survivors are skipped, so the post-scan refresh runs only for rows created in
                // this call.
                if (surviving.Contains(row)) continue;
                row.RefreshAfterScan();
            }
        }

        /// <summary>
        /// Numbers orphaned rows that share the same <see cref="OrphanedClassification.ResourceKeyPrefix"/>
        /// 1..N via <see cref="AppPackageVM.OrphanedDuplicateIndex"/>, so duplicates can be told apart.
        /// Called from both <see cref="Init"/> and <see cref="ReconcileWith"/>.
        /// </summary>
        private void AssignOrphanedDuplicateIndices() {
            // Only orphaned or orphaned-desktop rows that have a classification take part; they
            // are grouped by ResourceKeyPrefix.
            var groups = this
                .Where(vm => vm.IsOrphanedApp || vm.IsOrphanedDesktopApp)
                .Where(vm => vm.AppPackageModel?.OrphanedClassification != null)
                .GroupBy(vm => vm.AppPackageModel!.OrphanedClassification!.ResourceKeyPrefix);

            foreach (var group in groups) {
                // A group of one gets no index assigned here.
                if (group.Count() <= 1) {
                    continue;   // singleton clusters keep their bare header — no duplicate to disambiguate.
                }

                // Indices follow collection order within a group. Example: three orphaned rows
                // sharing one prefix get 1, 2 and 3 in the order they sit in the list.
                int index = 1;
                foreach (var vm in group) {
                    vm.OrphanedDuplicateIndex = index++;
                }
            }
        }

        #endregion

        #region SELECT
        public bool? Selected {
            get {
                // Tri-state over SelectablePackages: equal counts give true, zero selected gives
                // false, anything in between gives null. Example: 2 of 5 selectable rows selected
                // gives null. Only counts are compared. With no selectable rows and nothing
                // selected the result is true, and selected rows outside the subset still count
                // toward the selected total.
                var selectedPackagesCount = SelectedPackages.Count();

                if (selectedPackagesCount != SelectablePackages.Count()) {
                    return selectedPackagesCount == 0 ? false : null;
                }

                return true;
            }
            set {
                // Writing null deselects, because GetValueOrDefault turns it into false. The write
                // is skipped when the value already matches the current state.
                if (value != Selected) {
                    SetSelected(value.GetValueOrDefault());
                }
            }
        }

        /// <summary>
        /// Returns true only when the selection actually changed. Selecting an already selected
        /// row, or deselecting an unselected one, returns false.
        /// </summary>
        public bool SetSelected(string fullname, bool value) {
            try {
                // First throws when no visible row has this Fullname, and the empty catch turns
                // that into a plain false. If several visible rows share the name, only the first
                // is touched.
                AppPackageVM package = this.First(p => (p.IsHidden == false
                                                     && p.Fullname == fullname));

                return InvokeOnGrid(g => {
                    if (value) {
                        if (!g.SelectedItems.Contains(package)) {
                            g.SelectedItems.Add(package);
                            return true;
                        }
                    } else if (g.SelectedItems.Contains(package)) {
                        g.SelectedItems.Remove(package);
                        return true;
                    }
                    return false;
                });
            } catch {
            } finally {
                // Stats are refreshed whether or not the selection changed, and even when an
                // exception was swallowed.
                UpdateStats();
            }
            return false;
        }

        /// <summary>
        /// Selects or deselects every row in SelectablePackages; rows outside that subset keep
        /// their selection state. Errors are swallowed.
        /// </summary>
        public void SetSelected(bool value) {
            try {
                InvokeOnGrid(g => {
                    if (!value) {
                        // Deselecting walks a list copy of the subset. Selecting checks Contains
                        // first, so no row is added twice.
                        foreach (var p in SelectablePackages.ToList()) {
                            g.SelectedItems.Remove(p);
                        }
                    } else {
                        foreach (var p in SelectablePackages) {
                            if (!g.SelectedItems.Contains(p)) {
                                g.SelectedItems.Add(p);
                            }
                        }
                    }
                });
            } catch {}
        }

        /// <summary>
        /// SelectAll works on the grid itself, so unlike SetSelected(true) it is not limited to
        /// SelectablePackages.
        /// </summary>
        public void SelectAllVisiblePackages() {
            try {
                InvokeOnGrid(g => g.SelectAll());
            } catch {}
        }

        /// <summary>
        /// Clears the grid selection outright, including rows outside SelectablePackages.
        /// </summary>
        public void DeselectAll() {
            try {
                InvokeOnGrid(g => g.SelectedItems.Clear());
            } catch { }
        }

        /// <summary>
        /// Replaces the current selection with exactly the packages given
        /// (hidden packages are skipped) and, optionally, brings the first one into view.
        /// Returns the packages that could not be selected, for the caller's feedback.
        /// </summary>
        public List<AppPackageVM> SelectOnly(IEnumerable<AppPackageVM> packages, bool scrollIntoView = true) {
            // Duplicates are removed, so a row is neither added nor reported twice. packages must
            // not be null.
            var wanted = packages.Distinct().ToList();
            var notSelectable = new List<AppPackageVM>();

            try {
                InvokeOnGrid(g => {
                    g.SelectedItems.Clear();
                    foreach (var p in wanted) {
                        // A row can be selected here only when it is not hidden and the grid's
                        // Items contains it. Every other row is returned, so the caller can say
                        // which rows were left out.
                        if (!p.IsHidden && g.Items.Contains(p)) {
                            g.SelectedItems.Add(p);
                        } else {
                            notSelectable.Add(p);
                        }
                    }

                    // Scrolls to the first row in SelectedItems, which is not necessarily the
                    // first requested package.
                    if (scrollIntoView && g.SelectedItems.Count > 0) {
                        g.ScrollIntoView(g.SelectedItems[0]);
                    }
                });
            } catch {
                // On any exception the whole request is reported back as not selectable, including
                // rows that were selected before the failure.
                return wanted;
            }

            return notSelectable;
        }

        public int CountSelectedUninstallable => SelectedPackages.Count(p => p.IsNotUninstallable);

        /// <summary>
        /// True when the entries selected for uninstall are all orphaned leftovers
        /// — then they may always use the "Leftovers" data removal mode (0.10.5.2).
        /// </summary>
        public bool AreSelectedUninstallablesLeftovers {
            get {
                var selection = SelectedPackagesForUninstall;
                // An empty list gives false. The list is SelectedPackagesForUninstall, so when
                // SingleActionTarget is set, that row alone decides the result.
                return selection.Count > 0 && selection.All(p => p.IsLeftover);
            }
        }

        public void SetSelected(ComponentType componentType, bool value) {
            try {
                InvokeOnGrid(g => {
                    // A row matches when all of its own ComponentType flags are contained in the
                    // given mask, so one call can cover several kinds of row. Rows that are
                    // already selected are not added again.
                    foreach (var p in SelectablePackages.Where(p => componentType.HasFlag(p.ComponentType))) {
                        if (value) {
                            if (!g.SelectedItems.Contains(p)) {
                                g.SelectedItems.Add(p);
                            }
                        } else {
                            g.SelectedItems.Remove(p);
                        }
                    }
                });
            } catch { }
        }

        public void SetSelected(RecommendationType recommendation, bool value) {
            try {
                InvokeOnGrid(g => {
                    // Same matching as for component types, applied to the row's Recommendation
                    // flags; a row without a recommendation is never taken.
                    foreach (var p in SelectablePackages.Where(p => p.Recommendation != RecommendationType.None && recommendation.HasFlag(p.Recommendation))) {
                        if (value) {
                            if (!g.SelectedItems.Contains(p)) {
                                g.SelectedItems.Add(p);
                            }
                        } else {
                            g.SelectedItems.Remove(p);
                        }
                    }
                });
            } catch { }
        }

        /// <summary>
        /// Tri-state like Selected, but restricted to the matching rows and false when none match.
        /// Example: 4 matching rows with 4 selected gives true, 1 selected gives null, 0 gives
        /// false. Without a grid the fallback is false.
        /// </summary>
        public bool? GetSelected(ComponentType componentType = ComponentType.All) {
            var matchingPackages = SelectablePackages.Where(p => componentType.HasFlag(p.ComponentType)).ToList();
            if (matchingPackages.Count == 0) return false;

            return InvokeOnGrid(g => {
                var selectedItems = g.SelectedItems;
                var selectedForMatching = matchingPackages.Count(p => selectedItems.Contains(p));

                if (selectedForMatching != matchingPackages.Count) {
                    return selectedForMatching == 0 ? false : (bool?)null;
                }
                return true;
            }, false);
        }

        /// <summary>
        /// True when any matching selectable row has IsNotUninstallable set; any exception gives
        /// false.
        /// </summary>
        public bool GetNotUninstallable(ComponentType componentType = ComponentType.All) {
            try {
                return SelectablePackages.Where(p => componentType.HasFlag(p.ComponentType)).Any(p => p.IsNotUninstallable);
            } catch {
                return false;
            }
        }
        #endregion

        #region Uninstall
        /// <summary>
        /// Wraps any failure that ends a whole run. NameOfApplication carries the display name of
        /// the last app the run started, and stays empty when the run failed before reaching one.
        /// </summary>
        public class InstallOrUninstallException : Exception {
            public string NameOfApplication { get; set; }
            public InstallOrUninstallException() { }
            public InstallOrUninstallException(string message) : base(message) { }
            public InstallOrUninstallException(string nameOfApplication, string message, Exception inner)
                : base(message, inner) {
                NameOfApplication = nameOfApplication;
            }
        }

        /// <summary>
        /// Convenience overload that takes the live selection as the uninstall list.
        /// </summary>
        public bool Uninstall(BackgroundWorker worker, AppPackage.RemovalType removalType) => Uninstall(worker, removalType, null);

        /// <summary>
        /// Uninstalls <paramref name="packages"/> — a snapshot of the selection captured by the
        /// caller — falling back to the live selection (`SelectedPackagesForUninstall`) when no
        /// snapshot was passed. Returns false when the run was cancelled.
        /// </summary>
        public bool Uninstall(BackgroundWorker worker, AppPackage.RemovalType removalType, IEnumerable<AppPackageVM> packages) {
            var nameOfApp = string.Empty;
            try {
                // The list is copied once at the start, so selection changes made later do not
                // affect a running uninstall.
                var toUninstall = (packages ?? SelectedPackagesForUninstall).ToList();
                // Decides whether the removal type matters for this run. When no Windows app is
                // involved, the removal type is reported as not applicable up front and left out
                // of the final status.
                bool anyWindowsApp = toUninstall.Any(p => p?.IsWindowsApp == true);

                // No Windows app in this run: the removal scope does not apply.
                if (!anyWindowsApp) {
                    worker.ReportProgress(0, new ActionDialog.Status {
                        Progress = ActionDialog.Status.ProgressType.CurrentAppProgress,
                        ScopeNotApplicable = true
                    });
                }

                // Run totals. removedCount counts clean removals. rebootNames collects apps
                // scheduled for removal at restart or needing a restart. failures holds skipped
                // apps with their reasons. lockedFileChoiceForRest stays null until the user ticks
                // the apply-to-all box.
                int currentCount = 0;
                int removedCount = 0;
                int totalCount = toUninstall.Count;
                var failures = new List<ActionDialog.UninstallFailure>();
                var finishedNames = new List<string>();
                var rebootNames = new List<string>();
                LockedFileChoice? lockedFileChoiceForRest = null;

                Internals.Log?.Info("Starting uninstall of {0} app(s) (removal type: {1}).", totalCount, removalType);

                // Cancellation is checked both before and after waiting on PauseEvent, so a cancel
                // requested while paused stops the run before the next app starts. A cancelled run
                // returns false without sending a final status.
                foreach (var package in toUninstall) {
                    if (worker.CancellationPending) {
                        return false;
                    }

                    MainWindow.Instance?.PauseEvent?.WaitOne();
                    if (worker.CancellationPending) {
                        return false;
                    }

                    // CurrentCount is reported as currentCount + 1 before the increment, and the
                    // increment happens before the work. The Running status and the per-app
                    // progress therefore show the same 1-based position; for example, the first
                    // app reports 1 of totalCount in both.
                    worker.ReportProgress(0, new ActionDialog.Status {
                        Progress = ActionDialog.Status.ProgressType.Running,
                        Package = package,
                        CurrentCount = currentCount + 1,
                        TotalCount = totalCount
                    });

                    nameOfApp = package?.DisplayName;
                    currentCount++;

                    try {
                        // An app counts as removed only when this call returns without throwing.
                        // If the package also flags a needed restart, a named app is added to
                        // rebootNames as well and so appears in both lists.
                        UninstallAskingAboutBackup(package, removalType,
                            new WorkerAppProgress(worker, package, currentCount, totalCount));
                        removedCount++;
                        if (!string.IsNullOrEmpty(nameOfApp)) {
                            finishedNames.Add(nameOfApp!);
                            if (package?.AppPackage?.RestartRequired == true) {
                                rebootNames.Add(nameOfApp!);
                            }
                        }

                        worker.ReportProgress(0, new ActionDialog.Status {
                            Progress = ActionDialog.Status.ProgressType.FinishedPackage,
                            Package = package
                        });
                    } catch (ElevationDeclinedException) {
                        // A declined elevation is rethrown, whether it arrives directly or wrapped
                        // in InstallOrUninstallException. It then ends the whole run through the
                        // outer catch instead of being recorded as one skipped app.
                        throw;
                    } catch (InstallOrUninstallException ex) when (ex.InnerException is ElevationDeclinedException) {
                        throw;
                    } catch (FileLockedByAtLeastOneProcessException locked) {
                        // Something was still holding a file of the app. Never just fail: the user
                        // decides whether to close those processes, remove on reboot, or skip.
                        LockedFileChoice lockedChoice;
                        // A remembered choice is reused without a prompt. Example: the user picked
                        // Close processes for all remaining apps, and a later app is locked only
                        // by processes that cannot be closed. That app is skipped instead of
                        // retried.
                        if (lockedFileChoiceForRest is LockedFileChoice repeated) {
                            // The user ticked "for all remaining apps in use" earlier — no re-prompt;
                            // but only honour a "Close processes" repeat if THIS app actually has a
                            // closeable process now too.
                            var anotherCloseable = locked.Lockers?.Any(l => l.CanBeClosed) == true;
                            lockedChoice = repeated == LockedFileChoice.CloseProcesses && !anotherCloseable
                                ? LockedFileChoice.Skip
                                : repeated;
                            Internals.Log?.Info("Locked app '{0}': applying the choice kept for all remaining apps ({1}) without prompting.", nameOfApp, lockedChoice);
                        } else {
                            // Only offer "for all remaining" when this isn't the last package.
                            (lockedChoice, bool applyToAll) = PromptForLockedApp(nameOfApp, locked, currentCount < totalCount);
                            // Only an answer the user opted to apply to all is remembered;
                            // otherwise the next locked app prompts again.
                            if (applyToAll) {
                                lockedFileChoiceForRest = lockedChoice;
                                Internals.Log?.Info("User chose {0} for all remaining apps in use — no further locked-file prompts this run.", lockedChoice);
                            }
                        }

                        // For Close processes, the lockers are closed and the uninstall is retried
                        // once through package.Uninstall. Success counts as a clean removal; any
                        // failure of the retry becomes a skip with the retry's own reason.
                        if (lockedChoice == LockedFileChoice.CloseProcesses) {
                            try {
                                package?.AppPackage?.CloseLockingProcesses(locked.LockingProcessInfos, App.ElevationService);
                                package?.Uninstall(removalType, App.ElevationService,
                                    new WorkerAppProgress(worker, package, currentCount, totalCount));
                                removedCount++;
                                if (!string.IsNullOrEmpty(nameOfApp)) {
                                    finishedNames.Add(nameOfApp!);
                                }

                                worker.ReportProgress(0, new ActionDialog.Status {
                                    Progress = ActionDialog.Status.ProgressType.FinishedPackage,
                                    Package = package
                                });
                            } catch (Exception retryEx) {
                                // Still locked, or the processes refused to close — count it as
                                // skipped rather than failing the whole run.
                                Internals.Log?.Info("Retry after closing processes failed for '{0}' — {1}", nameOfApp, retryEx.Message);
                                failures.Add(new ActionDialog.UninstallFailure { Package = package, Reason = BuildSkipReason(retryEx) });
                            }
                        } else if (lockedChoice == LockedFileChoice.RemoveOnReboot) {
                            // Scheduled for deletion after the next restart — counted separately
                            // from both clean removals and skips.
                            try {
                                // Scheduling returns true when the removal was queued for restart.
                                // Such apps go to rebootNames but not to removedCount. A false
                                // result is recorded as a file-locked skip, and an exception is
                                // recorded with its own reason.
                                if (package?.AppPackage?.ScheduleRemovalOnReboot(removalType, App.ElevationService,
                                        new WorkerAppProgress(worker, package, currentCount, totalCount)) == true) {
                                    if (!string.IsNullOrEmpty(nameOfApp)) {
                                        rebootNames.Add(nameOfApp!);
                                    }

                                    worker.ReportProgress(0, new ActionDialog.Status {
                                        Progress = ActionDialog.Status.ProgressType.FinishedPackage,
                                        Package = package
                                    });
                                } else {
                                    failures.Add(new ActionDialog.UninstallFailure { Package = package, Reason = BuildSkipReason(locked) });
                                }
                            } catch (Exception scheduleEx) {
                                Internals.Log?.Info("Scheduling reboot-removal failed for '{0}' — {1}", nameOfApp, scheduleEx.Message);
                                failures.Add(new ActionDialog.UninstallFailure { Package = package, Reason = BuildSkipReason(scheduleEx) });
                            }
                        } else {
                            Internals.Log?.Info("Skipping locked app '{0}' at user request.", nameOfApp);
                            failures.Add(new ActionDialog.UninstallFailure { Package = package, Reason = BuildSkipReason(locked) });
                        }
                    } catch (Exception ex) {
                        // Any other failure is recorded and the run continues with the next app. A
                        // scope mismatch gets the scope message; any other exception gets its
                        // reason from BuildSkipReason. OffersForcedUninstall decides per app
                        // whether manual uninstall is offered.
                        Internals.Log?.Info("Skipping '{0}' — {1}", nameOfApp, ex.Message);
                        failures.Add(new ActionDialog.UninstallFailure {
                            Package = package,
                            // A package not installed in the chosen scope is reported as such,
                            // not as an error.
                            Reason = ex is ScopeNotApplicableException || ex.InnerException is ScopeNotApplicableException
                                ? global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Skip_NotInstalledForScope
                                : BuildSkipReason(ex),
                            OffersForcedUninstall = OffersForcedUninstall(ex, package)
                        });
                    }
                }

                Internals.Log?.Info("Uninstall finished: {0} removed, {1} scheduled for restart, {2} skipped, {3} total.", removedCount, rebootNames.Count, failures.Count, totalCount);

                // One summary status ends the run: FinishedWithErrors when any failure was
                // recorded. Empty name and failure lists are sent as null, and RemovalType is null
                // when no Windows app was involved.
                worker.ReportProgress(0, new ActionDialog.Status {
                    Progress = failures.Count > 0 ? ActionDialog.Status.ProgressType.FinishedWithErrors
                                                 : ActionDialog.Status.ProgressType.Finished,
                    TotalCount = totalCount,
                    RemovedCount = removedCount,
                    RemovedNames = finishedNames.Count > 0 ? finishedNames : null,
                    RebootNames = rebootNames.Count > 0 ? rebootNames : null,
                    Failures = failures.Count > 0 ? failures : null,
                    RemovalType = anyWindowsApp ? removalType : null
                });
            } catch (Exception ex) {
                // Anything escaping the loop, a declined elevation included, is wrapped with the
                // name of the app being processed. No final status is sent on this path.
                throw new InstallOrUninstallException(nameOfApp, "Error during uninstall", ex);
            }

            // A completed run returns true even when some apps were skipped; those are reported
            // only through the final status.
            return true;
        }

        /// <summary>
        /// A failed uninstall of a desktop app, defect entry or orphaned desktop app offers
        /// "Uninstall manually..." when the uninstaller really failed.
        /// </summary>
        private static bool OffersForcedUninstall(Exception ex, AppPackageVM package) =>
            (package?.IsDesktopApp == true || package?.IsDefectApp == true || package?.IsOrphanedDesktopApp == true)
            && UninstallerFailedException.IsRealFailure(ex);

        /// <summary>
        /// Uninstalls one app. While a removal backup is active, the app's folder and uninstall key
        /// are saved first (a Store app's state is only noted); a backup that fails throws
        /// RemovalBackupFailedException and the app is not removed.
        /// </summary>
        private static void UninstallAskingAboutBackup(AppPackageVM package, AppPackage.RemovalType removalType, IProgress<AppActionProgress> progress) {
            AppPackage app = package?.AppPackage;
            if (app != null && RemovalBackup.Current is RemovalBackup backup) {
                backup.SaveBefore(app);
            }
            package?.Uninstall(removalType, App.ElevationService, progress);
        }

        /// <summary>
        /// Turns an uninstall failure into the short human reason shown in the
        /// completion dialog's details list. Unwraps one level of InnerException.
        /// </summary>
        private static string BuildSkipReason(Exception ex) {
            // Each check looks at the exception itself and one inner level, in a fixed order, and
            // the first match wins. For an uninstaller failure, "still running" comes first. Next
            // a recorded exit code gives either the cancelled text or the failed text with that
            // code, so exit code 5 shows 5 in the message. No exit code at all means the
            // uninstaller never started.
            if ((ex as UninstallerFailedException ?? ex.InnerException as UninstallerFailedException) is UninstallerFailedException failed) {
                if (failed.StillRunning) {
                    return global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Uninstaller_StillRunning;
                }

                return failed.ExitCode is int code
                    ? (failed.Cancelled
                        ? global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Uninstaller_Cancelled
                        : string.Format(global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Uninstaller_Failed, code))
                    : global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Uninstaller_NotStarted;
            }

            // A backup failure is described by the current RemovalBackup when one exists;
            // otherwise the generic reason is used.
            if ((ex as RemovalBackupFailedException ?? ex.InnerException as RemovalBackupFailedException) is RemovalBackupFailedException backupFailed) {
                return RemovalBackup.Current?.DescribeFailure(backupFailed)
                    ?? global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Skip_Generic;
            }

            if (ex is FileLockedByAtLeastOneProcessException || ex.InnerException is FileLockedByAtLeastOneProcessException) {
                return global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Skip_FileLocked;
            }

            // The refused path is placed into the message, so the user can see which folder
            // blocked the removal.
            if ((ex as UnsafeDeletionPathException ?? ex.InnerException as UnsafeDeletionPathException) is UnsafeDeletionPathException unsafePath) {
                return string.Format(global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Skip_ProtectedFolder, unsafePath.Path);
            }

            // HResult is shown as eight hex digits, so a negative value appears in two's
            // complement; for example, -1 becomes 0xFFFFFFFF.
            if ((ex as PackageRemovalFailedException ?? ex.InnerException as PackageRemovalFailedException) is PackageRemovalFailedException removalFailed) {
                return string.Format(global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Skip_WindowsError,
                    "0x" + removalFailed.HResult.ToString("X8"));
            }

            // The message names the account the package is installed for.
            if ((ex as InstalledForAnotherUserException ?? ex.InnerException as InstalledForAnotherUserException) is InstalledForAnotherUserException anotherUser) {
                return string.Format(global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Skip_AnotherUser, anotherUser.UserName);
            }

            // Anything unmatched gets the generic reason, including exceptions wrapped more than
            // one level deep.
            return global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Skip_Generic;
        }

        /// <summary>
        /// The three ways the user can decide about an app whose files are
        /// still locked when removal starts (0.10.5.1).
        /// </summary>
        private enum LockedFileChoice { CloseProcesses, RemoveOnReboot, Skip }

        /// <summary>
        /// Asks, on the UI thread, what to do about a locked-file failure. The
        /// returned bool is whether the user also opted into applying the same answer
        /// to every remaining app in the run without asking again.
        /// </summary>
        private static (LockedFileChoice choice, bool applyToAll) PromptForLockedApp(string appName, FileLockedByAtLeastOneProcessException lockEx, bool offerApplyToAll) {
            // A missing locker list is treated as empty. The message then has no process lines,
            // and the close option is not offered.
            var lockers = lockEx.Lockers ?? new List<LockerInfo>();
            bool anyCloseable = lockers.Any(l => l.CanBeClosed);
            // One bullet line per locking process, giving its name and process id.
            string lockerList = lockers.Count > 0
                ? string.Join(Environment.NewLine, lockers.Select(l => "•  " + string.Format(global::MelsaRa.AppBuster.WinApp.Properties.Resources.Msg_Uninstall_Error_FileLocked_Process, l.Name, l.Pid)))
                : string.Empty;
            string body = string.Format(global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Locked_Message, appName, lockerList);
            if (anyCloseable) {
                body += Environment.NewLine + Environment.NewLine + global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Locked_CloseNote;
            }

            // With no main window dispatcher there is nobody to ask. The app is skipped, and
            // nothing is remembered for the rest of the run.
            var dispatcher = MainWindow.Instance?.Dispatcher;
            if (dispatcher == null) {
                return (LockedFileChoice.Skip, false);
            }

            return dispatcher.Invoke(() => {
                // PauseEvent is reset while the dialog is open and set again in finally, so it is
                // released even if the dialog throws. The worker thread itself blocks in
                // Dispatcher.Invoke until the answer comes back.
                MainWindow.Instance?.PauseEvent?.Reset();
                try {
                    // Button1 appears only when some locker can be closed; otherwise the default
                    // moves to Button2. Button3 doubles as the cancel button.
                    var buttons = new MessageBoxEx.MessageBoxButtonOverride {
                        Button1 = anyCloseable ? global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Locked_Close : null,
                        Button2 = global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Locked_Reboot,
                        Button3 = global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Locked_Skip,
                        DefaultButton = anyCloseable ? MessageBoxEx.MessageBoxButtonOverride.Button.Button1 : MessageBoxEx.MessageBoxButtonOverride.Button.Button2,
                        CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button3,
                        // Only when another locked app might follow this same run.
                        CheckBoxText = offerApplyToAll ? global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Locked_ApplyToAll : null
                    };

                    var (result, applyToAll) = MessageBoxEx.Show(body, global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Locked_Title, buttons, MessageBoxImage.Warning, offerApplyToAll, false);

                    // OK means close processes only when that option was offered. Yes means remove
                    // on reboot. Every other result means skip.
                    var choice = result switch {
                        MessageBoxResult.OK => anyCloseable ? LockedFileChoice.CloseProcesses : LockedFileChoice.Skip,
                        MessageBoxResult.Yes => LockedFileChoice.RemoveOnReboot,
                        _ => LockedFileChoice.Skip
                    };
                    // The apply-to-all flag is kept only when the checkbox was offered, so the
                    // last app of a run cannot set a choice for the rest.
                    return (choice, offerApplyToAll && applyToAll);
                } finally {
                    MainWindow.Instance?.PauseEvent?.Set();
                }
            });
        }
        #endregion

        #region Install
        /// <summary>
        /// Turns an install failure into the short human reason shown in the
        /// completion dialog's details list (0.10.5.8) — missing package files are
        /// called out separately.
        /// </summary>
        private static string BuildInstallFailureReason(Exception ex) {
            // Checks the exception and one inner level. Missing package files take priority over
            // the HResult. A zero HResult, or an exception that is not an install failure, falls
            // through to the generic reason. Example: HResult -1 gives the failed text with
            // 0xFFFFFFFF.
            if ((ex as PackageInstallFailedException ?? ex.InnerException as PackageInstallFailedException) is PackageInstallFailedException installFailed) {
                if (installFailed.PackageFilesMissing) {
                    return global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Install_FilesMissing;
                }

                if (installFailed.HResult is int hr and not 0) {
                    return string.Format(global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Install_Failed,
                        "0x" + hr.ToString("X8"));
                }
            }

            return global::MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Install_Generic;
        }

        /// <summary>
        /// Installs each package in order on the worker thread. Unlike Uninstall it has no
        /// locked-file handling; a single failed install is recorded and the run moves on.
        /// </summary>
        public bool Install(BackgroundWorker worker, IEnumerable<AppPackageVM> packages = null) {
            var nameOfApp = string.Empty;
            try {
                // Same snapshot rule as Uninstall: the given packages if any, otherwise the live
                // install list.
                var toInstall = (packages ?? SelectedPackagesForInstall).ToList();
                int currentCount = 0;
                int totalCount = toInstall.Count;
                int finished = 0;
                var failures = new List<ActionDialog.UninstallFailure>();
                var finishedNames = new List<string>();   // 0.10.5.7

                foreach (var package in toInstall) {
                    if (worker.CancellationPending) {
                        return false;
                    }

                    // Same pause wait and double cancellation check as Uninstall. A cancel returns
                    // false without a final status.
                    MainWindow.Instance?.PauseEvent?.WaitOne();
                    if (worker.CancellationPending) {
                        return false;
                    }

                    // Here currentCount is incremented only after the work, so both the Running
                    // status and the per-app progress pass currentCount + 1 as the 1-based
                    // position.
                    worker.ReportProgress(0, new ActionDialog.Status {
                        Progress = ActionDialog.Status.ProgressType.Running,
                        Package = package,
                        CurrentCount = currentCount + 1,
                        TotalCount = totalCount
                    });

                    nameOfApp = package?.DisplayName;

                    try {
                        package?.Install(App.ElevationService, new WorkerAppProgress(worker, package, currentCount + 1, totalCount));
                        finished++;
                        if (!string.IsNullOrEmpty(nameOfApp)) {
                            finishedNames.Add(nameOfApp!);
                        }

                        worker.ReportProgress(0, new ActionDialog.Status {
                            Progress = ActionDialog.Status.ProgressType.FinishedPackage,
                            Package = package
                        });
                    } catch (ElevationDeclinedException) {
                        // An exception whose inner exception is a declined elevation fails the
                        // filter below. It also escapes to the outer catch and ends the run.
                        throw;
                    } catch (Exception sub) when (sub.InnerException is not ElevationDeclinedException) {
                        // One app failing to install must not abort the whole run.
                        Internals.Log?.Info("Could not install '{0}' — {1}", nameOfApp, sub.Message);
                        failures.Add(new ActionDialog.UninstallFailure { Package = package, Reason = BuildInstallFailureReason(sub) });
                    }

                    currentCount++;
                }

                worker.ReportProgress(0, new ActionDialog.Status {
                    Progress = failures.Count > 0 ? ActionDialog.Status.ProgressType.FinishedWithErrors
                                                 : ActionDialog.Status.ProgressType.Finished,
                    TotalCount = totalCount,
                    RemovedCount = finished,              // dialog reports "N app(s) installed."
                    RemovedNames = finishedNames.Count > 0 ? finishedNames : null,
                    Failures = failures.Count > 0 ? failures : null
                });
                return true;
            } catch (Exception ex) {
                throw new InstallOrUninstallException(nameOfApp, "Error during install", ex);
            }
        }
        #endregion
        /// <summary>
        /// Changing the view mode refilters all rows and clears the selection; assigning the same
        /// value does nothing.
        /// </summary>
        public ShowItemsType ShowItems {
            get => _ShowItems;
            set {
                if (_ShowItems != value) {
                    _ShowItems = value;
                    RefreshDataGrid();
                }
            }
        }
        #region Winget Updates
        /// <summary>
        /// Selected rows with an available winget update; this count drives
        /// IsUpdateForSelectedAppsPossible.
        /// </summary>
        public int CountSelectedForUpdate => SelectedPackages.Count(p => p.IsWingetUpdateAvailable);

        public int CountUpdatesAvailable => VisiblePackages.Count(p => p.IsWingetUpdateAvailable);

        public bool IsUpdateForSelectedAppsPossible => CountSelectedForUpdate > 0;

        /// <summary>
        /// Honours SingleActionTarget like the other action lists; in that case the
        /// update-available filter is skipped.
        /// </summary>
        public List<AppPackageVM> SelectedPackagesForUpdate {
            get {
                return SingleActionTarget == null
                    ? SelectedPackages.Where(p => p.IsWingetUpdateAvailable).ToList()
                    : new List<AppPackageVM> { SingleActionTarget };
            }
        }

        /// <summary>
        /// Checks winget for available upgrades and matches them to installed desktop apps.
        /// If winget is not available, this method returns immediately.
        /// </summary>
        public void CheckForWingetUpdates(CancellationToken cancellationToken = default) {
            // Runs synchronously. It only writes winget data onto packages and posts row refreshes
            // to the UI thread. When winget is missing or reports no upgrades, rows are left
            // untouched.
            if (!WingetManager.IsWingetAvailable) {
                Internals.Log?.Info("winget is not available on this system — update checks skipped.");
                return;
            }

            // Reads the cached upgrade list. UpdateViaWinget resets that cache after a run, so the
            // next check queries winget again.
            var availableUpgrades = WingetManager.GetAvailableUpgradesCached(cancellationToken);
            if (availableUpgrades.Count == 0) {
                Internals.Log?.Info("winget reported no available upgrades.");
                return;
            }

            Internals.Log?.Info("winget: {0} upgrade(s) available, matching against {1} installed apps.", availableUpgrades.Count, Count);

            // Winget ids already given to a row, compared case-insensitively. The set is handed to
            // every FindMatchingUpgrade call, so later rows are matched against the ids claimed so
            // far.
            var processedWingetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int matched = 0;
            // Ordering by the bool in descending order puts desktop apps first, so they are
            // matched before any other kind of row.
            foreach (var packageVM in this.OrderByDescending(p => p.IsDesktopApp)) {
                // Cancellation throws OperationCanceledException out of the loop. Rows matched so
                // far keep their winget data, and refreshes already posted still run.
                cancellationToken.ThrowIfCancellationRequested();

                var matchedUpgrade = WingetManager.FindMatchingUpgrade(
                    packageVM.DisplayName, packageVM.VersionText, availableUpgrades, processedWingetIds);

                if (matchedUpgrade != null && packageVM.AppPackage != null) {
                    // Defect/leftover entries must never become winget-update candidates (0.10.5.8).
                    // Claim the winget id so it's not handed to a different package — but do not
                    // offer it here.
                    if (packageVM.IsDefectApp || packageVM.IsOrphanedDesktopApp) {
                        processedWingetIds.Add(matchedUpgrade.Id);
                        Internals.Log?.Debug("winget: not offering {0} for \"{1}\" — defect or orphaned", matchedUpgrade.Id, packageVM.DisplayName);
                    } else if (string.Equals(packageVM.VersionText, matchedUpgrade.AvailableVersion, StringComparison.OrdinalIgnoreCase)) {
                        // The installed version already equals the available one, though winget
                        // still flags it as upgradeable — never offered as an available update.
                        processedWingetIds.Add(matchedUpgrade.Id);
                        Internals.Log?.Debug("winget: skipping \"{0}\" — already at available version {1}", packageVM.DisplayName, matchedUpgrade.AvailableVersion);
                    } else {
                        // The winget id and available version are written onto the package only
                        // here. The version check above is a plain case-insensitive string
                        // compare, so "1.2" and "1.2.0" count as different and the update is
                        // offered.
                        packageVM.AppPackage.WingetPackageId = matchedUpgrade.Id;
                        packageVM.AppPackage.WingetAvailableVersion = matchedUpgrade.AvailableVersion;
                        processedWingetIds.Add(matchedUpgrade.Id);
                        matched++;
                        Internals.Log?.Debug("winget: matched \"{0}\" → {1} (available: {2})", packageVM.DisplayName, matchedUpgrade.Id, matchedUpgrade.AvailableVersion);
                    }
                }

                // Posted for every row, matched or not, with BeginInvoke. The UI catches up
                // asynchronously and this loop does not wait for it.
                MainWindow.Instance?.Dispatcher.BeginInvoke(packageVM.RefreshWingetProperties);
            }

            Internals.Log?.Info("winget: matched {0} installed app(s) to available upgrades.", matched);
        }

        /// <summary>
        /// Updates selected packages via winget.
        /// </summary>
        public bool UpdateViaWinget(BackgroundWorker worker, IEnumerable<AppPackageVM> packages = null) {
            // Updates each package through winget on the worker thread, records every attempt in
            // the action history and collects failure reasons. Each upgrade is awaited
            // synchronously.
            var nameOfApp = string.Empty;
            try {
                int currentCount = 0;
                // The list is snapshotted once, as in Uninstall and Install.
                var toUpdate = (packages ?? SelectedPackagesForUpdate).ToList();
                int totalCount = toUpdate.Count;
                int updatedCount = 0;
                var finishedNames = new List<string>();
                var failures = new List<ActionDialog.UninstallFailure>();

                Internals.Log?.Info("Starting winget update of {0} app(s).", totalCount);

                foreach (var package in toUpdate) {
                    if (worker.CancellationPending) {
                        return false;
                    }

                    MainWindow.Instance?.PauseEvent?.WaitOne();
                    if (worker.CancellationPending) {
                        return false;
                    }

                    worker.ReportProgress(0, new ActionDialog.Status {
                        Progress = ActionDialog.Status.ProgressType.Running,
                        Package = package,
                        CurrentCount = currentCount + 1,
                        TotalCount = totalCount
                    });

                    nameOfApp = package?.DisplayName;

                    var wingetPackageId = package?.WingetPackageId;
                    // A row without a winget id gets no upgrade call and no history entry. It is
                    // still reported as finished, but counted in neither updatedCount nor
                    // failures.
                    if (!string.IsNullOrEmpty(wingetPackageId)) {
                        // GetAwaiter().GetResult() blocks the worker thread until winget finishes
                        // and rethrows a failure as its original exception. The outer catch then
                        // wraps that exception, which ends the run.
                        var result = Configuration.ServiceLocator.Winget.UpgradeAsync(
                            wingetPackageId, new WorkerAppProgress(worker, package, currentCount + 1, totalCount)).GetAwaiter().GetResult();

                        bool updateSucceeded = result.Success;
                        // Output is preferred over Error for the logged message. The history
                        // detail of a failure uses Error, or the formatted exit code when Error is
                        // null.
                        var message = result.Output ?? result.Error;

                        // The history is recorded here, synchronously, with the values of this run.
                        ActionHistory.Record(HistoryAction.Updated,
                            updateSucceeded ? HistoryOutcome.Succeeded : HistoryOutcome.Failed,
                            name: nameOfApp,
                            version: package?.AppPackageModel?.VersionText,
                            publisher: package?.AppPackageModel?.Publisher,
                            detail: updateSucceeded
                                ? (package?.WingetAvailableVersion is { Length: > 0 } wanted ? "-> " + wanted : wingetPackageId)
                                : result.Error ?? FormatWingetCode(result.ExitCode));

                        // The status text is set on the UI thread asynchronously. The closure
                        // captures this iteration's package and result, so later iterations do not
                        // change them.
                        MainWindow.Instance?.Dispatcher.BeginInvoke(() => {
                            if (package != null) {
                                package.WingetUpdateStatus = updateSucceeded
                                    ? global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateStatus_Success
                                    : global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateStatus_Failed;
                            }
                        });

                        if (updateSucceeded) {
                            updatedCount++;
                            if (!string.IsNullOrEmpty(nameOfApp)) {
                                finishedNames.Add(nameOfApp!);
                            }
                        } else {
                            failures.Add(new ActionDialog.UninstallFailure { Package = package, Reason = BuildUpdateFailureReason(result) });
                            Internals.Log?.Error("winget upgrade failed for {0} (exit code {1}, {2}): {3}",
                                wingetPackageId, FormatWingetCode(result.ExitCode), result.Failure, message);
                        }
                    }

                    // FinishedPackage is sent for every package, whether it was updated, failed or
                    // had no winget id.
                    worker.ReportProgress(0, new ActionDialog.Status {
                        Progress = ActionDialog.Status.ProgressType.FinishedPackage,
                        Package = package
                    });

                    currentCount++;
                }

                // totalCount here is the number of packages processed, including rows without a
                // winget id.
                Internals.Log?.Info("winget update finished: {0} app(s) processed, {1} failed.", totalCount, failures.Count);

                // Sources change after upgrades; the next check must ask winget again instead
                // of reusing the now-outdated result set.
                WingetManager.ResetUpgradeCache();

                // Summary status as in Uninstall, with RemovedCount carrying the number of
                // successful updates.
                worker.ReportProgress(0, new ActionDialog.Status {
                    Progress = failures.Count > 0 ? ActionDialog.Status.ProgressType.FinishedWithErrors
                                                 : ActionDialog.Status.ProgressType.Finished,
                    TotalCount = totalCount,
                    RemovedCount = updatedCount,
                    RemovedNames = finishedNames.Count > 0 ? finishedNames : null,
                    Failures = failures.Count > 0 ? failures : null
                });
                return true;
            } catch (Exception ex) {
                throw new InstallOrUninstallException(nameOfApp, "Error during winget update", ex);
            }
        }

        /// <summary>
        /// Turns a failed winget result into a short, non-technical reason for the
        /// failure list of the action dialog (0.10.5.7).
        /// </summary>
        private static string BuildUpdateFailureReason(WingetUpgradeResult result) {
            // Maps the failure kind to a reason. Unmapped kinds fall back to the generic text with
            // the code. NotRun and TimedOut are shown without a code, and every other mapped
            // reason gets the code appended. Example: DownloadFailed with exit code -1 gives the
            // with-code text, holding the download reason and 0xFFFFFFFF.
            string code = FormatWingetCode(result.ExitCode);
            string reason = result.Failure switch {
                WingetUpgradeFailure.NotRun => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_NotRun,
                WingetUpgradeFailure.TimedOut => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_TimedOut,
                WingetUpgradeFailure.TechnologyMismatch => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_TechnologyMismatch,
                WingetUpgradeFailure.AppInUse => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_AppInUse,
                WingetUpgradeFailure.InstallInProgress => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_InstallInProgress,
                WingetUpgradeFailure.RestartRequiredFirst => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_RestartFirst,
                WingetUpgradeFailure.DownloadFailed => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_DownloadFailed,
                WingetUpgradeFailure.HashMismatch => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_HashMismatch,
                WingetUpgradeFailure.BlockedByPolicy => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_BlockedByPolicy,
                WingetUpgradeFailure.Pinned => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_Pinned,
                WingetUpgradeFailure.NotFound => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_NotFound,
                WingetUpgradeFailure.SystemNotSupported => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_SystemNotSupported,
                WingetUpgradeFailure.UpgradeNotSupported => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_UpgradeNotSupported,
                WingetUpgradeFailure.AdminContextRequired => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_AdminContext,
                WingetUpgradeFailure.InsufficientDiskSpace => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_DiskFull,
                WingetUpgradeFailure.DependenciesNotMet => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_Dependencies,
                WingetUpgradeFailure.PackageSetupFailed => global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_SetupFailed,
                _ => null
            };

            if (reason == null) {
                return string.Format(global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_Generic, code);
            }

            return result.Failure is WingetUpgradeFailure.NotRun or WingetUpgradeFailure.TimedOut
                ? reason
                : string.Format(global::MelsaRa.AppBuster.WinApp.Properties.Resources.Winget_UpdateFailure_WithCode, reason, code);
        }

        /// <summary>
        /// Non-negative exit codes print in decimal, negative ones as eight hex digits, both with
        /// the invariant culture. Example: 3 gives "3" and -1 gives "0xFFFFFFFF".
        /// </summary>
        private static string FormatWingetCode(int exitCode) =>
            exitCode >= 0
                ? exitCode.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : string.Format(System.Globalization.CultureInfo.InvariantCulture, "0x{0:X8}", exitCode);

        /// <summary>
        /// Reports the progress of the app currently being processed through the worker
        /// as `ProgressType.CurrentAppProgress` — it never touches the overall counters.
        /// </summary>
        private sealed class WorkerAppProgress : IProgress<AppActionProgress> {
            /// <summary>
            /// Created per app call with that app's 1-based position, so its counters match the
            /// Running status sent just before.
            /// </summary>
            private readonly BackgroundWorker _worker;
            private readonly AppPackageVM _package;
            private readonly int _currentCount;
            private readonly int _totalCount;

            // Breadcrumb logging (0.10.5.3): only coarse breadcrumbs — status changes, and one
            // line per 20% bucket of the percentage — see `LogBreadcrumb`.
            private string _lastLoggedStatus;
            /// <summary>
            /// Starts at -1, a bucket no non-negative percentage can reach, so the first
            /// non-negative percentage is logged.
            /// </summary>
            private int _lastLoggedBucket = -1;

            public WorkerAppProgress(BackgroundWorker worker, AppPackageVM package, int currentCount, int totalCount) {
                _worker = worker;
                _package = package;
                _currentCount = currentCount;
                _totalCount = totalCount;
            }

            /// <summary>
            /// Every report goes to the worker at once; only the log output is thinned out.
            /// </summary>
            public void Report(AppActionProgress value) {
                _worker.ReportProgress(0, new ActionDialog.Status {
                    Progress = ActionDialog.Status.ProgressType.CurrentAppProgress,
                    Package = _package,
                    CurrentCount = _currentCount,
                    TotalCount = _totalCount,
                    CurrentAppPercent = value.Percent,
                    CurrentAppStatus = value.StatusText
                });

                LogBreadcrumb(value);
            }

            private void LogBreadcrumb(AppActionProgress value) {
                // Logs only when the status text changes to a new non-empty value or the
                // percentage enters a new 20% bucket.
                bool log = false;

                // Only a new, non-empty status counts as a change; statusless pings keep the
                // last logged status.
                string status = string.IsNullOrEmpty(value.StatusText) ? null : value.StatusText;
                if (status != null && status != _lastLoggedStatus) {
                    _lastLoggedStatus = status;
                    log = true;
                }

                // Percentages are only logged per distinct 20% bucket.
                if (value.Percent is int percent) {
                    // Integer division maps 0–19 to 0, 20–39 to 1, and so on up to 100, which maps
                    // to 5. Example: reports of 5, 12 and 25 log at 5 and 25 only. Going back to
                    // an earlier bucket also logs, since only the last bucket is remembered.
                    int bucket = percent / 20;
                    if (bucket != _lastLoggedBucket) {
                        _lastLoggedBucket = bucket;
                        log = true;
                    }
                }

                if (!log) {
                    return;
                }

                string name = _package?.DisplayName ?? "?";
                // The line uses the last logged status, which may come from an earlier report when
                // this one had none. It shows status and percent, percent only, or status only.
                string text = value.Percent is int pct && !string.IsNullOrEmpty(_lastLoggedStatus)
                    ? $"{_lastLoggedStatus} {pct}%"
                    : value.Percent is int anyPct ? $"{anyPct}%" : _lastLoggedStatus ?? string.Empty;
                Internals.Log?.Info("Progress: '{0}' — {1}", name, text);
            }
        }
        #endregion
    }
}
