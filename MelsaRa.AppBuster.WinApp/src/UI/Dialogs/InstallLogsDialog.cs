/*
 * Lists the recorded installation logs of the current user and shows the entries of the selected
 * one below. The store is read once per Load, its logs are wrapped in preformatted LogRow objects,
 * and every selection change runs ShowDetails, which fills the entry list and enables or disables
 * the buttons. Deleting a log and a failed rollback both reload the list from the store. The
 * recording checkbox writes straight to the user settings. The premium part adds a rollback button
 * when a licence is present.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.AppBuster.LibEngine.Recording;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.Shared.Lib.Base.Dialogs;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using Resources = MelsaRa.AppBuster.WinApp.Properties.Resources;

namespace MelsaRa.AppBuster.WinApp.UI.Dialogs
{
    public partial class InstallLogsDialog
        : Window
    {
        /// <summary>
        /// One row of the log list: names and numbers preformatted for the user's culture, and the automation ID
        /// of the row.
        /// </summary>
        public sealed class LogRow
        {
            /// <summary>
            /// Each display string is built once here, so a row does not follow later changes to
            /// its log. For example, 1234 entries give "1,234" with an English culture, and the
            /// start time is shown in local time in the culture's short date and time pattern.
            /// </summary>
            public LogRow(InstallationLog log)
            {
                Log = log;
                // A null or empty program name falls back to the resource text for an unknown
                // program.
                Name = string.IsNullOrEmpty(log.ProgramName) ? Properties.Resources.InstallLog_Unknown : log.ProgramName;
                Version = log.Version ?? string.Empty;
                Publisher = log.Publisher ?? string.Empty;
                Recorded = log.StartedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
                Entries = log.Entries.Count.ToString("N0", CultureInfo.CurrentCulture);
                Files = log.FileCount.ToString("N0", CultureInfo.CurrentCulture);
                // The ID is built from the log's Name, its key in the store, and not from the
                // shown program name.
                AutomationId = "InstallLogsDialog.Log." + log.Name;
            }

            public InstallationLog Log { get; }

            public string Name { get; }

            public string Version { get; }

            public string Publisher { get; }

            public string Recorded { get; }

            public string Entries { get; }

            public string Files { get; }

            public string AutomationId { get; }
        }

        /// <summary>
        /// One row of the detail list: the kind and action as text, the path or key name, and the number of
        /// files at a folder or of subkeys at a key.
        /// </summary>
        public sealed class EntryRow
        {
            /// <summary>
            /// index is the entry's position in the log, so the automation IDs follow the order of
            /// the entry list.
            /// </summary>
            public EntryRow(InstallationLogEntry entry, int index)
            {
                Kind = KindText(entry.Kind);
                // Any action other than Created or Deleted is shown as changed.
                Action = entry.Action == LogAction.Created ? Properties.Resources.InstallLog_Action_Created
                    : entry.Action == LogAction.Deleted ? Properties.Resources.InstallLog_Action_Deleted : Properties.Resources.InstallLog_Action_Changed;
                Name = entry.Path;
                // A folder always shows its file count, even when it is 0. Any other kind shows a
                // subkey count only when it is above zero, so a key with 3 subkeys gets the subkey
                // text and a file gets an empty cell.
                Extent = entry.Kind == LogEntryKind.Folder ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.InstallLog_FilesCount, entry.Files)
                    : entry.SubKeys > 0 ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.InstallLog_SubKeysCount, entry.SubKeys) : string.Empty;
                AutomationId = "InstallLogsDialog.Entry." + index.ToString(CultureInfo.InvariantCulture);
            }

            public string Kind { get; }

            public string Action { get; }

            public string Name { get; }

            public string Extent { get; }

            public string AutomationId { get; }
        }

        /// <summary>
        /// Returns true when the main list could show the program of the log; the dialog then
        /// closes.
        /// </summary>
        private readonly Func<InstallationLog, bool> _ShowInList;

        /// <summary>
        /// Set while the constructor sets the checkbox, so that the Checked event raised by that
        /// assignment does not save settings.
        /// </summary>
        private bool _Loading;

        internal static string KindText(LogEntryKind kind)
        {
            // Every kind not listed here, including any added later, is shown as a registry key.
            return kind switch
            {
                LogEntryKind.Folder => Properties.Resources.Forced_Kind_Folder,
                LogEntryKind.File => Properties.Resources.InstallLog_Kind_File,
                LogEntryKind.Shortcut => Properties.Resources.Forced_Kind_Shortcut,
                LogEntryKind.UninstallEntry => Properties.Resources.Forced_Kind_UninstallEntry,
                LogEntryKind.Service => Properties.Resources.Forced_Kind_Service,
                LogEntryKind.Autostart => Properties.Resources.InstallLog_Kind_Autostart,
                _ => Properties.Resources.Forced_Kind_RegistryKey,
            };
        }

        public InstallLogsDialog(Func<InstallationLog, bool> showInList, string select = null)
        {
            InitializeComponent();
            // Runs before Load because ShowDetails enables the rollback button only if it already
            // exists; in the other order the button would stay disabled for the first selection.
            OnPremiumInit();
            _ShowInList = showInList;
            _Loading = true;
            EnabledCheckBox.IsChecked = AppConfig.UserSettings.RecordInstallations;
            _Loading = false;
            // The _Store field initializer has already run, since field initializers run before
            // the constructor body.
            Load(select);
            WindowEx.CenterWindow(this);
        }

        /// <summary>
        /// select is a log Name; when it is null or not found, the first row is chosen instead.
        /// </summary>
        private void Load(string select)
        {
            List<LogRow> rows;
            try
            {
                // A failure to list the store is only logged and leads to the empty state, so the
                // dialog still opens.
                rows = _Store.List().Select(log => new LogRow(log)).ToList();
            }
            catch (Exception ex)
            {
                Internals.Log?.Info("Installation logs not readable: {0}", ex.Message);
                rows = new List<LogRow>();
            }
            LogList.ItemsSource = rows;
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            LogList.SelectedItem = rows.FirstOrDefault(r => r.Log.Name == select) ?? rows.FirstOrDefault();
            if (LogList.SelectedItem != null)
                LogList.ScrollIntoView(LogList.SelectedItem);
            // Called explicitly because no SelectionChanged event fires when the selection stays
            // the same, for example an empty list with nothing selected.
            ShowDetails();
        }

        private LogRow Selected => LogList.SelectedItem as LogRow;

        private void LogList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowDetails();
        }

        private void ShowDetails()
        {
            InstallationLog log = Selected?.Log;
            DeleteButton.IsEnabled = log != null;
            ShowInListButton.IsEnabled = log != null;
            OnPremiumSelectionChanged(log);
            if (log == null)
            {
                DetailHeader.Text = string.Empty;
                EntryList.ItemsSource = null;
                IncompleteText.Visibility = Visibility.Collapsed;
                return;
            }
            // The setup name is replaced by "-" when the log has none.
            DetailHeader.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.InstallLog_DetailHeader,
                Selected.Name, log.StartedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture), log.Setup ?? "-");
            // The log is marked incomplete when entries overflowed or the log was truncated.
            IncompleteText.Visibility = log.Overflows > 0 || log.Truncated ? Visibility.Visible : Visibility.Collapsed;
            EntryList.ItemsSource = log.Entries.Select((e, i) => new EntryRow(e, i)).ToList();
        }

        private void EnabledCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_Loading)
                return;
            bool enabled = EnabledCheckBox.IsChecked ?? false;
            // The setting is saved at once, not when the dialog closes.
            AppConfig.UserSettings.RecordInstallations = enabled;
            AppConfig.SaveUserSettings();
            if (enabled)
                MainWindow.AgreeToRecording();
            MainWindow.Instance?.ApplyRecordingSetting();
            Internals.Log?.Info("Recording of installations turned {0} by the user.", enabled ? "on" : "off");
        }

        private void ShowInListButton_Click(object sender, RoutedEventArgs e)
        {
            LogRow row = Selected;
            if (row == null)
                return;
            if (_ShowInList(row.Log))
            {
                Close();
                return;
            }
            // The dialog stays open so the user can pick another log.
            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.InstallLog_NotInList, row.Name),
                Properties.Resources.InstallLog_Title, MessageBoxButton.OK, MessageBoxImage.Information, false);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            LogRow row = Selected;
            if (row == null)
                return;
            if (MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.InstallLog_DeleteConfirm, row.Name, row.Recorded),
                Properties.Resources.InstallLog_Title, MessageBoxButton.YesNo, MessageBoxImage.Question, false) != MessageBoxResult.Yes)
                return;
            // A failed delete is only logged, and the list is reloaded either way, so the row
            // stays if the log still exists.
            try
            {
                _Store.Delete(row.Log.Name);
                Internals.Log?.Info("Installation log {0} deleted by the user.", row.Log.Name);
            }
            catch (Exception ex)
            {
                Internals.Log?.Info("Installation log {0} not deleted: {1}", row.Log.Name, ex.Message);
            }
            // null selects the first remaining row.
            Load(null);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #region Properties

        /// <summary>
        /// Created with the dialog and used for every list and delete.
        /// </summary>
        private readonly InstallationLogStore _Store = InstallationLogStore.ForUser();

        #endregion

        #region Premium

        /// <summary>
        /// Null without a premium licence; OnPremiumSelectionChanged checks for that.
        /// </summary>
        private Button _RollbackButton;

        private void OnPremiumInit()
        {
            if (!Premium.Lib.Licensing.PremiumLicense.IsLicensed)
                return;
            // Starts disabled until ShowDetails finds a selected log.
            _RollbackButton = new Button { Content = Premium.Lib.Properties.Resources.Rollback_Button, IsEnabled = false };
            System.Windows.Automation.AutomationProperties.SetAutomationId(_RollbackButton, "InstallLogsDialog.Button.Rollback");
            DialogButtonPanel.SetPlacement(_RollbackButton, DialogButtonPlacement.Right);
            _RollbackButton.Click += RollbackButton_Click;
            // Placed directly after the Delete button in the footer.
            FooterPanel.Children.Insert(FooterPanel.Children.IndexOf(DeleteButton) + 1, _RollbackButton);
        }

        private void OnPremiumSelectionChanged(InstallationLog log)
        {
            if (_RollbackButton != null)
                _RollbackButton.IsEnabled = log != null;
        }

        private void RollbackButton_Click(object sender, RoutedEventArgs e)
        {
            InstallationLog log = Selected?.Log;
            MainWindow main = MainWindow.Instance;
            if (log == null || main == null)
                return;
            if (main.StartRollback(log, this))
            {
                Close();
                return;
            }
            // A rollback that did not start reloads the list and keeps the same log selected if it
            // is still in the store.
            Load(log.Name);
        }

        #endregion
    }
}
