/*
 * Handles the main window's actions for a selected app and the recording of installations. Menu
 * and grid handlers show an app's properties, open its install folder or copy its labelled details
 * to the clipboard, with an optional export to a temporary text file. The settings dialog writes
 * back user settings, and the handler then switches installation recording, background recording,
 * hints and restarts as the changed options require. Recording uses a setup detector and one
 * current session at a time, kept in _Recording together with its window, held log and host
 * dialog. The window is shown on its own or as a banner inside an open action dialog, and while it
 * still asks for consent it waits until no dialog is open.
 */
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.Premium.Lib;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.WinApp.Properties;
using MelsaRa.AppBuster.Security;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.AppBuster.WinApp.UI.Dialogs;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Products.Catalog;
using MelsaRa.Shared.Lib.Products.Controls;
using MelsaRa.Shared.Lib.Products.Controls.ProductCards;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.AppBuster.WinApp;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window, IPremiumMainWindow, ISecurityMainWindow
{
	#region Methods

	/// <summary>
	/// Scans every open window of the application for a properties dialog bound to the same item.
	/// It matches either the same view-model instance or another view-model that wraps the very
	/// same model object, and it returns null when nothing matches.
	/// </summary>
	private static PropertiesDialog? FindOpenPropertiesDialog(AppPackageVM item)
	{
		foreach (var w in System.Windows.Application.Current.Windows)
		{
			if (w is PropertiesDialog dlg && dlg.DataContext is AppPackageVM vm &&
				(vm == item || (vm.AppPackageModel is not null && item.AppPackageModel is not null && ReferenceEquals(vm.AppPackageModel, item.AppPackageModel))))
			{
				return dlg;
			}
		}
		return null;
	}



	public void OpenFolder(AppPackageVM? item = null)
	{
		// Falls back to the grid's current selection. Nothing happens when there is no item or the
		// item has no installed location.
		if (item == null)
			item = GetSelectedItem;

		if (item != null)
		{
			string? folder = item?.InstalledLocation;
			if (folder != null)
				BrowseFolder.Open(folder);
		}
	}



	private void Menu_Action_Properties_Click(object sender, RoutedEventArgs e)
	{
		ShowProperties();
	}

	private void Menu_Action_CopyToClipboard_Click(object sender, RoutedEventArgs e)
	{
		CopyToClipboard();
	}

	private void Menu_Action_OpenFolder_Click(object sender, RoutedEventArgs e)
	{
		OpenFolder();
	}

	private void CopyToClipboard()
	{
		if (GetSelectedItem != null)
			CopyToClipboard(GetSelectedItem);
	}

	private void AppPackageDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
	{
		ShowProperties();
		// Marks the double click as handled after the properties are shown, so the event is not
		// processed further along its route.
		e.Handled = true;
	}

	private static string ExportFileForNotepadPath(string appName)
	{
		// For appName "Foo" this gives <temp>\Foo_AppInfo.txt, and for an empty or whitespace name
		// it gives just <temp>\AppInfo.txt.
		string app = (!string.IsNullOrEmpty(appName) && !string.IsNullOrWhiteSpace(appName)) ? appName + "_" : string.Empty;
		return Path.Combine(Path.GetTempPath(), app + "AppInfo.txt");
	}

	public void CopyToClipboard(AppPackageVM itemVM)
	{
		Log?.Info("Copying to clipboard");
		if (itemVM != null)
		{
			List<AppPackageVM.Info>? infos = itemVM.GetInfos();
			if (infos != null)
			{
				// Finds the longest label so every line can be padded to it. Each info gets the
				// difference as padding: labels "Name" and "Publisher" give 5 for Name and 0 for
				// Publisher.
				int maxLabelWidth = 0;
				foreach (var info in infos)
				{
					if (info.Label?.Length > maxLabelWidth)
						maxLabelWidth = info.Label!.Length;
				}

				string result = string.Empty;
				foreach (var info in infos)
				{
					// An info with an empty label adds a blank line that separates groups. Other
					// entries are joined with newlines, and entries whose text is empty are
					// skipped without adding a separator.
					if (string.IsNullOrEmpty(info.Label))
						result += Environment.NewLine;
					else
					{
						string? text = info.GetClipboardText(maxLabelWidth - (info.Label?.Length ?? 0));
						if (!string.IsNullOrEmpty(text))
						{
							if (result.Length > 0)
								result += Environment.NewLine;
							result += text;
						}
					}
				}

				try
				{
					// The text is on the clipboard before any question is asked, so answering No
					// to the export only skips the text file.
					ClipboardEx.CopyTo(result);

					string newFilePath = string.Empty;
					if (UserSettings.AllowExportToNotepad)
					{
						// Ask if to send to notepad
						if (MessageBoxEx.Show(Properties.Resources.Msg_Clipboard_CopySucceeded_LaunchNotepad, Properties.Resources.Msg_Clipboard_CopySucceeded_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
							return;

						// The display name is sanitized for use in a file name, and spaces are
						// then removed from the name before the path is built, so "My App" ends up as
						// MyApp_AppInfo.txt.
						newFilePath = MelsaRa.Shared.Lib.Base.FileEx.PathEx.SanitizeFilename(itemVM.DisplayName ?? string.Empty, string.Empty);
						newFilePath = ExportFileForNotepadPath(newFilePath.Replace(" ", string.Empty));
						ClipboardEx.SendTextToNotepad(result, newFilePath);
					}
					else
					{
						MessageBoxEx.Show(Properties.Resources.Msg_Clipboard_CopySucceeded, Properties.Resources.Msg_Clipboard_CopySucceeded_Title, MessageBoxButton.OK, MessageBoxImage.Information);
					}
				}
				catch (Exception ex)
				{
					// A failure of the copy, the question or the export is only logged, and the
					// user sees no message.
					Log?.Error("Error copying text to clipboard", ex);
				}
			}
		}
	}

	/// <summary>
	/// Show settings dialog.
	/// </summary>
	/// <param name="initialPage">Dialog page to show initially</param>
	public void OpenSettingsDialog(string? initialPage = null)
	{
		// The dialog starts from the current user settings and receives the update check as a
		// callback. Nothing is applied unless the dialog was confirmed.
		var diaResult = AppSettingsDialog.Show(this, AppConfig.UserSettings, CheckForUpdatedVersionAsync, initialPage);
		if (diaResult.Confirmed)
		{
			if (diaResult.HaveSettingsChanged)
			{
				// Keeps the previous settings object so the comparisons below can tell what
				// changed. The new settings are stored as a clone of the dialog's result.
				var oldSettings = AppConfig.UserSettings;

				AppConfig.UserSettings = diaResult.NewUserSettings!.Clone();
				App.InitializeLogging();

				if (!AppConfig.SaveUserSettings())
					((App?)System.Windows.Application.Current)?.MessageBoxWriteINIFileError();


				// A reload is needed when recording was switched in either direction.
				// OnPremiumRecordingSettingsSaved can also set it when the background option
				// changed.
				bool reloadApps = (oldSettings.RecordInstallations != AppConfig.UserSettings.RecordInstallations);

				if (!oldSettings.RecordInstallations && AppConfig.UserSettings.RecordInstallations)
					// Switching the recording on counts as consent
					AgreeToRecording();

				OnPremiumRecordingSettingsSaved(oldSettings, ref reloadApps);

				// ApplyRecordingSetting starts or stops the setup detector and then applies the
				// background recording.
				if (reloadApps) ApplyRecordingSetting();

				OnFeatureHintSettingChanged();
				OnPremiumAutostartSettingSaved(oldSettings);
				UpdateStatusBarMonitoring();
			}

			// These branches form an else-if chain, so only one applies. A language change
			// restarts the app and so also covers a winget change, and the view mode is toggled in
			// place only when no restart happens.
			if (diaResult.LanguageChanged)
			{
				// Apply language for next app start
				UICulture.SetCurrentCulture(AppConfig.ResolvedLanguageCulture);
				MessageBoxEx.Show(Properties.Resources.Msg_AskToRestartApp, Properties.Resources.Msg_AskToRestartApp_Title, MessageBoxButton.OK, MessageBoxImage.Information);

				((App?)System.Windows.Application.Current)?.RestartApp();
			}
			else if (diaResult.WingetFeatureChanged)
			{
				// Restart to load the app list anew with the changed feature.
				((App?)System.Windows.Application.Current)?.RestartApp();
			}
			else if (diaResult.AppViewModeChanged)
			{
				ToggleResourceSheme();
			}
		}
	}

	private void SettingsButton_Click(object sender, RoutedEventArgs e)
	{
		OpenSettingsDialog();
	}

	private void AboutButton_Click(object sender, RoutedEventArgs e)
	{
		OpenAboutDialog();
	}

	private void Menu_View_SmartView_All_Click(object sender, RoutedEventArgs e)
	{
		NavigateToInstalled(SmartView.All, true);
	}

	private void Menu_View_SmartView_RecentlyInstalled_Click(object sender, RoutedEventArgs e)
	{
		NavigateToInstalled(SmartView.RecentlyInstalled, true);
	}

	private void Menu_View_SmartView_NewlyDiscovered_Click(object sender, RoutedEventArgs e)
	{
		NavigateToInstalled(SmartView.NewlyDiscovered, true);
	}

	private void Menu_View_SmartView_Hidden_Click(object sender, RoutedEventArgs e)
	{
		NavigateToInstalled(SmartView.Hidden, true);
	}

	private void Menu_View_SmartView_Desktop_Click(object sender, RoutedEventArgs e)
	{
		NavigateToInstalled(SmartView.Desktop, true);
	}

	private void Menu_View_SmartView_Windows_Click(object sender, RoutedEventArgs e)
	{
		NavigateToInstalled(SmartView.Windows, true);
	}


	/// <summary>
	/// Shows the product cards in the given layout.
	/// </summary>
	/// <param name="presentation">Layout to show.</param>
	private void ShowProductCardsDialog(ProductCardsPresentation presentation)
	{
		// Marks the cards as shown in this session before the dialog opens.
		_productCardsShownThisSession = true;

		// The narrow layout counts as the About presentation and uses the About title and text.
		// Every other layout uses the browse texts.
		bool isAbout = presentation == ProductCardsPresentation.Narrow;
		var content = new ProductCardsControl.ProductCardsData("LORVAVIK".ToLowerInvariant())
		{
			Presentation = presentation,
			Title = isAbout ? MelsaRa.Shared.Lib.Products.Properties.Resources.ProductCards_Title : MelsaRa.Shared.Lib.Products.Properties.Resources.ProductCards_Browse_Title,
			Text = isAbout ? MelsaRa.Shared.Lib.Products.Properties.Resources.ProductCards_Description : MelsaRa.Shared.Lib.Products.Properties.Resources.ProductCards_Browse_Description,
			AppEntry = ProductCatalog.AppBuster,
			IsNewsletterSubscribed = AppConfig.UserSettings.NewsletterSubscribed,
			OnNewsletterSubscribed = OnNewsletterSubscribed,
			Cards = ProductCardCatalog.Cards(ProductCatalog.ShutUp10, ProductCatalog.DiskImage, ProductCatalog.Defrag, ProductCatalog.SafeErase, ProductCatalog.DiskRecovery, ProductCatalog.Syspectr),
		};

		var dialog = new Shared.Lib.Products.Controls.ProductCards.ProductCardsDialog(content);

		// The choice is saved only when the dialog was confirmed, offered the option and the value
		// differs from the stored one, so the settings are not rewritten needlessly.
		if (dialog.ShowDialog() == true && dialog.DoNotShowAgainOffered && AppConfig.UserSettings.DoNotShowProductCards != dialog.DoNotShowAgain)
		{
			AppConfig.UserSettings.DoNotShowProductCards = dialog.DoNotShowAgain;
			AppConfig.SaveUserSettings();
		}
	}


	/// <summary>
	/// Offers the paid edition; a ticked "do not show this again" is saved.
	/// </summary>
	private void ShowPremiumOfferDialog()
	{
		var dialog = new PremiumOfferDialog();
		dialog.ShowDialog();
		if (dialog.DoNotShowAgain.IsChecked == true)
		{
			AppConfig.UserSettings.DoNotShowPremiumOffer = true;
			AppConfig.SaveUserSettings();
		}
	}


	private void OnNewsletterSubscribed()
	{
		// Called by the cards dialog. The subscription flag is saved at once.
		AppConfig.UserSettings.NewsletterSubscribed = true;
		AppConfig.SaveUserSettings();
	}

	#endregion



	#region Install logs for recording installations

	private void Init_Recording()
	{
		// Consent is taken over from existing logs first. Detection then starts only when
		// recording is on.
		TakeOverRecordingConsent();
		if (!AppConfig.UserSettings.RecordInstallations)
			return;

		try
		{
			_SetupDetector = new MelsaRa.AppBuster.LibEngine.Recording.SetupDetector();
			// A detected setup is handed to RecordDetectedSetup through the window's dispatcher, so
			// the handler runs on the UI thread.
			_SetupDetector.SetupStarted += (pid, name) => Dispatcher.BeginInvoke(() => RecordDetectedSetup(pid, name));
			_SetupDetector.Start();
		}
		catch (Exception ex)
		{
			// If detection cannot start, the error is logged as info and the app carries on
			// without it.
			Log?.Info("Setup detection not started: {0}", ex.Message);
		}
	}

	internal void ApplyRecordingSetting()
	{
		// Brings the detector in line with the setting: it is started when recording is on and no
		// detector exists, disposed when recording is off and one exists, and left alone
		// otherwise. The background recording is applied in every case.
		if (AppConfig.UserSettings.RecordInstallations && _SetupDetector == null)
			Init_Recording();
		else if (!AppConfig.UserSettings.RecordInstallations && _SetupDetector != null)
		{
			_SetupDetector.Dispose();
			_SetupDetector = null;
		}

		OnPremiumRecordingSettingChanged();
	}

	/// <summary>
	/// Existing installation logs count as consent to the recording as long as no consent has been recorded yet.
	/// </summary>
	private static void TakeOverRecordingConsent()
	{
		// Acts only while consent is still Open, so existing logs never override an explicit
		// Yes or No.
		if (AppConfig.UserSettings.RecordingConsent != MelsaRa.AppBuster.WinApp.Configuration.RecordingConsent.Open)
			return;

		try
		{
			if (MelsaRa.AppBuster.LibEngine.Recording.InstallationLogStore.ForUser().HasLogs())
			{
				Log?.Info("Installation recording: installation logs exist, the recording counts as agreed.");
				SetRecordingConsent(RecordingConsent.Yes);
			}
		}
		catch (Exception ex)
		{
			Log?.Info("Installation recording: the installation logs could not be checked: {0}", ex.Message);
		}
	}

	internal static void AgreeToRecording()
	{
		SetRecordingConsent(RecordingConsent.Yes);
	}

	private static void SetRecordingConsent(RecordingConsent consent)
	{
		// Returns early for an unchanged value, so the settings are written only when consent
		// actually changes.
		if (AppConfig.UserSettings.RecordingConsent == consent)
			return;

		AppConfig.UserSettings.RecordingConsent = consent;
		AppConfig.SaveUserSettings();
		Log?.Info("Installation recording: consent {0}.", consent);
	}

	#endregion

	#region Background recording of installations

	/// <summary>
	/// Applies the background recording of installations when it is enabled or has just been switched off.
	/// </summary>
	private void OnPremiumRecordingSettingChanged()
	{
		// Reads and clears the flag set by OnPremiumRecordingSettingsSaved, so a switch-off is
		// applied by exactly one call.
		bool weSwitchedItOff = _BackgroundRecordingSwitchedOff;
		_BackgroundRecordingSwitchedOff = false;

		// Nothing to apply while the option is off, unless it has just been switched off.
		if (!AppConfig.UserSettings.BackgroundRecordingEnabled && !weSwitchedItOff)
			return;

		try
		{
			// A failure is logged and also shown to the user as a warning with the error message.
			MelsaRa.AppBuster.Premium.Lib.Recording.BackgroundRecording.Apply();
		}
		catch (Exception ex)
		{
			Log?.Error("Installation logs in the background could not be set up: {0}", ex.Message);
			MessageBoxEx.Show(
				string.Format(System.Globalization.CultureInfo.CurrentCulture, MelsaRa.AppBuster.Premium.Lib.Properties.Resources.Tray_Recording_ApplyFailed, ex.Message),
				MelsaRa.AppBuster.Premium.Lib.Properties.Resources.Tray_Recording_Title,
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
		}
	}

	/// <summary>
	/// Enabling the background recording counts as consent to the recording.
	/// Switching it off is remembered so that the next apply removes the background recording.
	/// </summary>
	/// <param name="before">The settings the dialog had been opened with.</param>
	/// <param name="changed">Is set when the background recording option changed.</param>
	private void OnPremiumRecordingSettingsSaved(UserSettings before, ref bool changed)
	{
		// For example, going from enabled to disabled sets changed and the switched-off flag.
		// Going from disabled to enabled sets changed and records consent.
		if (before.BackgroundRecordingEnabled == AppConfig.UserSettings.BackgroundRecordingEnabled)
			return;

		changed = true;
		_BackgroundRecordingSwitchedOff = !AppConfig.UserSettings.BackgroundRecordingEnabled;

		if (AppConfig.UserSettings.BackgroundRecordingEnabled)
			AgreeToRecording();
	}

	/// <summary>
	/// Releases the recording gate.
	/// </summary>
	private void ReleaseRecordingGate()
	{
		_RecordingGate?.Dispose();
		_RecordingGate = null;
	}

	private void Menu_Apps_InstallLogs_Click(object sender, RoutedEventArgs e)
	{
		ShowInstallLogs(null);
	}

	/// <summary>
	/// Opens the recorded installation logs.
	/// </summary>
	/// <param name="select">Installation log to select, or null.</param>
	internal void ShowInstallLogs(string? select)
	{
		MarkFeatureUsed(HintInstallLogs);
		// Passes ShowLogInList as a callback so the dialog can jump to a log's app. The dialog is
		// modal and owned by this window.
		new MelsaRa.AppBuster.WinApp.UI.Dialogs.InstallLogsDialog(ShowLogInList, select) { Owner = this }.ShowDialog();
	}

	/// <summary>
	/// Shows the app of a recorded installation in the list.
	/// </summary>
	/// <param name="log">Is the installation log to open.</param>
	/// <returns>True if the app of the log is shown in the list.</returns>
	private bool ShowLogInList(MelsaRa.AppBuster.LibEngine.Recording.InstallationLog log)
	{
		var item = FindAppOfLog(log);
		if (item != null)
			ShowAppInList(item);
		return item != null;
	}

	/// <summary>
	/// Is the app of a recorded installation.
	/// </summary>
	/// <param name="log">Is the installation log to search an app for.</param>
	/// <returns>The matching app view-model or null.</returns>
	internal AppPackageVM? FindAppOfLog(MelsaRa.AppBuster.LibEngine.Recording.InstallationLog log)
	{
		// Returns the first list item whose model identity matches the log and skips items without
		// a model. The null-forgiving operator assumes the list already exists.
		foreach (var item in AppPackageListVM!)
		{
			var app = item.AppPackageModel;
			if (app != null && MelsaRa.AppBuster.LibEngine.Recording.InstallationLogMatcher.Matches(log, MelsaRa.AppBuster.LibEngine.Recording.InstallationLogMatcher.IdentityOf(app)))
				return item;
		}
		return null;
	}


	#endregion



	#region Install log fallback

	/// <summary>
	/// Ends the installation recording; a recording still waiting for an answer is discarded.
	/// </summary>
	private void Close_Recording()
	{
		// Stops detection before the current session is ended.
		_SetupDetector?.Dispose();
		_SetupDetector = null;

		// A session that is still asking for consent is discarded together with any log held for
		// the answer. Otherwise the running session is finished.
		if (_RecordingWindow?.IsAsking == true)
		{
			_Recording?.Discard();
			_HeldLog = null;
		}
		else
			_Recording?.Finish();

		ReleaseRecordingGate();
	}

	private void Menu_Apps_RecordInstall_Click(object sender, RoutedEventArgs e)
	{
		ChooseSetupAndRecord();
	}

	/// <summary>
	/// Picks a setup and records an installation of it.
	/// </summary>
	private void ChooseSetupAndRecord()
	{
		var dlg = new Microsoft.Win32.OpenFileDialog
		{
			Title = Properties.Resources.Recording_OpenTitle,
			Filter = Properties.Resources.Recording_FileFilter,
			Multiselect = false,
		};

		// Only a confirmed file choice starts the recorded install, and cancelling the picker does
		// nothing.
		if (dlg.ShowDialog(this) == true)
			RecordInstallation(dlg.FileName);
	}

	/// <summary>
	/// Asks whether to record an installation of a setup.
	/// </summary>
	/// <param name="setup">Is the setup to record of.</param>
	private void AskRecordedInstall(string setup)
	{
		// The question names only the file name of the setup, not its full path.
		string message = string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Recording_AskSetup, Path.GetFileName(setup));
		var buttons = new MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.MessageBoxButtonOverride
		{
			Button2 = Properties.Resources.Recording_AskSetup_Install,
			Button3 = Properties.Resources.Button_Cancel,
			DefaultButton = MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.MessageBoxButtonOverride.Button.Button2,
			CancelButton = MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.MessageBoxButtonOverride.Button.Button3,
		};

		// The second button carries the install label and is the default. Only a Yes result starts
		// the recording, and cancel or any other result leaves the setup unrecorded.
		if (MessageBoxEx.Show(message, MenuLabel(Properties.Resources.Recording_Menu), buttons, MessageBoxImage.Question).Result == MessageBoxResult.Yes)
			RecordInstallation(setup);
	}

	/// <summary>
	/// Starts recording an installation of a setup.
	/// </summary>
	/// <param name="recorder">Is the provider reading the system state.</param>
	/// <param name="setup">Is the setup the installation is of.</param>
	/// <param name="processes">Are the processes of the installation's process tree.</param>
	/// <param name="message">Is what the recording window says about the installation.</param>
	/// <param name="announce">Whether the finished installation is to be announced.</param>
	/// <param name="askFor">Is the name of an installation's process to ask whether to record when recording is off.</param>
	private void BeginSession(MelsaRa.AppBuster.LibEngine.Recording.InstallationRecorder recorder, string setup, int[] processes, string message, bool announce, string? askFor = null)
	{
		// A session started with askFor keeps StoreOnFinish false until the user agrees. With
		// askFor null, the session stores its log when it finishes.
		var session = new MelsaRa.AppBuster.LibEngine.Recording.RecordingSession(recorder, MelsaRa.AppBuster.LibEngine.Recording.InstallationLogStore.ForUser(), setup, processes)
		{
			StoreOnFinish = (askFor == null),
		};

		// The new session replaces the current one and clears any held log. Answers belonging to
		// an older session are then recognized by reference and ignored.
		_Recording = session;
		_HeldLog = null;
		// The finished event is passed to the dispatcher together with its own session, so the
		// handler can tell which session finished.
		session.Finished += log => Dispatcher.BeginInvoke(() => OnRecordingFinished(session, log, announce));

		// The main window becomes the owner only while it is visible. PresentRecording and the
		// deferred show can set the owner later.
		var window = new MelsaRa.AppBuster.WinApp.UI.Dialogs.RecordingWindow(session, message, askFor)
		{
			Owner = (IsVisible ? this : null),
		};

		_RecordingWindow = window;
		_RecordingMessage = message;

		// Without a question, the recording is presented at once. With one, the answer handler is
		// attached and the question waits until no dialog is open.
		if (askFor == null)
		{
			PresentRecording();
			return;
		}

		Log?.Info("Installation recording of {0}: asking whether to record.", askFor);
		window.Answered += answer => OnRecordingAnswered(session, answer);
		ShowWhenNoDialogIsOpen(window);
	}

	/// <summary>
	/// Shows the recording window, inside an open action dialog when one can take it there.
	/// </summary>
	private void PresentRecording()
	{
		// Works on snapshots of the current session and window. Nothing is shown while either is
		// missing or while the window still asks its question.
		var session = _Recording;
		var window = _RecordingWindow;
		if (session == null || window == null || window.IsAsking)
			return;

		var actions = ActionDialog;
		// While an action dialog is visible, the recording runs as a banner inside it and the
		// standalone window is hidden. The dialog is remembered as host so that its closing brings
		// the window back.
		if (actions != null && actions.IsVisible)
		{
			// Log only when the recording moves to a new host.
			if (!ReferenceEquals(_RecordingHost, actions))
				Log?.Info("Installation recording of {0}: shown in the open action dialog.", session.Setup);

			_RecordingHost = actions;
			actions.RecordingBanner.ShowRunning(session, _RecordingMessage);

			if (window.IsVisible)
				window.Hide();

			return;
		}

		_RecordingHost = null;
		// Otherwise the window is shown on its own and takes the main window as owner if it has
		// none and the main window is visible.
		if (window.Owner == null && IsVisible)
			window.Owner = this;

		window.Show();
	}

	/// <summary>
	/// Extends an action dialog with the recording that is still waiting to be shown.
	/// </summary>
	private void OnActionDialogShown()
	{
		var window = _RecordingWindow;
		if (_Recording == null || window == null)
			return;

		// A question that is visible is hidden and scheduled to reappear once the dialog is gone.
		if (window.IsAsking)
		{
			// A pending question waits until the dialog is closed.
			if (window.IsVisible)
			{
				window.Hide();
				ShowWhenNoDialogIsOpen(window);
			}
			return;
		}

		PresentRecording();
	}

	/// <summary>
	/// Lets the recording window follow its host dialog back to its own when the host closes.
	/// </summary>
	/// <param name="dialog">Is the dialog that closed.</param>
	private void OnActionDialogClosed(MelsaRa.AppBuster.WinApp.Dialogs.ActionDialog dialog)
	{
		// Only the closing of the dialog that hosts the banner matters here.
		if (!ReferenceEquals(_RecordingHost, dialog))
			return;

		_RecordingHost = null;
		// PresentRecording is queued at Background priority instead of being called directly, so
		// it runs after the dispatcher's pending higher-priority work for the close.
		Dispatcher.InvokeAsync(PresentRecording, System.Windows.Threading.DispatcherPriority.Background);
	}

	/// <summary>
	/// Is a dialog open, possibly our own still opening or already closing.
	/// </summary>
	private bool IsDialogOpen()
	{
		// The modal flag also covers dialogs that are being set up or closed, while a window's own visibility flag isn't set yet or not reset yet.
		if (ComponentDispatcher.IsThreadModal) return true;

		return ActionDialog?.IsVisible == true;
	}

	/// <summary>
	/// Shows the recording window when no dialog is open, otherwise waits until the dialog is closed.
	/// </summary>
	/// <param name="window">Is the recording window to show.</param>
	private void ShowWhenNoDialogIsOpen(MelsaRa.AppBuster.WinApp.UI.Dialogs.RecordingWindow window)
	{
		// When no dialog is open, the window is shown immediately.
		if (!IsDialogOpen())
		{
			window.Show();
			return;
		}

		// Check periodically until no dialog is open anymore.
		Log?.Info("Installation recording: the question waits until the open dialog is closed.");
		// Polls every 500 ms. The timer stops without showing the window once it is no longer the
		// current recording window or no longer asks, for example because the question was
		// answered or the session was discarded.
		var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
		timer.Tick += (_, _) =>
		{
			if (!ReferenceEquals(_RecordingWindow, window) || !window.IsAsking)
			{
				timer.Stop();
				return;
			}

			if (!IsDialogOpen())
			{
				timer.Stop();
				// The owner is set at show time because the main window may not have been visible
				// when the recording window was created.
				if (window.Owner == null && IsVisible)
					window.Owner = this;

				window.Show();
			}
		};
		timer.Start();
	}

	/// <summary>
	/// Records the answer to a record-the-installation question, keeps the installation log when the answer allows it.
	/// </summary>
	/// <param name="session">Is the question the answer is of, an answer after a newer recording began changes nothing.</param>
	/// <param name="answer">Is the answer given.</param>
	private void OnRecordingAnswered(MelsaRa.AppBuster.LibEngine.Recording.RecordingSession session, MelsaRa.AppBuster.WinApp.UI.Dialogs.RecordingAnswer answer)
	{
		// An answer from a session that is no longer current changes nothing.
		if (!ReferenceEquals(_Recording, session))
			return;

		Log?.Info("Installation recording of {0}: the user answered {1}.", session.Setup, answer);

		if (answer == MelsaRa.AppBuster.WinApp.UI.Dialogs.RecordingAnswer.Record)
		{
			SetRecordingConsent(RecordingConsent.Yes);
			// On Yes the session now stores its log. If it already finished while waiting, its
			// held log is processed now without an announcement; otherwise the window switches to
			// showing the running recording.
			session.StoreOnFinish = true;

			var held = _HeldLog;
			_HeldLog = null;

			if (held != null)
				OnRecordingFinished(session, held, false);
			else
				_RecordingWindow?.ShowRecording();

			return;
		}

		// Any other answer clears all session state, then discards and disposes the session and
		// releases the recording gate.
		_Recording = null;
		_HeldLog = null;
		_RecordingWindow = null;
		session.Discard();
		session.Dispose();
		ReleaseRecordingGate();

		if (answer == MelsaRa.AppBuster.WinApp.UI.Dialogs.RecordingAnswer.Never)
		{
			// Never also turns recording off and records the refusal, and ApplyRecordingSetting
			// then disposes the detector.
			AppConfig.UserSettings.RecordInstallations = false;
			SetRecordingConsent(RecordingConsent.No);
			ApplyRecordingSetting();
		}
	}

	#endregion
}
