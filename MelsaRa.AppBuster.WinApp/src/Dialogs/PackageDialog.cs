/*
 * Confirms an uninstall or install of app packages and, for uninstalls that include store apps,
 * lets the user pick a removal scope from three tiles. The constructor only stores the type and
 * view models; on Loaded the dialog resolves theme brushes, fills texts and panels for the type,
 * and picks a starting scope from the enabled tiles and PreferredRemovalType. Each tile click goes
 * through SelectScope, which restyles the tiles and re-evaluates the OK button: machine scope
 * needs the confirmation checkbox, and the elevation marker depends on the selected removal type.
 * The caller reads DialogResult and then GetSelectedRemovalType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Security;
using MelsaRa.AppBuster.LibEngine.Undo;
using MelsaRa.AppBuster.WinApp.Properties;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base.Dialogs;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.UI.Support;
using Res = MelsaRa.AppBuster.WinApp.Properties.Resources;

namespace MelsaRa.AppBuster.WinApp.Dialogs
{
	public partial class PackageDialog
	{
		public enum DialogType
		{
			None, Uninstall, Install
		}

		private enum ScopeChoice
		{
			None, CurrentUser, AllUsers, Machine
		}

		/// <summary>
		/// May be null; queries go through ViewModels, which substitutes an empty sequence.
		/// </summary>
		private List<AppPackageVM> AppPackage_ViewModels;
		private DialogType Type;

		private IEnumerable<AppPackageVM> ViewModels => AppPackage_ViewModels ?? Enumerable.Empty<AppPackageVM>();

		/// <summary>
		/// None keeps OK disabled and maps to RemovalType.None; Init or InitUninstall replaces it
		/// for Install and Uninstall.
		/// </summary>
		private ScopeChoice _scope = ScopeChoice.None;

		/// <summary>
		/// All three flags stay false unless InitUninstall reaches the scope tiles, so in every
		/// other path each tile counts as unavailable and its clicks are ignored.
		/// </summary>
		private bool _currentUserEnabled;
		private bool _allUsersEnabled;
		private bool _machineEnabled;

		// Resolved from the application resources in Window_Loaded (see ResolveBrushes)
		private Brush _tileRestBg = Brushes.Transparent;
		private Brush _tileRestBorder = Brushes.Transparent;
		private Brush _accentBrush = Brushes.DodgerBlue;

		private bool HasStoreApps => ViewModels.Any(p => p.IsWindowsApp);
		private bool HasNonStoreApps => ViewModels.Any(p => !p.IsWindowsApp);

		/// <summary>
		/// Setup is deferred to Window_Loaded, so PreferredRemovalType set after construction but
		/// before showing is still taken into account.
		/// </summary>
		public PackageDialog(DialogType type, List<AppPackageVM> appPackage_ViewModels)
		{
			InitializeComponent();
			WindowEx.CenterWindow(this);

			this.Type = type;
			this.AppPackage_ViewModels = appPackage_ViewModels;
		}

		/// <summary>
		/// Preselected removal type, e.g. removal type of previous package
		/// </summary>
		public AppPackage.RemovalType? PreferredRemovalType { get; set; }

		/// <summary>
		/// Maps the tile choice to the engine's removal type; with no choice it returns None.
		/// </summary>
		public AppPackage.RemovalType GetSelectedRemovalType()
		{
			switch (_scope)
			{
				case ScopeChoice.Machine:     return AppPackage.RemovalType.AllForCurrentMachine;
				case ScopeChoice.AllUsers:    return AppPackage.RemovalType.ForAllUsers;
				case ScopeChoice.CurrentUser: return AppPackage.RemovalType.ForCurrentUser;
				default:                      return AppPackage.RemovalType.None;
			}
		}

		#region Dialog

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Brushes must be resolved before Init, because Init ends in RefreshTiles, which paints
		/// the tiles with them.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			ResolveBrushes();
			Init();
		}

		/// <summary>Pulls the palette colors from the application resources, falling back to the built-in colors</summary>
		private void ResolveBrushes()
		{
			_tileRestBg     = FindBrush("CardSurfaceBrush", Color.FromRgb(255, 255, 255));
			_tileRestBorder = FindBrush("CardStrokeBrush", Color.FromRgb(229, 231, 235));
			_accentBrush    = FindBrush("Win11AccentBrush", Color.FromRgb(0, 120, 212));
		}

		private Brush FindBrush(string key, Color fallback)
		{
			// A resource that exists but is not a Brush is treated as missing and the fixed
			// fallback color is used.
			return (TryFindResource(key) as Brush) ?? new SolidColorBrush(fallback);
		}

		private void Init()
		{
			// With DialogType.None neither branch runs: _scope stays None, the tiles stay
			// unavailable and OK stays disabled.
			int count = ViewModels.Count();

			if (Type == DialogType.Uninstall)
				InitUninstall();
			else if (Type == DialogType.Install)
			{
				Title = Res.PackageDialog_Title_Install;

				HeaderTitle.Text = Res.PackageDialog_Title_Install;
				PackageDialog_Install_Explanation.Visibility = Visibility.Visible;

				if (SessionUser.IsProcessUserDifferentFromSessionUser)
					TextBlockHelper.SetFormattedText(PackageDialog_Install_Explanation, Res.PackageDialog_Explanation_Install + Environment.NewLine + Environment.NewLine + String.Format(Res.PackageDialog_Install_OtherAccount, SessionUser.ProcessUserName, SessionUser.SessionUserName));

				// Installation is done for the executing account only – no scope selection
				ScopeSection.Visibility = Visibility.Collapsed;
				DesktopOnlyPanel.Visibility = Visibility.Collapsed;
				// A fixed CurrentUser scope enables OK and makes GetSelectedRemovalType return
				// ForCurrentUser.
				_scope = ScopeChoice.CurrentUser;
			}

			// The "choose where" subtitle appears only when the scope tiles do.
			HeaderSub.Visibility = ScopeSection.Visibility;

			BuildAppRecap(count);
			RefreshTiles();
			UpdateButtons();
		}

		/// <summary>What a single removal of this item means for the undo recovery</summary>
		private static RemovalKind RemovalKindOf(AppPackageVM vm)
		{
			// Store apps and staged remnants are treated as profile state without asking the
			// package; other items ask their package, and a missing package or a thrown exception
			// falls back to PackageState after logging, so the dialog still opens.
			if (vm.IsWindowsApp || vm.IsStagedRemnant)
				return RemovalKind.UserProfileState;

			try
			{
				return vm.AppPackage?.DescribeRemoval().Kind ?? RemovalKind.PackageState;
			}
			catch (Exception ex)
			{
				Internals.Log?.Info("Removal of '{0}' not described: {1}", vm.DisplayName, ex.Message);

				return RemovalKind.PackageState;
			}
		}

		private void InitUninstall()
		{
			int count = ViewModels.Count();

			// App packages whose files are gone – deleting their leftover registrations
			// is not an uninstall at all, therefore the dialog names it "remove"
			bool removeLeftovers = count > 0 && ViewModels.All(p => p.IsLeftover);

			Title = removeLeftovers ? Res.PackageDialog_Title_Remove : Res.PackageDialog_Title_Uninstall;

			HeaderTitle.Text = removeLeftovers
				? (count == 1 ? Res.PackageDialog_Header_Remove_1 : String.Format(Res.PackageDialog_Header_Remove_N, count))
				: (count == 1 ? Res.PackageDialog_Header_1 : String.Format(Res.PackageDialog_Header_N, count));

			OK.Content = removeLeftovers
				? Res.PackageDialog_Button_RemoveLeftovers
				: Res.PackageDialog_Button_Remove;

			bool asAdministrator = UserRole.IsAdministrator;

			bool hasStoreApps = HasStoreApps;
			bool hasNonStoreApps = HasNonStoreApps;

			DefectInfoPanel.Visibility = ViewModels.Any(p => p.IsDefectApp) ? Visibility.Visible : Visibility.Collapsed;

			// What the snapshot taken right before the removal allows to undo
			string backupInfo = RemovalBackup.IsActive ? RemovalBackup.Current?.DescribeBeforeRemoval(ViewModels.Select(RemovalKindOf).ToList()) : null;

			BackupInfoText.Text = backupInfo ?? String.Empty;
			BackupInfoPanel.Visibility = String.IsNullOrEmpty(backupInfo) ? Visibility.Collapsed : Visibility.Visible;

			// Without store apps the method returns early: the tiles keep their disabled flags,
			// InfoStrip stays collapsed, and the fixed CurrentUser scope enables OK.
			if (!hasStoreApps)
			{
				// No store app at all, no profile state to choose -> no scope selection
				ScopeSection.Visibility = Visibility.Collapsed;

				// Non-store removal is machine scoped and without scope selection ("remove leftovers" always is)
				DesktopOnlyPanel.Visibility = removeLeftovers ? Visibility.Collapsed : Visibility.Visible;
				_scope = ScopeChoice.CurrentUser;

				return;
			}

			ScopeSection.Visibility = Visibility.Visible;

			_currentUserEnabled = IsUninstallForCurrentUserPossible();
			_allUsersEnabled = IsUninstallForAllUsersMeaningful();
			// The machine tile is always available, so the default choice below always lands on a
			// selectable tile.
			_machineEnabled = true;

			Tile_CurrentUser.Visibility = _currentUserEnabled ? Visibility.Visible : Visibility.Collapsed;
			Tile_AllUsers.Visibility = _allUsersEnabled ? Visibility.Visible : Visibility.Collapsed;

			if (SessionUser.IsProcessUserDifferentFromSessionUser)
				CurrentUserDesc.Text = String.Format(Res.PackageDialog_RemovalType_CurrentUser_Desc_OtherAccount, SessionUser.ProcessUserName, SessionUser.SessionUserName);

			// Scope tiles that require administrative rights show a shield when the rights are missing
			Shield_AllUsers.Visibility = asAdministrator ? Visibility.Collapsed : Visibility.Visible;
			Shield_Machine.Visibility = asAdministrator ? Visibility.Collapsed : Visibility.Visible;

			// Default preference is CurrentUser, then AllUsers, then Machine; e.g. a store app not
			// installed for this profile disables the current-user tile, so AllUsers is chosen if
			// shown, otherwise Machine.
			_scope = _currentUserEnabled ? ScopeChoice.CurrentUser : _allUsersEnabled ? ScopeChoice.AllUsers : ScopeChoice.Machine;

			// Each test masks out the bits of the next narrower type, so only bits unique to the
			// wider type select it; a preference whose tile is unavailable falls through to the
			// next test, and if none matches the default above stays.
			if (PreferredRemovalType is not null)
			{
				AppPackage.RemovalType removalType = PreferredRemovalType.Value;

				// Prefer the machine tile when it is possible
				if (HasFlag(removalType, AppPackage.RemovalType.AllForCurrentMachine & ~AppPackage.RemovalType.ForAllUsers) && _machineEnabled)
					_scope = ScopeChoice.Machine;
				else if (HasFlag(removalType, AppPackage.RemovalType.ForAllUsers & ~AppPackage.RemovalType.ForCurrentUser) && _allUsersEnabled)
					_scope = ScopeChoice.AllUsers;
				else if (HasFlag(removalType, AppPackage.RemovalType.ForCurrentUser) && _currentUserEnabled)
					_scope = ScopeChoice.CurrentUser;
			}

			// Shown only for mixed selections, since the non-store path returned earlier.
			InfoStrip.Visibility = hasNonStoreApps ? Visibility.Visible : Visibility.Collapsed;
		}

		private static bool HasFlag(AppPackage.RemovalType value, AppPackage.RemovalType flag)
		{
			// True when any bit of flag is set in value, not all of them; a zero mask never
			// matches.
			return (value & flag) != 0;
		}

		/// <returns>True, if a store app is installed for the user of the current profile</returns>
		private bool IsUninstallForCurrentUserPossible()
		{
			// IsInstalledForCurrentUser is nullable; an unknown value counts as not installed.
			return ViewModels.Any(p => p.IsWindowsApp && p.IsInstalledForCurrentUser == true);
		}

		/// <returns>False, if the tile would be redundant - e.g. store apps installed only for the current user</returns>
		private bool IsUninstallForAllUsersMeaningful()
		{
			// Without admin rights the tile is always shown. With them it is hidden when it would
			// equal current-user removal, e.g. a single store app with one user that is installed
			// for the current profile.
			if (!UserRole.IsAdministrator)
				return true;

			return ViewModels.Any(p => p.IsWindowsApp && (p.PackageUsersCount > 1 || p.IsInstalledForCurrentUser != true));
		}

		/// <summary>Lists the selected items with their icons</summary>
		private void BuildAppRecap(int count)
		{
			SelectedAppsList.Header = AppsQuestionDialog.SelectedHeader(count);
			// Each view model becomes one list item in selection order.
			SelectedAppsList.ItemsSource = ViewModels.Select(vm => AppListItem.From(vm, null)).ToList();

			// The "N Apps Selected" label is the dialog's heading – give it a stable, localization-independent handle
			AutomationProperties.SetAutomationId(SelectedAppsList.HeaderText, "PackageDialog.SelectedCount");
		}

		private void RefreshTiles()
		{
			StyleTile(Tile_CurrentUser, _scope == ScopeChoice.CurrentUser, _currentUserEnabled);
			StyleTile(Tile_AllUsers, _scope == ScopeChoice.AllUsers, _allUsersEnabled);
			StyleTile(Tile_Machine, _scope == ScopeChoice.Machine, _machineEnabled);

			// Machine scope removes packages for every account – show the extra warning
			bool machineSelected = _scope == ScopeChoice.Machine && ScopeSection.Visibility == Visibility.Visible;
			MachineWarningStrip.Visibility = machineSelected ? Visibility.Visible : Visibility.Collapsed;

			// ... and demand an explicit, fresh confirmation
			if (!machineSelected)
				MachineConfirmCheckBox.IsChecked = false;
		}

		/// <summary>
		/// Wired to both Checked and Unchecked so OK follows the box in both directions.
		/// </summary>
		private void MachineConfirm_Changed(object sender, RoutedEventArgs e)
		{
			UpdateButtons();
		}

		private void StyleTile(ScopeTile tile, bool selected, bool enabled)
		{
			// Unavailable tiles are grayed out; no hand cursor on them
			tile.Opacity = enabled ? 1d : 0.5;
			tile.Cursor = enabled ? Cursors.Hand : Cursors.Arrow;

			// The loaded theme's palette decides the resting colors, the accent the selection –
			// fixed white/blue would clash on the dark theme
			tile.Background = _tileRestBg;
			tile.BorderBrush = selected ? _accentBrush : _tileRestBorder;
			tile.BorderThickness = new Thickness(selected ? 1.5 : 1);
			tile.IsSelected = selected;

			tile.IsAvailable = enabled;
		}

		private void SelectScope(ScopeChoice scope, bool enabled)
		{
			// Clicks on grayed-out tiles still arrive here and are ignored, keeping _scope on an
			// available tile.
			if (!enabled)
				return;

			_scope = scope;

			RefreshTiles();
			UpdateButtons();
		}

		private void UpdateButtons()
		{
			// Returns early while the named OK button is not yet assigned.
			if (OK is null) return;

			// Confirm button stays disabled without a selected scope and without the extra confirmation
			// when removing from machine scope
			OK.IsEnabled = _scope != ScopeChoice.None && (_scope != ScopeChoice.Machine || MachineConfirmCheckBox.IsChecked == true);

			// The selected removal type decides whether elevation is needed at all
			AppPackage.RemovalType removalType = GetSelectedRemovalType();

			// Installs never show the marker; otherwise any item without a package, or whose
			// package cannot run the selected removal type unelevated, requires elevation. An
			// empty selection requires none.
			bool elevationRequired = !UserRole.IsAdministrator && Type != DialogType.Install
				&& (ViewModels.Any(vm => vm.AppPackage is null || !vm.AppPackage.RunsWithoutElevation(removalType)));

			Dialog.SetRequiresElevation(OK, elevationRequired);
			// The button's administrator tooltip is shown only while elevation is required.
			ToolTipService.SetIsEnabled(OK, elevationRequired);
		}

		#endregion

		#region Event handler

		/// <summary>
		/// Each tile passes its own availability flag, so SelectScope can reject clicks on
		/// unavailable tiles.
		/// </summary>
		private void Tile_CurrentUser_Click(object sender, EventArgs e)
		{
			SelectScope(ScopeChoice.CurrentUser, _currentUserEnabled);
		}

		private void Tile_AllUsers_Click(object sender, EventArgs e)
		{
			SelectScope(ScopeChoice.AllUsers, _allUsersEnabled);
		}

		private void Tile_Machine_Click(object sender, EventArgs e)
		{
			SelectScope(ScopeChoice.Machine, _machineEnabled);
		}

		#endregion
	}
}
