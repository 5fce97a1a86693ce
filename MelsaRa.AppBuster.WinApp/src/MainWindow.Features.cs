/*
 * Handles three jobs for the main window: files dropped on it, a one-time teaching tip for the
 * identify button, and menu and command handling. A drag over the window shows an overlay and
 * decides whether the file is a setup or a program to identify. DragLeave hides the overlay after
 * a short delay, the next DragOver cancels that delay, and Drop acts on the same test. The tip
 * opens only while the window is active, not minimized and the button is visible, and the
 * _IdentifyTipShown flag ties its handlers together. MenuUpdate recomputes command state from the
 * list view model's selection counts and the scan flags, and row buttons pass their row through
 * SingleActionTarget.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MelsaRa.AppBuster.LibEngine;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Forced;
using MelsaRa.AppBuster.LibEngine.Support;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.AppBuster.WinApp.UI.Dialogs;
using MelsaRa.AppBuster.WinApp.UI.Support;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Products.Controls.ProductCards;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.AppBuster.WinApp;

public partial class MainWindow
{
	// Filters the list to the app's display name and selects the app.
	private void ShowAppInList(AppPackageVM vm)
	{
		// A null display name becomes an empty filter text rather than null.
		var name = vm.DisplayName ?? string.Empty;
		FilterControlOverview.FilterText = name;
		ApplySearch(name);

		// Selection is queued at ApplicationIdle, so it runs after pending higher-priority work
		// from the new filter, such as layout and render.
		Dispatcher.BeginInvoke(
			() =>
			{
				// A non-empty result from SelectOnly means the app could not be selected in the
				// current view; this is only logged, and the filter stays applied.
				if (AppPackageListVM.SelectOnly([vm], true).Count > 0)
				{
					Internals.Log?.Info("Crosshair: '{0}' is not shown in the current view.", name);
				}
			},
			DispatcherPriority.ApplicationIdle);
	}

	private void ShowIdentifyMessage(string text)
	{
		MessageBoxEx.Show(
			text,
			Properties.Resources.Identify_Button,
			MessageBoxButton.OK,
			MessageBoxImage.Information,
			false);
	}

	// True when the file lies in a deletable location of an app that is already listed.
	private bool IsInAnInstalledProgram(string file)
	{
		// Walks every listed row; a row without a model cannot match and is skipped.
		foreach (AppPackageVM vm in AppPackageListVM)
		{
			AppPackage? app = vm.AppPackageModel;

			if (app == null)
			{
				continue;
			}

			// A location counts only if it passes the deletion check and the file is the same path
			// or lies below it. For example, an .exe inside a listed app's folder returns true, so
			// IsSetupFile treats it as that app's program, not as a setup.
			if (ProgramLocator.LocationsOf(app).Any(
				location => FileOps.IsSafeDeletionTarget(location) && ForcedSafety.IsSameOrBelow(file, location)))
			{
				return true;
			}
		}

		return false;
	}

	// Accepts a single dropped .lnk, .exe or .msi file; anything else refuses the drop.
	private static string? DroppedProgram(DragEventArgs e)
	{
		// Non-file data, two or more files, or any other extension yields null. Only the suffix is
		// compared, ignoring case, so "SETUP.MSI" is accepted and the file's existence is not
		// checked.
		if (e.Data.GetData(DataFormats.FileDrop) is not string[] files ||
			files.Length != 1 ||
			!(
				files[0].EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ||
				files[0].EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
				files[0].EndsWith(".msi", StringComparison.OrdinalIgnoreCase)))
		{
			return null;
		}

		return files[0];
	}

	// The window takes drops over its whole surface, so nesting a control doesn't change them.
	private void MainWindow_DragOver(object sender, DragEventArgs e)
	{
		string? file = DroppedProgram(e);

		// Link is the only effect offered for an accepted file; None shows the no-drop cursor.
		e.Effects = file == null
			? DragDropEffects.None
			: DragDropEffects.Link;
		e.Handled = true;

		// The overlay follows each DragOver, so moving from an accepted drag to a refused one
		// hides it at once.
		if (file != null)
		{
			ShowDropOverlay(file);
		}
		else
		{
			HideDropOverlay();
		}
	}

	// A dropped setup is offered for a recorded install; any other accepted file is identified.
	private void MainWindow_Drop(object sender, DragEventArgs e)
	{
		// The overlay is hidden before the file is checked, so even a refused drop does not leave
		// it on screen.
		HideDropOverlay();

		string? file = DroppedProgram(e);

		if (file == null)
		{
			return;
		}

		// Only an accepted drop is marked handled.
		e.Handled = true;

		// Uses the same test that chose the overlay's title, so the action taken matches the
		// prompt shown for this file.
		if (IsSetupFile(file))
		{
			AskRecordedInstall(file);
			return;
		}

		IdentifyFile(file);
	}
	#region Feature hints: defaults and disclosure

	/// <summary>
	/// Set from the seen-hint state at init and read by ShowIdentifyTipIfDue to decide whether the
	/// tip is due.
	/// </summary>
	private bool _WhatsNewBarClosedBefore;

	// Wires the content of the "find an installed program" hint: its label, its line in the
	// empty-state prompt, and its teaching tip.
	private void Init_IdentifyHints()
	{
		_WhatsNewBarClosedBefore = _FeatureHints.State.Seen.Contains(HintWhatsNewBar);

		NoPackagesFoundControl.ActionIcon = IconIdentify;
		NoPackagesFoundControl.ActionLabel = Properties.Resources.Identify_NoMatch_Button;
		NoPackagesFoundControl.ActionAutomationId = "MainWindow.NoAppsFound.Identify";
		// The empty-state action starts identifying directly, without going through the tip.
		NoPackagesFoundControl.ActionClick += (_, _) => StartIdentify();

		// This first setup carries no note; BeginIdentifyTip sets the tip up again with a note
		// naming the menu path.
		IdentifyTip.Setup(
			"MainWindow.IdentifyTip",
			Properties.Resources.Identify_Tip_Title,
			Properties.Resources.Identify_Tip_Text,
			null,
			Properties.Resources.Identify_Tip_Later,
			Properties.Resources.Identify_Tip_Try,
			Properties.Resources.Identify_Tip_CloseName);
		IdentifyTip.Finished += OnIdentifyTipFinished;

		// IdentifyTip_WindowMoved reapplies PopupZOrder to this popup after the window moves or
		// resizes.
		PopupZOrder.KeepWithOwner(IdentifyTipPopup);
	}

	// The hint line under the empty-state title names the feature only while no app matches.
	private void UpdateNoMatchIdentifyHint(bool searchWithoutHits)
	{
		// Null clears the hint text whenever the search has hits or no search is running.
		NoPackagesFoundControl.ActionText = searchWithoutHits
			? Properties.Resources.Identify_NoMatch_Hint
			: null;
	}

	// The tip is due when the "What's new" bar was closed before and the feature is still new.
	private void ShowIdentifyTipIfDue()
	{
		// Runs at most once per window. The checked flag is set before the due test, so a tip that
		// is not due now is not checked again later.
		if (_IdentifyTipChecked || !_FeatureHintsStarted)
		{
			return;
		}

		_IdentifyTipChecked = true;

		if (!_WhatsNewBarClosedBefore || !_FeatureHints.IsNew(HintIdentify))
		{
			return;
		}

		// If the button is hidden, the tip waits for the first time it becomes visible.
		if (IdentifyButton.IsVisible)
		{
			BeginIdentifyTip();
		}
		else
		{
			IdentifyButton.IsVisibleChanged += IdentifyButton_FirstVisible;
		}
	}

	private void IdentifyButton_FirstVisible(object sender, DependencyPropertyChangedEventArgs e)
	{
		// IsVisibleChanged fires on hiding too; those changes are ignored.
		if (!IdentifyButton.IsVisible)
		{
			return;
		}

		// Unhooked on the first visible change, so this path begins the tip at most once.
		IdentifyButton.IsVisibleChanged -= IdentifyButton_FirstVisible;

		// Loaded priority runs after layout and render, so the button's ActualWidth is measured
		// before BeginIdentifyTip computes the offset.
		Dispatcher.BeginInvoke(BeginIdentifyTip, DispatcherPriority.Loaded);
	}

	private void BeginIdentifyTip()
	{
		// Newness is checked again because time may have passed since the due test; if
		// TryBeginHint refuses, the tip stays hidden.
		if (!_FeatureHints.IsNew(HintIdentify) || !_FeatureHints.TryBeginHint(HintIdentifyTip))
		{
			return;
		}

		// This flag gates both UpdateIdentifyTipOpen and OnIdentifyTipFinished.
		_IdentifyTipShown = true;

		IdentifyTip.Setup(
			"MainWindow.IdentifyTip",
			Properties.Resources.Identify_Tip_Title,
			Properties.Resources.Identify_Tip_Text,
			string.Format(
				CultureInfo.CurrentCulture,
				Properties.Resources.Identify_Tip_Note,
				MenuPathOf(["MainWindow.Menu.Actions.Identify"])),
			Properties.Resources.Identify_Tip_Later,
			Properties.Resources.Identify_Tip_Try,
			Properties.Resources.Identify_Tip_CloseName);

		// Example: a 32-wide button and a 320-wide tip give 16 - 280 = -264, shifting the popup
		// 264 units left of its placement position.
		IdentifyTipPopup.HorizontalOffset = (IdentifyButton.ActualWidth / 2d) - (IdentifyTip.Width - 40d);
		IdentifyTipPopup.VerticalOffset = -11d;

		// Each of these handlers stays hooked only while the tip is shown; OnIdentifyTipFinished
		// removes every one of them.
		LocationChanged += IdentifyTip_WindowMoved;
		SizeChanged += IdentifyTip_WindowMoved;
		Activated += IdentifyTip_WindowActivated;
		Deactivated += IdentifyTip_WindowActivated;
		StateChanged += IdentifyTip_WindowActivated;
		IdentifyButton.IsVisibleChanged += IdentifyTip_ButtonVisibleChanged;

		UpdateIdentifyTipOpen();

		Internals.Log?.Info("Feature hints: teaching tip at the crosshair shown");

		// Runs after the popup opens. Focus moves into the tip only if the window is active, so an
		// inactive window does not take focus.
		Dispatcher.BeginInvoke(
			() =>
			{
				IdentifyTip.Announce();

				if (IsActive)
				{
					IdentifyTip.FocusPrimary();
				}
			},
			DispatcherPriority.Input);
	}

	private void UpdateIdentifyTipOpen()
	{
		// Deactivating, minimizing or hiding the button closes the popup without ending the hint;
		// restoring the conditions opens it again.
		IdentifyTipPopup.IsOpen = _IdentifyTipShown && IsActive && WindowState != WindowState.Minimized &&
								  IdentifyButton.IsVisible;
	}

	/// <summary>
	/// Shared by Activated, Deactivated and StateChanged.
	/// </summary>
	private void IdentifyTip_WindowActivated(object sender, EventArgs e)
	{
		UpdateIdentifyTipOpen();
	}

	private void IdentifyTip_ButtonVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		UpdateIdentifyTipOpen();
	}

	// A popup does not follow the window: keep it above the crosshair button when the window moves.
	private void IdentifyTip_WindowMoved(object sender, EventArgs e)
	{
		if (!IdentifyTipPopup.IsOpen)
		{
			return;
		}

		// Setting the same offset alone would not change the property. The 0.01 nudge and restore
		// makes the popup place itself again at the window's new position.
		double offset = IdentifyTipPopup.HorizontalOffset;
		IdentifyTipPopup.HorizontalOffset = offset + 0.01;
		IdentifyTipPopup.HorizontalOffset = offset;

		PopupZOrder.Apply(IdentifyTipPopup);
	}

	// True when the key closed an open tip.
	private bool CloseIdentifyTipByEscape()
	{
		if (!IdentifyTipPopup.IsOpen)
		{
			return false;
		}

		OnIdentifyTipFinished(TeachingTipResult.Closed);
		return true;
	}

	// The crosshair tip finished: unhook it, end the hint, and either start identifying or
	// return focus to the crosshair button.
	private void OnIdentifyTipFinished(TeachingTipResult result)
	{
		// Escape, CloseIdentifyTipForGood and the tip's Finished event can all reach here; the
		// flag makes only the first call act.
		if (!_IdentifyTipShown)
		{
			return;
		}

		_IdentifyTipShown = false;
		LocationChanged -= IdentifyTip_WindowMoved;
		SizeChanged -= IdentifyTip_WindowMoved;
		Activated -= IdentifyTip_WindowActivated;
		Deactivated -= IdentifyTip_WindowActivated;
		StateChanged -= IdentifyTip_WindowActivated;
		IdentifyButton.IsVisibleChanged -= IdentifyTip_ButtonVisibleChanged;
		IdentifyTipPopup.IsOpen = false;

		// The hint state is saved only when EndHint reports that the hint ended.
		if (_FeatureHints.EndHint(HintIdentifyTip))
		{
			SaveFeatureHintState();
		}

		Internals.Log?.Info("Feature hints: teaching tip at the crosshair closed ({0})", result);

		// A Primary result starts identifying; every other result returns focus to the button.
		if (result == TeachingTipResult.Primary)
		{
			StartIdentify();
			return;
		}

		IdentifyButton.Focus();
	}

	private void CloseIdentifyTipForGood()
	{
		if (_IdentifyTipShown)
		{
			OnIdentifyTipFinished(TeachingTipResult.Closed);
		}
	}

	#endregion

	// An .msi is always a setup; an .exe is one when the locator classifies it so and it does
	// not lie inside an app that is already listed.
	private bool IsSetupFile(string file)
	{
		// An .msi never reaches the locator. The listed-app walk runs last because it loops over
		// the whole list. An .exe classified as Package but lying inside a listed app is
		// identified, not offered for recording.
		return file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) ||
			   (
				   file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
				   ProgramLocator.Locate(file, []).Kind == ProgramLocationKind.Package &&
				   !IsInAnInstalledProgram(file));
	}

	// Which prompt the overlay currently shows.
	private string? _DropOverlayFile;
	/// <summary>
	/// Cached setup result for _DropOverlayFile, so repeated DragOver events do not run IsSetupFile
	/// again.
	/// </summary>
	private bool _DropOverlayIsSetup;
	/// <summary>
	/// Created on first use by HideDropOverlaySoon; ShowDropOverlay and HideDropOverlay stop it.
	/// </summary>
	private DispatcherTimer? _DropOverlayHide;

	// Fills the window with the drop prompt.
	private void ShowDropOverlay(string file)
	{
		// A DragOver within 120 ms of a DragLeave cancels the pending hide, so the overlay does
		// not flicker.
		_DropOverlayHide?.Stop();

		// DragOver fires repeatedly, so the title and setup test are recomputed only when the path
		// changes, ignoring case.
		if (!string.Equals(file, _DropOverlayFile, StringComparison.OrdinalIgnoreCase))
		{
			_DropOverlayFile = file;
			_DropOverlayIsSetup = IsSetupFile(file);
			DropOverlayTitle.Text = _DropOverlayIsSetup
				? Properties.Resources.Recording_Drop_Title
				: Properties.Resources.Identify_Drop_Title;
			DropOverlayFile.Text = Path.GetFileName(file);
		}

		DropOverlay.Visibility = Visibility.Visible;
	}

	// Hides the overlay after a short grace period, which a following DragOver cancels.
	private void HideDropOverlaySoon()
	{
		if (_DropOverlayHide == null)
		{
			// Created once and reused; each tick hides the overlay.
			_DropOverlayHide = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
			_DropOverlayHide.Tick += (_, _) => HideDropOverlay();
		}

		// Stop then Start restarts the full 120 ms interval on every DragLeave.
		_DropOverlayHide.Stop();
		_DropOverlayHide.Start();
	}

	private void HideDropOverlay()
	{
		_DropOverlayHide?.Stop();
		DropOverlay.Visibility = Visibility.Collapsed;
		// Clearing the path makes the next drag recompute the title, even for the same file.
		_DropOverlayFile = null;
	}

	/// <summary>
	/// DragLeave also arrives while the pointer crosses between child elements; the delay lets the
	/// following DragOver keep the overlay.
	/// </summary>
	private void MainWindow_DragLeave(object sender, DragEventArgs e)
	{
		HideDropOverlaySoon();
	}

	/// <summary>
	/// Null when the current grid has no selected row or its selection is not an app row.
	/// </summary>
	private AppPackageVM? GetSelectedItem => GetCurrentDataGrid()?.SelectedItem as AppPackageVM;

	private void Menu_Init()
	{
		// Shortcuts are set up before the first update applies state to the menu.
		InitMenuShortcuts();
		MenuUpdate();
	}

	private void MenuUpdate()
	{
		bool canInstall = false;
		bool canUninstall = false;
		bool canUpdate = false;

		bool haveSelectedItem = GetSelectedItem != null;
		bool wingetUsable = AppConfig.WingetFeatureUsable;

		// With nothing selected, install, uninstall and update all stay disabled.
		if (AppPackageListVM.CountSelected >= 1)
		{
			canUninstall = AppPackageListVM.CountSelectedUninstallable > 0;
			canInstall = AppPackageListVM.IsInstallForSelectedAppsPossible;
			if (wingetUsable)
			{
				canUpdate = AppPackageListVM.CountSelectedForUpdate > 0;
			}
		}

		// No row-changing command while the check is in flight.
		if (_scanInProgress)
		{
			canInstall = false;
			canUninstall = false;
			canUpdate = false;
		}

		int selected = AppPackageListVM.CountSelected;

		InstallSelectedApps.IsEnabled = canInstall;
		InstallSelectedApps.Visibility = ShowAvailableAppsForInstall
			? Visibility.Visible
			: Visibility.Collapsed;

		RemoveSelectedApps.IsEnabled = canUninstall;
		// For example, 2 removable apps out of 5 selected shows the count 2; 5 out of 5 shows the
		// plain label.
		RemoveSelectedApps.Header = WithActionCount(
			UninstallActionText,
			AppPackageListVM.CountSelectedUninstallable,
			selected);

		UpdateSelectedApps.IsEnabled = canUpdate;
		UpdateSelectedApps.Header = WithActionCount(
			Properties.Resources.Menu_Apps_Update,
			AppPackageListVM.CountSelectedForUpdate,
			selected);

		// Modify acts on the grid's selected row only, not on the whole multi-selection.
		Menu_Apps_Modify.IsEnabled = (!_scanInProgress && GetSelectedItem?.IsModifiable == true);

		Menu_Action_Properties.IsEnabled = haveSelectedItem;
		Menu_Action_CopyToClipboard.IsEnabled = haveSelectedItem;
		Menu_Action_OpenFolder.IsEnabled = haveSelectedItem;

		// Update-all depends on the updates view's count, not on the selection, and is blocked
		// while either check runs.
		Menu_Actions_UpdateAll.IsEnabled =
			(UpdatesAvailableItemsView?.Count ?? 0) > 0 &&
			!_scanInProgress &&
			!_WingetCheckRunning;

		OnPremiumMenuUpdate(_scanInProgress);

		Menu_View_GroupByCategories.IsChecked = GroupByCategory;
		Menu_View_ShowMicrosoftApps.IsChecked = !FilterMicrosoftApps;
		Menu_View_ShowSystemFrameworkApps.IsChecked = AppConfig.UserSettings.ShowSystemApps;
		Menu_View_AvailableForInstallApps.IsChecked = ShowAvailableAppsForInstall;
		UpdateViewMenuLayout();

		// The WinGet update commands are hidden when the feature is not usable.
		Visibility wingetVisibility = wingetUsable
			? Visibility.Visible
			: Visibility.Collapsed;
		UpdateSelectedApps.Visibility = wingetVisibility;
		Menu_Actions_UpdateAll.Visibility = wingetVisibility;
		Menu_Actions_UpdateAllSeparator.Visibility = wingetVisibility;

		UpdateEditionShortcuts();
	}

	// Puts the count next to a command only when it affects fewer rows than are selected.
	private static string WithActionCount(string label, int actionable, int selected)
	{
		// Zero actionable rows, or at least as many as are selected, keeps the bare label; only a
		// partial count is shown.
		if (actionable <= 0 || actionable >= selected)
		{
			return label;
		}

		return string.Format(
			Properties.Resources.MainWindow_BatchBar_ActionCount,
			label,
			actionable);
	}

	private void MainMenu_SubmenuOpened(object sender, RoutedEventArgs e)
	{
		// Submenus opening deeper in the tree also bubble here; only top-level items of MainMenu
		// refresh the state.
		if (e.OriginalSource is not MenuItem item || item.Parent != MainMenu)
		{
			return;
		}

		MenuUpdate();

		if (item == ViewMenuButton)
		{
			UpdateViewMenuAreas();
		}

		OnMenuOpenedForHints(item);
	}

	private void MenuButton_Click(object sender, RoutedEventArgs e)
	{
		var button = (Button)sender;

		// A click while the menu is already open does nothing, so the menu does not reopen.
		if (!button.ContextMenu.IsOpen)
		{
			button.ContextMenu.IsEnabled = true;
			button.ContextMenu.PlacementTarget = sender as Button;
			button.ContextMenu.Placement = PlacementMode.Bottom;
			button.ContextMenu.IsOpen = true;
		}
	}

	private void Package_Recommended_Click(object sender, RoutedEventArgs e)
	{
		// Replaces rather than adds: rows recommended for removal are selected, and Safe and
		// HiddenFiltered rows are deselected.
		AppPackageListVM.SetSelected(ComponentType.RecommendedToRemove, true);
		AppPackageListVM.SetSelected(ComponentType.Safe | ComponentType.HiddenFiltered, false);
		RefreshDataGrid(false);
	}

	private void Package_RecommendedAndLimited_Click(object sender, RoutedEventArgs e)
	{
		// Like the recommended set but keeps HiddenFiltered rows; only Safe rows are deselected.
		AppPackageListVM.SetSelected(
			ComponentType.RecommendedToRemove | ComponentType.HiddenFiltered,
			true);
		AppPackageListVM.SetSelected(ComponentType.Safe, false);
		RefreshDataGrid(false);
	}

	private void Package_All_Click(object sender, RoutedEventArgs e)
	{
		// Adds every category, including Safe; nothing is deselected.
		AppPackageListVM.SetSelected(
			ComponentType.RecommendedToRemove | ComponentType.OptionalChoice | ComponentType.Safe | ComponentType.HiddenFiltered,
			true);
		RefreshDataGrid(false);
	}

	private void Package_ResetAll_Click(object sender, RoutedEventArgs e)
	{
		AppPackageListVM.DeselectAll();
	}

	// These add to the current selection instead of replacing it.
	private void Package_SelectAllWindowsApps_Click(object sender, RoutedEventArgs e)
	{
		AppPackageListVM.SetSelected(ComponentType.RecommendedToRemove, true);
	}

	private void Package_SelectAllDesktopApps_Click(object sender, RoutedEventArgs e)
	{
		AppPackageListVM.SetSelected(ComponentType.OptionalChoice, true);
	}

	private void Package_SelectAllHidden_Click(object sender, RoutedEventArgs e)
	{
		AppPackageListVM.SetSelected(ComponentType.HiddenFiltered, true);
	}

	private void Menu_Edit_SelectAll_Click(object sender, RoutedEventArgs e)
	{
		AppPackageListVM.SelectAllVisiblePackages();
	}

	// Selects everything the current filtering shows.
	private void BatchSelectAll_Click(object sender, RoutedEventArgs e)
	{
		AppPackageListVM.SelectAllVisiblePackages();
	}

	// Opens the batch bar's menu of category shortcuts below its button.
	private void BatchMore_Click(object sender, RoutedEventArgs e)
	{
		if (BatchMoreButton.ContextMenu is not { } menu)
		{
			return;
		}

		menu.PlacementTarget = BatchMoreButton;
		menu.Placement = PlacementMode.Bottom;
		menu.IsOpen = true;
	}

	/// <summary>
	/// Uses the RecommendationType overload, not the ComponentType flags used by the batch bar's
	/// commands.
	/// </summary>
	private void Menu_Edit_SelectRecommendedRemove_Click(object sender, RoutedEventArgs e)
	{
		AppPackageListVM.SetSelected(RecommendationType.RecommendedToRemove, true);
	}

	private void Menu_Edit_SelectRecommendedOptional_Click(object sender, RoutedEventArgs e)
	{
		AppPackageListVM.SetSelected(RecommendationType.Optional, true);
	}

	private void Package_CreateSystemRestorePoint_Click(object sender, RoutedEventArgs e)
	{
		SystemRestorePoint.AskUserToCreateSystemRestorePoint(true);
	}

	private void Menu_Action_StartMenuAds_Click(object sender, RoutedEventArgs e)
	{
		new StartMenuAdsDialog
		{
			Owner = this
		}.ShowDialog();
	}

	private void Menu_Apps_ForcedUninstall_Click(object sender, RoutedEventArgs e)
	{
		ShowForcedUninstall(null);
	}

	// Opens the forced removal dialog, optionally with its input already filled in.
	internal void ShowForcedUninstall(string? startWith)
	{
		// Opening the dialog counts as using the feature for the hints, even if nothing is
		// removed.
		MarkFeatureUsed(HintForcedUninstall);

		var dialog = new ForcedUninstallDialog { Owner = this };

		if (!string.IsNullOrEmpty(startWith))
		{
			// The input is filled once the dialog has loaded, so its controls exist when StartWith
			// runs.
			dialog.Loaded += (_, _) => dialog.StartWith(startWith);
		}

		dialog.ShowDialog();

		// The list is reloaded only when the dialog reports a removal.
		if (dialog.RemovedSomething)
		{
			RefreshAppPackageList();
		}
	}

	private void About_Button_Click(object sender, RoutedEventArgs e)
	{
		OpenAboutDialog();
	}

	private void Menu_Help_OnlineHelp_Click(object sender, RoutedEventArgs e)
	{
		ShowOnlineHelp(-1);
	}

	private void Menu_Help_ExploreMoreProducts_Click(object sender, RoutedEventArgs e)
	{
		ShowProductCardsDialog(ProductCardsPresentation.All);
	}

	private void Exit_Button_Click(object sender, RoutedEventArgs e)
	{
		var cancel = false;

		// The premium hook may set cancel, which keeps the application running.
		OnPremiumCloseRequested(true, ref cancel);

		if (cancel)
		{
			return;
		}

		Application.Current.Shutdown();
	}

	// The row a button belongs to, or null for a button outside a row.
	private static AppPackageVM? ActionTargetFrom(object sender) =>
		(sender as FrameworkElement)?.DataContext as AppPackageVM;

	private void UninstallApps_Click(object sender, RoutedEventArgs e)
	{
		// A row button targets its own row; a toolbar or menu button sets null.
		AppPackageListVM.SingleActionTarget = ActionTargetFrom(sender);

		try
		{
			UninstallApps();
		}
		finally
		{
			ClearActionTargetUnlessRunning();
		}
	}

	private void InstallApps_Click(object sender, RoutedEventArgs e)
	{
		AppPackageListVM.SingleActionTarget = ActionTargetFrom(sender);

		try
		{
			InstallApps();
		}
		finally
		{
			ClearActionTargetUnlessRunning();
		}
	}

	private void UpdateApps_Click(object sender, RoutedEventArgs e)
	{
		// Checked here as well as hidden in the menu, so no route can start an update when the
		// feature is unusable.
		if (!AppConfig.WingetFeatureUsable)
		{
			return;
		}

		AppPackageListVM.SingleActionTarget = ActionTargetFrom(sender);

		try
		{
			UpdateAppsViaWinget();
		}
		finally
		{
			ClearActionTargetUnlessRunning();
		}
	}

	// A started run keeps the target; only a run that did not start drops it.
	private void ClearActionTargetUnlessRunning()
	{
		// A null or idle worker means no run started; a busy worker keeps the target for the run
		// in progress.
		if (Worker?.IsBusy != true)
		{
			AppPackageListVM.SingleActionTarget = null;
		}
	}

	private void ModifyApp_Click(object sender, RoutedEventArgs e)
	{
		// Acts on the button's own row; a button without a row does nothing.
		ActionTargetFrom(sender)?.Modify();
	}

	private void Menu_Apps_Modify_Click(object sender, RoutedEventArgs e)
	{
		if (_scanInProgress)
		{
			return;
		}

		// Only a selected row that reports itself modifiable is acted on.
		if (GetSelectedItem is { IsModifiable: true } target)
		{
			target.Modify();
		}
	}

	private void Menu_Actions_UpdateAll_Click(object sender, RoutedEventArgs e)
	{
		if (!AppConfig.WingetFeatureUsable || _scanInProgress || _WingetCheckRunning)
		{
			return;
		}

		// Switches to the Updates area first, then reuses that area's update-all handler.
		ShowArea(AppArea.Updates);
		UpdateAll_Click(sender, e);
	}

	private void Menu_View_GroupByCategories_Click(object sender, RoutedEventArgs e)
	{
		if (sender is MenuItem item)
		{
			// The item's check state after the click becomes the new setting.
			GroupByCategory = item.IsChecked;
		}
	}

	private void Menu_File_Refresh_Button_Click(object sender, RoutedEventArgs e)
	{
		RefreshMainWindow();
	}

	private void Menu_View_AvailableForInstallApps_Click(object sender, RoutedEventArgs e)
	{
		if (sender is MenuItem item)
		{
			ShowAvailableAppsForInstall = item.IsChecked;
		}
	}

	private void Menu_View_ShowMicrosoftApps_Click(object sender, RoutedEventArgs e)
	{
		if (sender is MenuItem item)
		{
			// Inverted: a checked "show" item turns the Microsoft filter off.
			FilterMicrosoftApps = !item.IsChecked;
		}
	}

	// One switch shows or hides both system apps and frameworks.
	private void Menu_View_ShowSystemFrameworkApps_Click(object sender, RoutedEventArgs e)
	{
		if (sender is MenuItem item)
		{
			AppConfig.UserSettings.ShowSystemApps = item.IsChecked;
			AppConfig.UserSettings.ShowFrameworkApps = item.IsChecked;
			// Both settings are saved at once, before the grid refreshes.
			AppConfig.Save();

			RefreshDataGrid(false);
		}
	}

	private void Toolbar_Properties_Click(object sender, RoutedEventArgs e)
	{
		// The row button's row is the target; a button outside a row leaves it null.
		AppPackageListVM.SingleActionTarget = ActionTargetFrom(sender);

		try
		{
			ShowProperties();
		}
		finally
		{
			// Always cleared, because properties run no background worker that needs the target
			// afterward.
			AppPackageListVM.SingleActionTarget = null;
		}
	}

	private void AppPackageDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		MenuUpdate();

		UpdateBatchBar();
	}

	internal DataGrid? GetCurrentDataGrid()
	{
		// Safe to call from a worker thread: the grid is fetched on the UI thread by a blocking
		// Invoke.
		return Dispatcher.CheckAccess()
			? InstalledAppsDataGridControl?.DataGrid
			: Dispatcher.Invoke(() => InstalledAppsDataGridControl?.DataGrid);
	}

	// The grid inside a tab: held directly, or inside a dock panel that may sit in a border.
	private static DataGrid? FindDataGridInTab(TabItem? tab)
	{
		if (tab == null)
		{
			return null;
		}

		// Tries in order: a control held directly, then a dock panel (inside a border if present),
		// then a bare DataGrid; any other content gives null.
		if (tab.Content is AppPackageDataGridControl directContent)
		{
			return directContent.DataGrid;
		}

		object? content = tab.Content;

		if (content is Border border)
		{
			content = border.Child;
		}

		if (content is DockPanel dockPanel)
		{
			foreach (object child in dockPanel.Children)
			{
				if (child is AppPackageDataGridControl contentControl)
				{
					return contentControl.DataGrid;
				}
			}
		}

		return tab.Content as DataGrid;
	}

	private void ShowProperties()
	{
		// A row button's target takes precedence over the grid selection.
		var vm = AppPackageListVM.SingleActionTarget ?? GetSelectedItem;

		if (vm != null)
		{
			// Reopening for the same app brings the open dialog to the front.
			PropertiesDialog? open = FindOpenPropertiesDialog(vm);

			if (open != null)
			{
				// A minimized dialog is restored first, because activating it alone would leave it
				// minimized.
				if (open.WindowState == WindowState.Minimized)
				{
					open.WindowState = WindowState.Normal;
				}

				open.Activate();
				return;
			}

			new PropertiesDialog(vm).Show();
		}
	}
}
