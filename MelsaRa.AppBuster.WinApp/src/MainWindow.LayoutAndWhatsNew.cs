/*
 * Runs the main window's view plumbing: it restarts the tool elevated while passing on the search,
 * smart view and shown area, and restores that view once after the restart. It also keeps the View
 * menu and the layout selector in step with the stored list layout, and shows the bar and dialog
 * about this release's new features. The bar and the dialog share the feature hint keys built from
 * WhatsNewVersion. Online help is wired through a registered window message and the F1 key once
 * the window handle exists.
 */
using MelsaRa.AppBuster.LibEngine.Security;
using MelsaRa.AppBuster.LibEngine.Support;
using MelsaRa.AppBuster.Premium.Lib;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Security;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Support;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.AppBuster.WinApp.UI.Dialogs;
using MelsaRa.AppBuster.WinApp.UI.Support;
using MelsaRa.Shared.Lib;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Core.Window;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support.Help;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Application = System.Windows.Application;
using MenuItem = System.Windows.Controls.MenuItem;
using WpfImageFile = System.Windows.Controls.Image;

namespace MelsaRa.AppBuster.WinApp
{
	/// <summary>
	/// Elevated restart with the current view, View menu, list layouts, news of the version and help.
	/// </summary>
	public
	partial class MainWindow : IPremiumMainWindow, ISecurityMainWindow
	{
		/// <summary>Name of the signed-in user without the domain.</summary>
		private static string SignedInUserName()
		{
			try
			{
				using WindowsIdentity identity = WindowsIdentity.GetCurrent();

				string name = identity.Name;
				int slash = name.LastIndexOf('\\');

				return slash >= 0 ? name.Substring(slash + 1) : name;
			}
			catch
			{
				// Any failure while reading the Windows identity falls back to the environment's
				// user name, so the caller always gets a string.
				return Environment.UserName;
			}
		}

		private
		void ShowAllUsers_Click(object sender, RoutedEventArgs e)
		{
			Internals.Log?.Info("Show all users: restarting elevated.");
			RestartElevatedWithView();
		}

		private
		void RestartAsAdmin_Click(object sender, RoutedEventArgs e)
		{
			Internals.Log?.Info("File > Restart as administrator.");
			RestartElevatedWithView();
		}

		/// <summary>Restarts elevated and passes search, smart view and shown area on.</summary>
		private
		void RestartElevatedWithView()
		{
			// Builds the arguments for the new process so it opens in the same view; only
			// non-default parts are added.
			List<string> startParameters = new();

			if (!string.IsNullOrEmpty(Filter))
			{
				startParameters.Add(StartParameters.SearchArgument(Filter));
			}

			// The Updates and Cleanup areas map to their own smart views; every other area uses
			// the view last chosen in the apps area.
			SmartView view = _ActiveArea switch
			{
				AppArea.Updates => SmartView.UpdatesAvailable,
				AppArea.Cleanup => SmartView.Cleanup,
				_ => _AppsAreaView
			};

			// All and Extension are not passed on, so a restart from those views starts with the
			// default view.
			if (view is not (SmartView.All or SmartView.Extension))
			{
				startParameters.Add(StartParameters.SmartViewArgument(view.ToString()));
			}

			if (IsListAreaShown)
			{
				startParameters.Add("/showapps");
			}

			((App)Application.Current).RestartElevated(startParameters);
		}

		/// <summary>Restores the view passed on by the start parameters, once.</summary>
		private
		void RestoreViewFromStartParameters()
		{
			// Runs after an elevated restart; the three fields are cleared at the end so a later
			// call does not apply the same view again.
			StartParameters startParameters = App.StartParameters;

			if (startParameters.ShowApps)
			{
				ShowArea(AppArea.Apps);
			}

			// An unparsable or Extension value is ignored, which matches RestartElevatedWithView
			// never sending Extension.
			if (!string.IsNullOrEmpty(startParameters.SmartView)
				&& Enum.TryParse(startParameters.SmartView, ignoreCase: true, out SmartView savedView)
				&& savedView != SmartView.Extension)
			{
				NavigateToInstalled(savedView, startParameters.ShowApps);
			}

			if (!string.IsNullOrEmpty(startParameters.Search))
			{
				// Sets the box text as well as applying the search, so the shown filter matches
				// the filtered list.
				FilterControlOverview.FilterText = startParameters.Search;
				ApplySearch(startParameters.Search);
			}

			startParameters.ShowApps = false;
			startParameters.SmartView = null;
			startParameters.Search = null;
		}

		/// <summary>Rebuilds the area entries of the View menu.</summary>
		private
		void UpdateViewMenuAreas()
		{
			ItemCollection items = ViewMenuButton.Items;

			// Drops only the entries this method added earlier, which it recognises by their tag,
			// so fixed View menu items stay and repeated calls do not duplicate areas.
			foreach (MenuItem entry in items.OfType<MenuItem>().Where(i => ReferenceEquals(i.Tag, AreaMenuEntryTag)).ToList())
			{
				items.Remove(entry);
			}

			int insertAt = 0;
			int areaNumber = 0;

			foreach (TabItem tab in AreaTabControl.Items.OfType<TabItem>().Where(t => t.Visibility == Visibility.Visible))
			{
				string automationId = AutomationProperties.GetAutomationId(tab);
				// Takes the text after the last dot of the tab's automation id, so an id ending in
				// .Apps gives Apps; an id without a dot is used whole.
				string areaName = automationId[(automationId.LastIndexOf('.') + 1)..];

				MenuItem entry = new()
				{
					Header = AutomationProperties.GetName(tab),
					IsCheckable = true,
					IsChecked = ReferenceEquals(AreaTabControl.SelectedItem, tab),
					IsEnabled = tab.IsEnabled,
					Tag = AreaMenuEntryTag
				};

				// The counter only moves for enabled tabs because of the short-circuit. With tabs
				// A enabled, B disabled and C enabled, A gets Ctrl+1, B none and C Ctrl+2. Enabled
				// areas after the ninth get no gesture.
				if (tab.IsEnabled && ++areaNumber <= 9)
				{
					SetGesture(entry, FormatGesture(ModifierKeys.Control, areaNumber.ToString(CultureInfo.InvariantCulture)));
				}

				AutomationProperties.SetAutomationId(entry, AreaMenuEntryIdPrefix + areaName);

				// Checks the entry right away; selecting the tab then changes the shown area.
				entry.Click += (_, _) =>
				{
					entry.IsChecked = true;
					AreaTabControl.SelectedItem = tab;
				};

				// Area entries go at the top of the menu in tab order, and insertAt ends as their
				// count.
				items.Insert(insertAt++, entry);
			}

			Menu_View_AreasSeparator.Visibility = insertAt > 0 ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>Refreshes the checks of the Layout group.</summary>
		private
		void UpdateViewMenuLayout()
		{
			AppListViewMode mode = AppConfig.UserSettings.AppListViewMode;

			// The Card mode is shown under the List label and the List mode under the Grid label,
			// matching the captions set in Init_ViewMode.
			Menu_View_Layout_List.IsChecked = mode == AppListViewMode.Card;
			Menu_View_Layout_Grid.IsChecked = mode == AppListViewMode.List;
			Menu_View_Layout_Details.IsChecked = mode == AppListViewMode.Details;
		}

		/// <summary>Switches the layout chosen in the View menu.</summary>
		private
		void Menu_View_Layout_Click(object sender, RoutedEventArgs e)
		{
			// Any sender other than the Details or Grid entry selects Card.
			AppListViewMode mode = sender == Menu_View_Layout_Details ? AppListViewMode.Details
				: sender == Menu_View_Layout_Grid ? AppListViewMode.List
				: AppListViewMode.Card;

			SetAppListViewMode(mode, persist: true);
			UpdateViewMenuLayout();
		}

		/// <summary>Fills the layout selector and applies the stored layout.</summary>
		private
		void Init_ViewMode()
		{
			ViewModeComboBox.ItemsSource = new[]
			{
				new ViewModeOption(AppListViewMode.Card, Properties.Resources.MainWindow_ViewMode_List, TryFindResource("ViewListPath") as DataTemplate),
				new ViewModeOption(AppListViewMode.List, Properties.Resources.MainWindow_ViewMode_Grid, TryFindResource("ViewTilesPath") as DataTemplate),
				new ViewModeOption(AppListViewMode.Details, Properties.Resources.MainWindow_ViewMode_Details, TryFindResource("ViewDetailsPath") as DataTemplate),
			};

			// Applies the stored layout without saving, since nothing has changed yet.
			SetAppListViewMode(AppConfig.UserSettings.AppListViewMode, persist: false);
		}

		/// <summary>Applies and stores the layout of the app list.</summary>
		private
		void SetAppListViewMode(AppListViewMode mode, bool persist)
		{
			// Saving happens only when the user asked for it and the value really changed, so
			// reapplying the same layout writes nothing.
			bool changed = AppConfig.UserSettings.AppListViewMode != mode;

			AppConfig.UserSettings.AppListViewMode = mode;

			if (persist && changed)
			{
				AppConfig.Save();
			}

			// Setting SelectedItem raises ViewModeComboBox_SelectionChanged; the flag makes that
			// handler skip, so it does not call back into this method and save again.
			_syncingViewModeComboBox = true;

			try
			{
				// A mode with no matching option leaves the selector with no selection.
				ViewModeComboBox.SelectedItem = ViewModeComboBox.Items.OfType<ViewModeOption>().FirstOrDefault(o => o.Mode == mode);
			}
			finally
			{
				_syncingViewModeComboBox = false;
			}

			InstalledAppsDataGridControl.ViewMode = mode;
			ApplyColumnVisibility();
			UpdateSortControlsVisibility();

			// Only the Details layout has columns, so only it needs the sorted column scrolled
			// into view.
			if (mode == AppListViewMode.Details)
			{
				EnsureSortedColumnVisible();
			}
		}

		private
		void ViewModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!_syncingViewModeComboBox && ViewModeComboBox.SelectedItem is ViewModeOption option)
			{
				SetAppListViewMode(option.Mode, persist: true);
			}
		}

		/// <summary>
		/// Keeps major and minor only, so a version 5.3.1 gives 5.3 and the hint key
		/// Help.WhatsNew.5.3. Each new minor version therefore counts as unseen news again.
		/// </summary>
		private static string WhatsNewVersionText => WhatsNewVersion.ToString(2);

		/// <summary>Feature hint key of the news of this version.</summary>
		private static string HintWhatsNew => "Help.WhatsNew." + WhatsNewVersionText;

		/// <summary>Feature hint key of the info bar of this version.</summary>
		private static string HintWhatsNewBar => "WhatsNewBar." + WhatsNewVersionText;

		/// <summary>Loads a frozen icon of the features folder.</summary>
		private static
		ImageSource LoadFeatureIcon(string file)
		{
			// Freezing makes the bitmap read-only and shareable between threads, and WPF can skip
			// change tracking for it.
			BitmapImage icon = new(new Uri("pack://application:,,,/Resources/features/" + file));
			icon.Freeze();

			return icon;
		}

		/// <summary>Adds the premium features and their heading to the news.</summary>
		private
		void OnPremiumWhatsNew(List<WhatsNewItem> items, ref string heading)
		{
			// Without the premium part the list and the heading stay as passed in, so ShowWhatsNew
			// keeps a null heading and an empty featured list.
			if (_Premium == null)
			{
				return;
			}

			foreach (PremiumMainWindow.WhatsNewFeature feature in _Premium.WhatsNewFeatures)
			{
				// Premium entries get no icon, action label or action, so the dialog can only
				// describe them.
				items.Add(new WhatsNewItem(feature.Key, null, feature.Title, feature.Text, MenuPathOf(feature.EntryAutomationIds), null, null));
			}

			heading = PremiumMainWindow.WhatsNewHeading;
		}

		private
		void Init_WhatsNew()
		{
			Menu_Help_WhatsNew.Header = string.Format(CultureInfo.CurrentCulture, Properties.Resources.WhatsNew_Title, WhatsNewVersionText);

			// Registers the hint that marks the news as unseen until ShowWhatsNew calls
			// MarkFeatureUsed.
			AddFeatureHint(HintWhatsNew, WhatsNewVersion, "MainWindow.Menu.Help.WhatsNew");
		}

		/// <summary>Shows the info bar while the news of this version are unseen.</summary>
		private
		void ShowWhatsNewBarIfDue()
		{
			// The bar needs hints to have started, the news to be still unseen, and the bar's own
			// hint to be allowed to begin; failing any of these shows nothing.
			if (!_FeatureHintsStarted || !_FeatureHints.IsNew(HintWhatsNew) || !_FeatureHints.TryBeginHint(HintWhatsNewBar))
			{
				return;
			}

			WhatsNewInfoBarText.Inlines.Clear();
			WhatsNewInfoBarText.Inlines.Add(new Bold(new Run(string.Format(CultureInfo.CurrentCulture, Properties.Resources.WhatsNew_Bar_Title, WhatsNewVersionText))));
			WhatsNewInfoBarText.Inlines.Add(new Run(" " + Properties.Resources.WhatsNew_Bar_Text));
			// Set before PlaceWhatsNewBar, which shows the bar only while this flag is true.
			_WhatsNewBarOpen = true;

			PlaceWhatsNewBar();

			Internals.Log?.Info("Feature hints: info bar for the news of version {0} shown", WhatsNewVersionText);
		}

		/// <summary>Gives the bar the margin of the first area or collapses it for other areas.</summary>
		private
		void PlaceWhatsNewBar()
		{
			TabItem overview = AreaTabControl.Items.Count > 0 ? AreaTabControl.Items[0] as TabItem : null;
			// The bar belongs to the first tab only; on any other tab, or with no tabs, it is
			// collapsed but stays open, so returning to the first tab shows it again.
			bool show = _WhatsNewBarOpen && overview != null && ReferenceEquals(AreaTabControl.SelectedItem, overview);

			if (show)
			{
				// The margin depends on whether the first tab's content is registered in
				// _AreaPages.
				WhatsNewInfoBar.Margin = _AreaPages.ContainsKey(overview)
					? new Thickness(20, 14, 20, 0)
					: new Thickness(10, 10, 10, 6);
			}

			WhatsNewInfoBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>Closes the info bar.</summary>
		private
		void CloseWhatsNewBar()
		{
			// Makes repeated closes harmless, so ShowWhatsNew can call this whether or not the bar
			// was open.
			if (!_WhatsNewBarOpen)
			{
				return;
			}

			_WhatsNewBarOpen = false;
			WhatsNewInfoBar.Visibility = Visibility.Collapsed;

			// Hint state is saved only when EndHint reports a change.
			if (_FeatureHints.EndHint(HintWhatsNewBar))
			{
				SaveFeatureHintState();
			}
		}

		private
		void WhatsNewInfoBarClose_Click(object sender, RoutedEventArgs e)
		{
			CloseWhatsNewBar();
		}

		private
		void WhatsNewInfoBarShow_Click(object sender, RoutedEventArgs e)
		{
			ShowWhatsNew();
		}

		private
		void Menu_Help_WhatsNew_Click(object sender, RoutedEventArgs e)
		{
			ShowWhatsNew();
		}

		/// <summary>Shows the news of this version and starts the feature chosen there.</summary>
		internal
		void ShowWhatsNew()
		{
			// Opening the dialog counts as seeing the news, so the bar is closed and the hint
			// marked used first.
			CloseWhatsNewBar();
			MarkFeatureUsed(HintWhatsNew);
			UpdateViewMenuAreas();

			string actionLabel = Properties.Resources.WhatsNew_Try;

			List<WhatsNewItem> changes = new()
			{
				new WhatsNewItem("Identify", IconIdentify, MenuLabel(Properties.Resources.Identify_Menu), Properties.Resources.WhatsNew_Identify_Text, MenuPathOf("MainWindow.Menu.Actions.Identify"), actionLabel, StartIdentify),
				new WhatsNewItem("ForcedUninstall", IconForcedUninstall, MenuLabel(Properties.Resources.Menu_Apps_ForcedUninstall), Properties.Resources.WhatsNew_ForcedUninstall_Text, MenuPathOf("MainWindow.Menu.Actions.ForcedUninstall"), actionLabel, () => ShowForcedUninstall(null)),
				new WhatsNewItem("RecordInstall", IconRecordInstall, MenuLabel(Properties.Resources.Recording_Menu), Properties.Resources.WhatsNew_RecordInstall_Text, MenuPathOf("MainWindow.Menu.Actions.RecordInstall"), actionLabel, ChooseSetupAndRecord),
				new WhatsNewItem("InstallLogs", IconInstallLogs, MenuLabel(Properties.Resources.InstallLog_Menu), Properties.Resources.WhatsNew_InstallLogs_Text, MenuPathOf("MainWindow.Menu.File.InstallLogs"), Properties.Resources.WhatsNew_Open, () => ShowInstallLogs(null)),
			};

			List<WhatsNewItem> featured = new();
			string premiumHeading = null;

			// Fills featured and premiumHeading only when the premium part is present.
			OnPremiumWhatsNew(featured, ref premiumHeading);

			string title = string.Format(CultureInfo.CurrentCulture, Properties.Resources.WhatsNew_Title, WhatsNewVersionText);
			string button = string.Format(CultureInfo.CurrentCulture, Properties.Resources.WhatsNew_AllChanges, WhatsNewVersionText);

			WhatsNewDialog dialog = new(title, changes, premiumHeading, featured, button) { Owner = this };

			dialog.ShowDialog();

			Action chosenAction = dialog.Chosen?.Action;

			if (chosenAction != null)
			{
				Internals.Log?.Info("News: '{0}' started from the dialog", dialog.Chosen.Key);
				// Queued on the dispatcher, so the chosen feature starts after the modal dialog
				// has closed and this method has returned, not inside the dialog's loop.
				Dispatcher.BeginInvoke(chosenAction);
			}
		}

		/// <summary>Menu header without trailing ellipsis, dots and blanks.</summary>
		internal static
		string MenuLabel(string header)
		{
			// Removes any trailing run of ellipsis, dot and space characters, so Identify… or
			// Identify... both become Identify.
			return header.TrimEnd('…', '.', ' ');
		}

		/// <summary>Menu paths (with gestures) of the given menu entries.</summary>
		internal
		string MenuPathOf(params string[] entryAutomationIds)
		{
			List<string> paths = new();

			foreach (string automationId in entryAutomationIds)
			{
				// Searches each top menu in turn and stops at the first that holds the entry; ids
				// found in no menu add nothing, so the result can be empty.
				foreach (MenuItem root in MainMenu.Items.OfType<MenuItem>())
				{
					List<MenuItem> chain = FindMenuChain(root, automationId);

					if (chain == null)
					{
						continue;
					}

					string menuPath = string.Join(" › ", chain.Select(m => MenuLabel(m.Header as string ?? string.Empty)));
					string gesture = chain[chain.Count - 1].InputGestureText
						.Replace("+", "\u2060+\u2060", StringComparison.Ordinal);

					paths.Add(string.IsNullOrEmpty(gesture) ? menuPath : menuPath + " · " + gesture);
					break;
				}
			}

			return string.Join(" · ", paths);
		}

		/// <summary>Chain of menus from <paramref name="menu"/> down to the entry with the automation id.</summary>
		private static
		List<MenuItem> FindMenuChain(MenuItem menu, string automationId)
		{
			// Depth-first search; the chain is built from the found entry upward by inserting each
			// parent at the front, giving the top menu first, and null means the id is not under
			// this menu.
			if (AutomationProperties.GetAutomationId(menu) == automationId)
			{
				return new List<MenuItem> { menu };
			}

			foreach (MenuItem item in menu.Items.OfType<MenuItem>())
			{
				List<MenuItem> chain = FindMenuChain(item, automationId);

				if (chain != null)
				{
					chain.Insert(0, menu);
					return chain;
				}
			}

			return null;
		}

		/// <summary>Registers the help message and hooks the window procedure.</summary>
		private
		void HelpInitialize()
		{
			// -1 marks the message as not yet registered, so the registration happens once.
			if (WindowsMessageShowHelp == -1)
			{
				WindowsMessageShowHelp = NativeMethods.RegisterWindowMessage("WM_SHOWHELP");
			}

			HelpProviderBase.ShowOnlineHelpCallback = ShowOnlineHelp;

			(PresentationSource.FromVisual(this) as HwndSource)?.AddHook(ShowHelp_WindowProc);
		}

		/// <summary>Opens the online help of the topic, the start page if none is given.</summary>
		public static
		void ShowOnlineHelp(int helpID = -1)
		{
			// Any negative id, including the default -1, opens topic 100, the start page.
			if (helpID < 0)
			{
				helpID = 100;
			}

			GoID.OpenHelpID(helpID, null);
		}

		private static
		IntPtr ShowHelp_WindowProc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
		{
			const int WM_KEYDOWN = 0x0100;
			const int VK_F1 = 0x70;

			// Handles both the registered help message and a raw F1 key-down; marking it handled
			// stops further processing of that message.
			if (msg == WindowsMessageShowHelp || msg == WM_KEYDOWN && wparam.ToInt32() == VK_F1)
			{
				HelpProviderBase.ShowOnlineHelpWnd(hwnd);
				handled = true;
			}

			return IntPtr.Zero;
		}

		protected override
		void OnSourceInitialized(EventArgs e)
		{
			// Runs after the window handle exists, which the native hooks below rely on.
			base.OnSourceInitialized(e);

			MaximizeWindow.InitMaximizeWindow(this);
			SingleInstanceEx.InitSingleInstance(this);
			Init_StartRequests();
			SnapLayoutEx.InitSnapLayout(this);
			FilterControlOverview.HookCtrlF(this);

			// The saved placement is restored only when one was stored; otherwise the window keeps
			// its default position.
			if (!string.IsNullOrEmpty(AppConfig.UserSettings.WindowPosition))
			{
				MainWindowEx.SetPlacement(this, AppConfig.UserSettings.WindowPosition, false);
			}

			HelpInitialize();
		}
	}
}
