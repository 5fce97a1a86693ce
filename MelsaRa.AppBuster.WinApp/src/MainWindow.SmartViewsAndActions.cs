/*
 * Sorts installed-app entries into smart views and areas, keeps each view's count, menu item and
 * tab badge in step, and applies the chosen sort to the main grid. Category predicates read an
 * item's ComponentType flags and the user settings. ComputeSmartViewCount runs them over the full
 * list, while UpdateCategoryViews refreshes the category collection views and then recounts. The
 * window also builds the About dialog and its support text. It starts install, update and
 * uninstall batches as a confirmation, an optional restore point, then a BackgroundWorker whose
 * progress runs in a modeless ActionDialog that keeps the main window disabled until it closes.
 */
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Security;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Dialogs;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Install;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using UiProperties = MelsaRa.Shared.Lib.UI.Properties;
using Resources = MelsaRa.AppBuster.WinApp.Properties.Resources;
using MelsaRa.AppBuster.WinApp.Globals;

namespace MelsaRa.AppBuster.WinApp
{
    public partial class MainWindow : IPremiumMainWindow, ISecurityMainWindow
    {
        /// <summary>
        /// Level 0 shows Update and Select All as toolbar buttons. Any higher level moves them into
        /// the overflow menu with its separator, and level 2 or above also hides the Uninstall
        /// label. Update appears in either place only while _batchUpdateAvailable is set. For
        /// example, level 1 with an update available hides the Update button, shows the overflow
        /// Update item and keeps the Uninstall label.
        /// </summary>
        private void SetBatchBarCompactLevel(int level)
        {
            BatchUpdateButton.Visibility = _batchUpdateAvailable && level == 0 ? Visibility.Visible : Visibility.Collapsed;
            BatchSelectAllButton.Visibility = level == 0 ? Visibility.Visible : Visibility.Collapsed;
            BatchMoreUpdateItem.Visibility = _batchUpdateAvailable && level > 0 ? Visibility.Visible : Visibility.Collapsed;
            BatchMoreSelectAllItem.Visibility = level > 0 ? Visibility.Visible : Visibility.Collapsed;
            BatchMoreOverflowSeparator.Visibility = level > 0 ? Visibility.Visible : Visibility.Collapsed;
            BatchUninstallLabel.Visibility = level < 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Finds the grid column whose SortMemberPath matches the selected option by ordinal
        /// comparison and sorts by it in the direction EffectiveSortDirection gives. It returns
        /// without sorting when no option is chosen or the grid has no columns yet.
        /// </summary>
        private void ApplySort()
        {
            SortOption? option = _selectedSort;
            if (option is null)
            {
                return;
            }

            var dataGrid = InstalledAppsDataGridControl?.DataGrid;
            if (dataGrid is null || dataGrid.Columns.Count == 0)
            {
                return;
            }

            // If no column's SortMemberPath matches, the index stays 0 and the first column is
            // used.
            int columnIndex = 0;
            for (int i = 0; i < dataGrid.Columns.Count; i++)
            {
                if (string.Equals(dataGrid.Columns[i].SortMemberPath, option.SortMemberPath, StringComparison.Ordinal))
                {
                    columnIndex = i;
                    break;
                }
            }

            dataGrid.Sort(columnIndex, EffectiveSortDirection(option));
            // In the Updates area, once ranks are set, a descending UpdateRank key is inserted at
            // position 0. It becomes the primary key, and the chosen column only orders items of
            // equal rank. This runs after Sort so the rank key lands ahead of the column key.
            if (_ActiveArea == AppArea.Updates && _UpdateRanksSet)
            {
                dataGrid.Items.SortDescriptions.Insert(0,
                    new SortDescription(nameof(AppPackageVM.UpdateRank), ListSortDirection.Descending));
            }
        }

        public bool ShowRecentlyInstalledOnly
        {
            get => _showRecentlyInstalledOnly;
            // Only a real change refreshes the views and counts, so repeated assignments of the
            // same value do no work.
            set
            {
                if (_showRecentlyInstalledOnly != value)
                {
                    _showRecentlyInstalledOnly = value;
                    UpdateCategoryViews();
                }
            }
        }

        /// <summary>
        /// Uses local time and an inclusive bound: an item installed 30.0 days ago counts, one
        /// installed 30.5 days ago does not. An item without an AppPackage or an InstalledDate is
        /// never recent.
        /// </summary>
        private static bool IsRecentlyInstalled(AppPackageVM item)
        {
            return item.AppPackage?.InstalledDate is { } installDate
                && (DateTime.Now - installDate).TotalDays <= 30;
        }

        /// <summary>
        /// Every Cleanup-area view collapses to SmartView.Cleanup. Only My Computer views are
        /// stored in _AppsAreaView, so while another area is shown the filter control keeps
        /// displaying the last My Computer view. The tab is switched when asked or when the list
        /// area is already visible. Then the view is applied, re-sorted and the empty hint updated,
        /// in that order.
        /// </summary>
        private void NavigateToInstalled(SmartView view, bool selectTab = true)
        {
            AppArea area = AreaOf(view);
            if (area == AppArea.Cleanup)
            {
                view = SmartView.Cleanup;
            }
            if (area == AppArea.Apps)
            {
                _AppsAreaView = view;
            }
            if (selectTab || IsListAreaShown)
            {
                SelectListAreaTab(area);
            }
            AppsFilter.SetSelectedViewSilent(area == AppArea.Apps ? view : _AppsAreaView);
            ApplySmartView(view);
            ApplySort();
            UpdateNoAppsHint();
        }

        /// <summary>
        /// Coalesces calls: any number of calls before the dispatcher runs produce one
        /// UpdateCleanupAreaBar at Background priority.
        /// </summary>
        public void RefreshOverviewStorage()
        {
            if (_CleanupSizeRefreshPending)
            {
                return;
            }
            _CleanupSizeRefreshPending = true;
            Dispatcher.BeginInvoke(() =>
            {
                // The flag is cleared before the update, so a call made during
                // UpdateCleanupAreaBar schedules one more pass.
                _CleanupSizeRefreshPending = false;
                UpdateCleanupAreaBar();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Keeps only AppPackageVM entries of the view and skips other objects. A null view yields
        /// an empty sequence.
        /// </summary>
        private static IEnumerable<AppPackageVM> GetViewItems(ListCollectionView? view)
            => view?.Cast<object>().OfType<AppPackageVM>() ?? Enumerable.Empty<AppPackageVM>();

        /// <summary>
        /// Each view re-evaluates its filter first, null views being skipped. Grouping is then
        /// cleared and columns set, and the counts are recomputed last from the full list.
        /// </summary>
        private void UpdateCategoryViews()
        {
            InstalledItemsView?.Refresh();
            HiddenItemsView?.Refresh();
            NewlyDiscoveredItemsView?.Refresh();
            UpdatesAvailableItemsView?.Refresh();
            CleanupItemsView?.Refresh();
            OrphanedItemsView?.Refresh();
            DefectAppsItemsView?.Refresh();
            SystemItemsView?.Refresh();
            FrameworkItemsView?.Refresh();
            ApplyGroupingAndColumnVisibility(InstalledAppsAppPackageDataGrid);
            UpdateSmartViewCounts();
        }

        private void UpdateSmartViewCounts()
        {
            // Each count goes to the filter control and disables its menu item when it is zero.
            // The Updates and Cleanup counts also feed their area tabs.
            foreach (SmartView view in AllSmartViews)
            {
                int count = ComputeSmartViewCount(view);
                AppsFilter.SetCount(view, count);
                System.Windows.Controls.MenuItem? menu = GetSmartViewMenuItem(view);
                if (menu is not null)
                {
                    menu.IsEnabled = count > 0;
                }
                if (view == SmartView.UpdatesAvailable)
                {
                    UpdateUpdatesAreaTab(count);
                }
                else if (view == SmartView.Cleanup)
                {
                    UpdateCleanupAreaTab(count);
                }
            }
        }

        /// <summary>
        /// Only six views have a menu entry; the rest map to null, and callers skip them.
        /// </summary>
        private System.Windows.Controls.MenuItem? GetSmartViewMenuItem(SmartView view) => view switch
        {
            SmartView.All => Menu_View_SmartView_All,
            SmartView.RecentlyInstalled => Menu_View_SmartView_RecentlyInstalled,
            SmartView.NewlyDiscovered => Menu_View_SmartView_NewlyDiscovered,
            SmartView.Hidden => Menu_View_SmartView_Hidden,
            SmartView.Desktop => Menu_View_SmartView_Desktop,
            SmartView.Windows => Menu_View_SmartView_Windows,
            _ => null,
        };

        /// <summary>
        /// Counts over the whole AppPackageListVM, not a filtered view, so a count does not depend
        /// on the view currently shown. The recently-installed toggle is not applied here either,
        /// because the All view uses the base rule.
        /// </summary>
        private int ComputeSmartViewCount(SmartView view)
        {
            int count = 0;
            foreach (AppPackageVM item in AppPackageListVM)
            {
                if (MatchesSmartViewCount(view, item))
                {
                    count++;
                }
            }
            return count;
        }

        private static bool MatchesSmartViewCount(SmartView view, AppPackageVM item)
        {
            // With the Microsoft filter on, Microsoft apps are left out of every count.
            if (AppConfig.UserSettings.FilterMicrosoftApps && item.IsMicrosoftApp)
            {
                return false;
            }

            return view switch
            {
                SmartView.All => IsBaseInstalledCategory(item),
                SmartView.RecommendedRemoval => IsBaseInstalledCategory(item) && !item.HasNoRecommendation,
                SmartView.RecentlyInstalled => IsBaseInstalledCategory(item) && IsRecentlyInstalled(item),
                SmartView.Hidden => IsAvailableForInstallCategory(item),
                SmartView.NewlyDiscovered => IsNewlyDiscoveredCategory(item),
                SmartView.UpdatesAvailable => IsUpdateAvailableCategory(item),
                SmartView.Orphaned => IsOrphanedCategory(item),
                SmartView.Defect => IsDefectCategory(item),
                SmartView.System => IsSystemCategory(item),
                SmartView.Framework => IsFrameworkCategory(item),
                SmartView.Desktop => IsBaseInstalledCategory(item) && item.ComponentType == ComponentType.Desktop,
                SmartView.Windows => IsBaseInstalledCategory(item) && item.ComponentType == ComponentType.Windows,
                SmartView.Cleanup => IsCleanupCategory(item),
                _ => false,
            };
        }

        /// <summary>
        /// Builds the union of the installed, orphaned and defect views. The HashSet ensures that
        /// an entry shown in more than one of them is counted once.
        /// </summary>
        private int GetVisibleItemCount()
        {
            HashSet<AppPackageVM> visible = [];
            foreach (ListCollectionView? view in new[] { InstalledItemsView, OrphanedItemsView, DefectAppsItemsView })
            {
                if (view is null)
                {
                    continue;
                }
                foreach (object entry in view)
                {
                    if (entry is AppPackageVM vm)
                    {
                        visible.Add(vm);
                    }
                }
            }
            return visible.Count;
        }

        /// <summary>
        /// Applies the recently-installed toggle on top of the base rule, so with the toggle on
        /// only items from the last 30 days remain.
        /// </summary>
        private bool IsInstalledCategory(AppPackageVM item)
            => IsBaseInstalledCategory(item) && (!_showRecentlyInstalledOnly || IsRecentlyInstalled(item));

        /// <summary>
        /// The order of checks matters. A broken installed app passes first, so it stays listed
        /// even if it is orphaned, defect-flagged or excluded by a setting. Orphaned, defect and
        /// setting-hidden items are then removed. Whatever is left must carry a Windows, Desktop,
        /// System or Framework flag. For example, a System item is excluded while ShowSystemApps is
        /// off and included through IsSystemComponent once it is on.
        /// </summary>
        private static bool IsBaseInstalledCategory(AppPackageVM item)
        {
            if (item.IsBrokenInstalledApp)
            {
                return true;
            }
            if (IsOrphanedComponent(item))
            {
                return false;
            }
            if (item.ComponentType.HasFlag(ComponentType.Defect))
            {
                return false;
            }
            if (item.IsAvailableForInstall && !AppConfig.UserSettings.ShowAvailableAppsForInstall)
            {
                return false;
            }
            if (IsSystemComponent(item) && !AppConfig.UserSettings.ShowSystemApps)
            {
                return false;
            }
            if (IsFrameworkComponent(item) && !AppConfig.UserSettings.ShowFrameworkApps)
            {
                return false;
            }
            return item.ComponentType.HasFlag(ComponentType.Windows)
                || item.ComponentType.HasFlag(ComponentType.Desktop)
                || IsSystemComponent(item)
                || IsFrameworkComponent(item);
        }

        /// <summary>
        /// Available-for-install items that are not orphaned, system or framework entries.
        /// </summary>
        private static bool IsAvailableForInstallCategory(AppPackageVM item)
            => item.IsAvailableForInstall && !IsOrphanedComponent(item) && !IsSystemComponent(item) && !IsFrameworkComponent(item);

        /// <summary>
        /// Only items already present on the machine with a winget update; items merely available
        /// for install never count.
        /// </summary>
        private static bool IsUpdateAvailableCategory(AppPackageVM item)
            => !item.IsAvailableForInstall && item.IsWingetUpdateAvailable;

        /// <summary>
        /// Cleanup combines base-installed items that carry a removal recommendation with every
        /// orphaned and every defect entry. It applies the Microsoft filter itself, so the result
        /// is the same whichever caller uses it.
        /// </summary>
        private static bool IsCleanupCategory(AppPackageVM item)
        {
            if (AppConfig.UserSettings.FilterMicrosoftApps && item.IsMicrosoftApp)
            {
                return false;
            }
            return (IsBaseInstalledCategory(item) && !item.HasNoRecommendation)
                || IsOrphanedCategory(item)
                || IsDefectCategory(item);
        }

        private static bool IsNewlyDiscoveredCategory(AppPackageVM item)
            => !item.IsAvailableForInstall && item.IsNewOrChanged;

        private static bool IsOrphanedCategory(AppPackageVM item)
            => IsOrphanedComponent(item);

        private static bool IsDefectCategory(AppPackageVM item)
            => !item.IsAvailableForInstall && item.ComponentType.HasFlag(ComponentType.Defect);

        /// <summary>
        /// An item flagged both System and Framework is left out here and appears only in the
        /// Framework category.
        /// </summary>
        private static bool IsSystemCategory(AppPackageVM item)
            => !item.IsAvailableForInstall && !IsOrphanedComponent(item) && IsSystemComponent(item) && !IsFrameworkComponent(item);

        private static bool IsFrameworkCategory(AppPackageVM item)
            => !item.IsAvailableForInstall && !IsOrphanedComponent(item) && IsFrameworkComponent(item);

        /// <summary>
        /// Any one of the three orphan flags is enough to mark an entry as orphaned.
        /// </summary>
        private static bool IsOrphanedComponent(AppPackageVM item)
            => item.ComponentType.HasFlag(ComponentType.OrphanedRegistry)
                || item.ComponentType.HasFlag(ComponentType.OrphanedSetupKey)
                || item.ComponentType.HasFlag(ComponentType.OrphanedLocation);

        private static bool IsSystemComponent(AppPackageVM item) => item.ComponentType.HasFlag(ComponentType.System);

        private static bool IsFrameworkComponent(AppPackageVM item) => item.ComponentType.HasFlag(ComponentType.Framework);

        /// <summary>
        /// Clears any grouping on the grid's default collection view, then updates the type tabs
        /// and column visibility. A null grid or a grid without ItemsSource skips the clearing but
        /// still runs both updates.
        /// </summary>
        private void ApplyGroupingAndColumnVisibility(System.Windows.Controls.DataGrid dataGrid)
        {
            var view = dataGrid?.ItemsSource is not null
                ? CollectionViewSource.GetDefaultView(dataGrid.ItemsSource)
                : null;
            if (view?.CanGroup == true)
            {
                view.GroupDescriptions.Clear();
            }

            UpdateGroupByTypeTabs();
            ApplyColumnVisibility();
        }

        private void UpdateNewlyDiscoveredTab()
        {
        }

        /// <summary>
        /// Stores the current installed set as the new baseline, clears the new-or-changed marks
        /// and leaves the changed-only mode. The views are then refreshed and recounted.
        /// </summary>
        private void AcknowledgeNewApps_Click(object sender, RoutedEventArgs e)
        {
            AppConfig.SetInstalledApplications();
            App.AppPackageList.ResetNewOrChangedApplications();
            AppPackageListVM.ShowOnlyChangedItems = false;
            NewlyDiscoveredItemsView?.Refresh();
            UpdateCategoryViews();
        }

        /// <summary>
        /// A lazy, depth-first, pre-order walk. Each match is yielded before its own children are
        /// searched, so matches nested inside other matches are returned too.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? dependencyObject) where T : DependencyObject
        {
            if (dependencyObject != null)
            {
                int childrenCount = VisualTreeHelper.GetChildrenCount(dependencyObject);
                for (int childIndex = 0; childIndex < childrenCount; ++childIndex)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(dependencyObject, childIndex);
                    if (child != null && child is T t)
                    {
                        yield return t;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// AboutDialog is non-null only while the modal dialog is open, so a second call during
        /// that time just activates it. After the dialog closes, a changed log setting is applied
        /// at once, logging is reinitialised and settings are saved, with an error message if
        /// saving fails. The field is then reset, so the next call builds a fresh dialog.
        /// </summary>
        public void OpenAboutDialog()
        {
            if (AboutDialog == null)
            {
                AboutDialog.Parameters parameters = new AboutDialog.Parameters("Contoso AppBuster Premium", Product.VersionString)
                {
                    OpenHomePageCallback = SharedGlobals.OpenHomePage,
                    ApplicationIcon = SharedGlobals.ApplicationIcon,
                    ShowEULALink = true,
                    UpdateStatusProvider = GetUpdateStatusForAbout,
                    NewVersionAvailableProvider = () => _updater?.AvailableVersion,
                    DoUpdateCheckCallback = _ => CheckForUpdatedVersion(),
                    GetSupportTextCallback = GetSupportText,
                    LicenseValidity = AboutDialog.Parameters.LicenseValidityEnum.LicenseValid,
                    AppStatus = GetAppStatus(),
                    AppBaseName = "IxlaRa",
                };
                // The premium hook runs after the fixed parameters are set, so it can adjust them
                // before the dialog is created.
                parameters.PresentAsSharedTool();
                OnPremiumAboutParameters(parameters);
                AboutDialog = new AboutDialog(parameters);
                AboutDialog.ShowDialog();
                OnPremiumAboutClosed(AboutDialog);
                if (AppConfig.UserSettings.LogEnabled != AboutDialog.LogEnabled)
                {
                    AppConfig.UserSettings.LogEnabled = AboutDialog.LogEnabled;
                    App.InitializeLogging();
                    if (!AppConfig.SaveUserSettings())
                    {
                        ((App)Application.Current).MessageBoxWriteINIFileError();
                    }
                }
                AboutDialog = null;
            }
            else
            {
                AboutDialog.Activate();
            }
        }

        /// <summary>
        /// The first true flag wins in this order, so an installed copy that is also in Fortress
        /// mode reports Fortress mode. Running is the fallback when no flag is set.
        /// </summary>
        private AboutDialog.Parameters.AppStatusEnum GetAppStatus()
        {
            if (AppConfig.IsBlueCon)
            {
                return AboutDialog.Parameters.AppStatusEnum.BlueCon;
            }
            else if (AppConfig.IsFortressMode)
            {
                return AboutDialog.Parameters.AppStatusEnum.FortressMode;
            }
            else if (AppConfig.IsInstalled)
            {
                return AboutDialog.Parameters.AppStatusEnum.Installed;
            }
            else if (AppConfig.IsPortable)
            {
                return AboutDialog.Parameters.AppStatusEnum.Portable;
            }
            else
            {
                return AboutDialog.Parameters.AppStatusEnum.Running;
            }
        }

        /// <summary>
        /// The support text is built in sections: product status, update and feed details, the
        /// license when present and premium additions. Then come the hosts, the Windows edition and
        /// build data, the startup path, and finally the user settings file.
        /// </summary>
        private string GetSupportText(AboutDialog.Parameters parameters)
        {
            var result = new SupportText("Contoso AppBuster Premium", Product.VersionString);

            result.AddText("Status", parameters.AppStatusText);
            result.AddText("Update", parameters.AppUpdateText);
            if (_updater is { } updater)
            {
                result.AddText("Update feed", updater.FeedBaseUri.ToString());
                // One line joins the updater state and the last check outcome, adds the available
                // version only when there is one, and notes when the updater cannot replace
                // itself.
                result.AddText("Update state", $"{updater.State}, last check: {updater.LastOutcome}"
                    + (updater.AvailableVersion is { } available ? $", available: {available}" : string.Empty)
                    + (updater.CanSelfUpdate ? string.Empty : ", cannot exchange itself"));
            }
            if (!string.IsNullOrEmpty(parameters.AppLicenseText))
            {
                result.AddText("License", parameters.AppLicenseText);
            }

            OnPremiumSupportText(result);
            result.AddText("Hosts", AppConfig.Hosting.SupportText);
            result.AddSeparator();

            result.AddText(UiProperties.Resources.About_WindowsVersion);
            result.AddText(UiProperties.Resources.WindowsVersion_Edition, MelsaRa.Shared.Lib.Base.SystemInfo.SystemInfo.ProductName);
            result.AddText(UiProperties.Resources.WindowsVersion_Version, MelsaRa.Shared.Lib.Base.SystemInfo.SystemInfo.ReleaseId);
            result.AddText(UiProperties.Resources.WindowsVersion_OSBuild, MelsaRa.Shared.Lib.Base.SystemInfo.SystemInfo.OSBuildText);
            result.AddText(UiProperties.Resources.WindowsVersion_Codename, MelsaRa.Shared.Lib.Base.SystemInfo.SystemInfo.Codename);
            result.AddText(UiProperties.Resources.WindowsVersion_SystemType, MelsaRa.Shared.Lib.Base.SystemInfo.SystemInfo.SystemTypeText);
            result.AddSeparator();

            result.AddText("StartupPath", AppConfig.StartupPath);
            result.AddSeparator();
            result.AddFile("UserSettings", AppConfig.ConfigFullPathFilename);

            return result.Text;
        }

        /// <summary>
        /// Shows the dialog modelessly but disables this window until it closes. On close the
        /// window is re-enabled only if no worker is still busy, so a running batch keeps it
        /// locked.
        /// </summary>
        private void ShowActionDialogExclusive(ActionDialog dialog)
        {
            dialog.Owner = this;
            IsEnabled = false;
            dialog.Closed += (_, _) =>
            {
                if (Worker?.IsBusy != true)
                {
                    IsEnabled = true;
                }
                OnActionDialogClosed(dialog);
            };
            dialog.Show();
            OnActionDialogShown();
        }

        /// <summary>
        /// The handlers are wired before RunWorkerAsync so no progress or completion event is
        /// missed. Cancellation and progress reporting are both enabled for the dialog's use.
        /// </summary>
        private void RunWorker(ActionDialog.ActionType actionType, object argument)
        {
            // background worker
            Worker = new BackgroundWorker();
            // The argument is passed on as a removal type only when it is a boxed
            // AppPackage.RemovalType; for a package collection the dialog receives null.
            ActionDialog = new ActionDialog(actionType, argument as AppPackage.RemovalType?)
            {
                Worker = Worker,
                FinishProgress = FinishProgress,
            };
            Worker.ProgressChanged += ActionDialog.RunBackup_Worker_ProgressChanged;
            Worker.RunWorkerCompleted += ActionDialog.RunBackup_Worker_RunWorkerCompleted;
            Worker.WorkerSupportsCancellation = true;
            Worker.WorkerReportsProgress = true;
            // Install and Update pick their own work routine; any other action type runs the
            // uninstall routine.
            if (actionType == ActionDialog.ActionType.Install)
            {
                Worker.DoWork += _InstallApps;
            }
            else if (actionType == ActionDialog.ActionType.Update)
            {
                Worker.DoWork += _UpdateApps;
            }
            else
            {
                Worker.DoWork += _UninstallApps;
            }
            // Receives null when the argument is not a sequence of AppPackageVM.
            ActionDialog.RememberIcons(argument as IEnumerable<AppPackageVM>);
            ShowActionDialogExclusive(ActionDialog);
            // Created signalled, so the work runs until something resets the event. It is set
            // before RunWorkerAsync so the routine finds it ready.
            PauseEvent = new ManualResetEvent(true);
            Worker.RunWorkerAsync(argument);
        }

        private void InstallApps()
        {
            // Ignored while a scan runs, so the selection cannot change under a batch.
            if (_scanInProgress)
            {
                return;
            }

            var packagesToInstall = AppPackageListVM.SelectedPackagesForInstall;
            int count = packagesToInstall.Count;
            if (count > 0)
            {
                // The prompt uses the singular text when exactly one package is selected. A no
                // answer ends the method without starting anything.
                if (AppsQuestionDialog.Ask(
                        Properties.Resources.PackageDialog_Title_Install,
                        count == 1 ? Properties.Resources.PackageDialog_Explanation_Install_1 : Properties.Resources.PackageDialog_Explanation_Install,
                        AppsQuestionDialog.SelectedHeader(count),
                        packagesToInstall.Select(vm => AppListItem.From(vm)),
                        image: MessageBoxImage.Question))
                {
                    // Declining or cancelling at the restore-point step abandons the whole batch.
                    if (!SystemRestorePoint.AskUserToCreateSystemRestorePoint(false))
                    {
                        return;
                    }
                    RunWorker(ActionDialog.ActionType.Install, packagesToInstall);
                }
            }
        }

        private void UninstallApps()
        {
            if (_scanInProgress)
            {
                return;
            }
            // An empty selection returns before any dialog is shown.
            var packagesToUninstall = AppPackageListVM.SelectedPackagesForUninstall;
            if (packagesToUninstall.Count == 0)
            {
                return;
            }
            AppPackage.RemovalType? preferredRemovalType = null;
            // The premium hook may set a preferred removal type, which the dialog then preselects.
            OnPremiumPreferredRemovalType(ref preferredRemovalType);
            var packageDialog = new PackageDialog(PackageDialog.DialogType.Uninstall, packagesToUninstall)
            {
                PreferredRemovalType = preferredRemovalType,
            };
            packageDialog.ShowDialog();
            // Only an explicit true result proceeds; closing the dialog gives null or false and
            // nothing is removed.
            if (packageDialog.DialogResult.HasValue && packageDialog.DialogResult.Value)
            {
                if (!SystemRestorePoint.AskUserToCreateSystemRestorePoint(false))
                {
                    return;
                }
                // The premium hook is notified only after the restore-point step succeeds, just
                // before the removal starts.
                OnPremiumRemovalStarted();
                StartUninstall(packageDialog.GetSelectedRemovalType(), packagesToUninstall);
            }
        }
    }
}
