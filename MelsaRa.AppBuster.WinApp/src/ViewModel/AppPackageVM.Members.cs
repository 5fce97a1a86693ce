using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.Undo;
using MelsaRa.AppBuster.LibEngine.Uninstall;
using MelsaRa.AppBuster.LibEngine.Winget;
using Resources = MelsaRa.AppBuster.WinApp.Properties.Resources;

namespace MelsaRa.AppBuster.WinApp.ViewModel {
    /// <summary>
    /// The row's pass-throughs to its package, the flags derived from it and the row actions.
    /// </summary>
    public partial class AppPackageVM {
        #region Package
        /// <summary>The wrapped package; RebindModel replaces it.</summary>
        public AppPackage AppPackageModel => _package;

        /// <summary>The wrapped package, as AppPackageModel.</summary>
        public AppPackage AppPackage => _package;

        /// <summary>Points the row at a freshly scanned instance of the same package and refreshes every binding.</summary>
        public void RebindModel(AppPackage package) {
            _package = package;
            RaisePropertyChanged(string.Empty);
        }
        #endregion

        #region Pass-throughs
        public string Name => Package.DisplayName;
        public string Publisher => Package.Publisher;
        public string VersionText => Package.VersionText;
        public string Fullname => Package.Fullname;
        public ComponentType ComponentType => Package.ComponentType;
        public RecommendationType Recommendation => Package.Recommendation;
        public string InstalledLocation => Package.InstalledLocation;
        public bool IsDesktopApp => Package.IsDesktopApp;
        public bool IsDefectApp => Package.IsDefectApp;
        public bool IsOrphanedApp => Package.IsOrphanedApp;
        public bool IsOrphanedDesktopApp => Package.IsOrphanedDesktopApp;
        public bool IsNewOrChanged => Package.IsNewOrChanged;
        public string WingetPackageId => Package.WingetPackageId;
        public string WingetAvailableVersion => Package.WingetAvailableVersion;
        public bool IsWingetUpdateAvailable => Package.IsWingetUpdateAvailable;
        public bool? IsInstalledForCurrentUser => Package.IsInstalledForCurrentUser;
        public bool RestartRequired => Package.RestartRequired;

        /// <summary>Size of the app in bytes; 0 when unknown.</summary>
        public long TotalSize => Package.FileSizeApp;

        /// <summary>Number of users the Store app is installed for; 0 when not read.</summary>
        public int PackageUsersCount => Package.PackageUsers?.Count ?? 0;

        /// <summary>Second search field next to the name: the publisher, empty when unknown.</summary>
        public string Description => Package.Publisher ?? string.Empty;

        /// <summary>The component type as text, used to group rows into category tabs.</summary>
        public string ComponentTypeText => Package.ComponentType.ToString();
        #endregion

        #region Grid columns
        /// <summary>The version column: the package's version text.</summary>
        public string Version => Package.VersionText;

        /// <summary>The installed column and the default sort: the install date; null when the entry gives none.</summary>
        public DateTime? InstalledDate => Package.InstalledDate;

        /// <summary>The status column: a staged remnant, a leftover whose app is gone, available for install, not removable (no uninstall command) or installed.</summary>
        public string Status => IsStagedRemnant ? Resources.AppPackage_Status_StagedRemnant
            : IsLeftover ? Resources.AppPackage_Status_NotAvailable
            : IsAvailableForInstall ? Resources.AppPackage_Status_AvailableForInstall
            : IsUninstallable ? Resources.AppPackage_Status_CannotBeRemoved
            : Resources.AppPackage_Status_Installed;
        #endregion

        #region Details
        // The details rows (ProfileItems) look these up by name; null or empty shows no row.

        /// <summary>Why the recommendation is given, as the shipped data says; null without a recommendation.</summary>
        public string RecommendationReasonText => HasNoRecommendation ? null : Resource("RecommendationReason_" + Package.RecommendationReason);

        /// <summary>The Recommendation column's text; null without a recommendation.</summary>
        public string RecommendationText => HasNoRecommendation ? null : Resource("DataGrid_RecommendationType_"
            + (Recommendation == RecommendationType.RecommendedToRemove ? "Remove" : Recommendation.ToString()));

        public string InstalledDateText => Package.InstalledDate?.ToString("d", CultureInfo.CurrentCulture);

        /// <summary>A program's bitness (the view its entry was found in) or a Store app's platforms.</summary>
        public string PlatformText => string.Join(", ", (IsDesktopApp
                ? Package.ProductProperties.Select(p => p.ArchitectureType.ToString())
                : Package.PackagePlatforms.Where(p => p != PackagePlatform.None).Select(p => p.ToString()))
            .Select(p => Resource("Platform_" + p.ToLowerInvariant())));

        public string FileSizeAppText => Package.FileSizeApp > 0 ? RemovalBackupStore.FormatSize(Package.FileSizeApp) : null;

        public string FileSizeDataText => DataSize is long data and > 0 ? RemovalBackupStore.FormatSize(data) : null;

        public string TotalSizeText => TotalSize + DataSize is long total and > 0 ? RemovalBackupStore.FormatSize(total) : null;

        /// <summary>Bytes in a Store app's data folder (Packages\&lt;family name&gt; in the local app data); 0 for a program or when it has none.</summary>
        private long DataSize {
            get {
                string folder = Package.FamilyName == null ? null
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", Package.FamilyName);
                return folder != null && Directory.Exists(folder)
                    ? new DirectoryInfo(folder).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).Sum(f => f.Length)
                    : 0;
            }
        }

        public string PackageFamilyNameText => Package.FamilyName;

        /// <summary>A Store package's full name; a program's unique name is no package name.</summary>
        public string PackageFullNameText => IsDesktopApp ? null : Package.Fullname;

        /// <summary>MSI for a program removed through MsiExec, setup for another uninstaller; null for a Store app or no uninstall command.</summary>
        public string InstallerTypeText => !IsDesktopApp || string.IsNullOrWhiteSpace(Package.UninstallString) ? null
            : ProductCodeText != null ? Resources.Details_InstallerType_Msi : Resources.Details_InstallerType_Setup;

        public string ProductCodeText => IsDesktopApp ? UninstallCommand.Parse(Package.UninstallString)?.ProductCode : null;

        public string UninstallCommandText => Package.UninstallString;

        public string WebsiteText => Package.ProductProperties.FirstOrDefault()?.UrlInfoAbout;

        /// <summary>The kind's friendly name, numbered when other orphaned rows share the kind.</summary>
        public string OrphanedFriendlyName {
            get {
                string name = OrphanedText("FriendlyName");
                return name != null && OrphanedDuplicateIndex > 0 ? name + " (" + OrphanedDuplicateIndex + ")" : name;
            }
        }

        public string OrphanedOriginalName => Package.OrphanedClassification != null ? Package.DisplayName : null;

        public string OrphanedVendorProductFamily => OrphanedText("VendorProductFamily");

        public string OrphanedLikelyPurpose => OrphanedText("LikelyPurpose");

        /// <summary>High for an entry of a known kind, low for one classified as Default.</summary>
        public string OrphanedConfidence => Package.OrphanedClassification is { } classification
            ? classification.ResourceKeyPrefix == "Orphaned_Default" ? Resources.Orphaned_Confidence_Low : Resources.Orphaned_Confidence_High
            : null;

        public string OrphanedDescription => OrphanedText("Description");

        /// <summary>The string of the orphaned entry's kind (e.g. Orphaned_ActiveSync_Description); null when not classified or the kind has none.</summary>
        private string OrphanedText(string part) => Package.OrphanedClassification is { } classification ? Resource(classification.ResourceKeyPrefix + "_" + part) : null;

        private static string Resource(string name) => Resources.ResourceManager.GetString(name, Resources.Culture);
        #endregion

        #region Derived flags
        /// <summary>A Store (AppX) app.</summary>
        public bool IsWindowsApp => ComponentType.HasFlag(ComponentType.AppX);

        public bool IsSystemApp => ComponentType.HasFlag(ComponentType.System);

        /// <summary>Published by Microsoft, going by the publisher name.</summary>
        public bool IsMicrosoftApp => Package.Publisher?.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) == true;

        public bool HasNoRecommendation => Recommendation == RecommendationType.None;

        /// <summary>An orphaned entry whose app is gone: removing it only deletes what was left behind.</summary>
        public bool IsLeftover => IsOrphanedApp || IsOrphanedDesktopApp;

        /// <summary>A staged Store package left over without an installation (AppXRemnant).</summary>
        public bool IsStagedRemnant => ComponentType.HasFlag(ComponentType.AppXRemnant);

        /// <summary>A defect entry of an app that is still installed as a program or Store app.</summary>
        public bool IsBrokenInstalledApp => IsDefectApp && (IsDesktopApp || IsWindowsApp);

        /// <summary>A Store, system or framework package that is not installed for the current user.</summary>
        public bool IsAvailableForInstall => !IsDesktopApp
            && (ComponentType.HasFlag(ComponentType.AppX) || ComponentType.HasFlag(ComponentType.System) || ComponentType.HasFlag(ComponentType.Framework))
            && IsInstalledForCurrentUser != true;

        /// <summary>Same as IsAvailableForInstall: the row can be selected for install.</summary>
        public bool CanBeInstalled => IsAvailableForInstall;

        /// <summary>As its callers use it: true when the package has an uninstall command or is a leftover, so it can be selected for uninstall.</summary>
        public bool IsNotUninstallable => IsLeftover || Package.UninstallCommandFor(AppPackage.RemovalType.ForCurrentUser, false) != null;

        /// <summary>As its callers use it (CountCannotBeUninstalled): true when the package has no uninstall command and is no leftover.</summary>
        public bool IsUninstallable => !IsNotUninstallable;

        /// <summary>True when the program offers a change command.</summary>
        public bool IsModifiable => IsDesktopApp && !string.IsNullOrWhiteSpace(Package.ModifyPath);

        /// <summary>The order of an uninstall run: programs first, then Store apps, leftovers last.</summary>
        public int SortPriority => IsLeftover ? 2 : IsDesktopApp ? 0 : 1;
        #endregion

        #region Row state
        private bool _isHidden;
        /// <summary>Hidden by the list's filters.</summary>
        public bool IsHidden {
            get => _isHidden;
            set => SetField(ref _isHidden, value, nameof(IsHidden));
        }

        private string _searchText = string.Empty;
        /// <summary>The search text the row matched, for highlighting; empty when none.</summary>
        public string SearchText {
            get => _searchText;
            set => SetField(ref _searchText, value, nameof(SearchText));
        }

        private int _updateRank;
        /// <summary>Sort rank in the updates view; 0 when not ranked.</summary>
        public int UpdateRank {
            get => _updateRank;
            set => SetField(ref _updateRank, value, nameof(UpdateRank));
        }

        private string _wingetUpdateStatus;
        /// <summary>Result text of the last winget update of this row.</summary>
        public string WingetUpdateStatus {
            get => _wingetUpdateStatus;
            set => SetField(ref _wingetUpdateStatus, value, nameof(WingetUpdateStatus));
        }

        private AppBadge _extraBadge;
        /// <summary>Extra badge shown on the row; null for none.</summary>
        public AppBadge ExtraBadge {
            get => _extraBadge;
            set => SetField(ref _extraBadge, value, nameof(ExtraBadge));
        }

        private int _orphanedDuplicateIndex;
        /// <summary>1..N among orphaned rows sharing one classification; 0 when the row has no duplicate.</summary>
        public int OrphanedDuplicateIndex {
            get => _orphanedDuplicateIndex;
            set => SetField(ref _orphanedDuplicateIndex, value, nameof(OrphanedDuplicateIndex));
        }
        #endregion

        #region Actions
        /// <summary>Removes the app through its package, passing the progress on; /quiet runs its quiet uninstaller.</summary>
        public void Uninstall(AppPackage.RemovalType removalType, IElevationService elevation, IProgress<AppActionProgress> progress = null) {
            Package.Uninstall(removalType, elevation, progress, App.StartParameters.Quiet);
        }

        /// <summary>Installs the app for the current user through its package, passing the progress on.</summary>
        public void Install(IElevationService elevation, IProgress<AppActionProgress> progress = null) {
            Package.Install(elevation, progress);
            RaisePropertyChanged(string.Empty);
        }

        /// <summary>Starts the program's change command; it asks for the rights it needs itself.</summary>
        public void Modify() {
            if (UninstallCommand.Parse(Package.ModifyPath) is UninstallCommand command) {
                Process.Start(new ProcessStartInfo(Environment.ExpandEnvironmentVariables(command.FileName), command.Arguments) { UseShellExecute = true })?.Dispose();
            }
        }

        /// <summary>Takes the row out of its grid's selection.</summary>
        public void Deselect() {
            _grid?.SelectedItems.Remove(this);
        }

        /// <summary>Refreshes every binding of the row, e.g. after an action on it finished.</summary>
        public void Refresh() => RaisePropertyChanged(string.Empty);

        /// <summary>Refreshes every binding of the row after a scan.</summary>
        public void RefreshAfterScan() => RaisePropertyChanged(string.Empty);

        /// <summary>Refreshes the icon binding, e.g. after the icon style changed.</summary>
        public void RefreshIconSource() => RaisePropertyChanged(nameof(Icon));

        /// <summary>Refreshes the bindings of the package's information.</summary>
        public void RaiseAppInfoChanged() => RaisePropertyChanged(string.Empty);

        /// <summary>Refreshes the winget bindings after winget data was written onto the package.</summary>
        public void RefreshWingetProperties() {
            RaisePropertyChanged(nameof(WingetPackageId));
            RaisePropertyChanged(nameof(WingetAvailableVersion));
            RaisePropertyChanged(nameof(IsWingetUpdateAvailable));
        }

        private void RaisePropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>Stores a row state value and raises its change, only when it changed.</summary>
        private void SetField<T>(ref T field, T value, string propertyName) {
            if (!EqualityComparer<T>.Default.Equals(field, value)) {
                field = value;
                RaisePropertyChanged(propertyName);
            }
        }
        #endregion

        #region Infos
        /// <summary>One label and value of the package's information; an empty label separates groups.</summary>
        public class Info {
            public Info(string label, string value) {
                Label = label;
                Value = value;
            }

            public string Label { get; }
            public string Value { get; }

            /// <summary>"Label: value", the value moved right by padding spaces; null when the value is empty.</summary>
            public string GetClipboardText(int padding) =>
                string.IsNullOrEmpty(Value) ? null : Label + ": " + new string(' ', Math.Max(0, padding)) + Value;
        }

        /// <summary>The package's information as label and value pairs, for the clipboard.</summary>
        public List<Info> GetInfos() {
            return new List<Info> {
                new Info("Name", Package.DisplayName),
                new Info("Publisher", Package.Publisher),
                new Info("Version", Package.VersionText),
                new Info(string.Empty, string.Empty),
                new Info("Fullname", Package.Fullname),
                new Info("Family name", Package.FamilyName),
                new Info("Type", ComponentTypeText),
                new Info("Location", Package.InstalledLocation),
                new Info("Installed", Package.InstalledDate?.ToString()),
                new Info("Size", Package.FileSizeApp > 0 ? Package.FileSizeApp.ToString() : null),
                new Info("Winget id", Package.WingetPackageId)
            };
        }
        #endregion
    }
}
