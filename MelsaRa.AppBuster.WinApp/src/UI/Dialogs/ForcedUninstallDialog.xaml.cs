/*
 * Lets the user find what is left of one program, by name or by folder, review the findings in a
 * checkable list, and remove the ticked ones. Search trims the text, ToQuery picks a name or
 * folder query, and the scan runs on a worker thread; Show then wraps each finding in a Row, binds
 * the rows to the list and sets a status line. The fields _Query and _Rows hold the last search's
 * outcome, and RemoveButton_Click acts on them. Removal asks for confirmation and a restore point
 * and runs off the UI thread. It then reports what was removed, failed or skipped, and searches
 * again so the list shows what remains.
 */
using Microsoft.Win32;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.Forced;
using MelsaRa.AppBuster.WinApp.Properties;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace MelsaRa.AppBuster.WinApp.UI.Dialogs {
    public partial class ForcedUninstallDialog : Window {

        /// <summary>
        /// The query of the last search that came back without a problem, or null;
        /// RemoveButton_Click does nothing while it is null, so findings of a rejected query can be
        /// shown but not removed.
        /// </summary>
        private ForcedQuery? _Query;
        /// <summary>
        /// Rows of the last search in list order; Show replaces the whole list rather than editing
        /// it, and UpdateRemoveButton and RemoveButton_Click read it.
        /// </summary>
        private List<Row> _Rows = new();

        public ForcedUninstallDialog() {
            InitializeComponent();
            // The shield glyph appears only when the process is not running as administrator,
            // since removal may then raise the elevation prompt that RemoveButton_Click handles
            // through ElevationDeclinedException.
            RemoveShield.Visibility = MelsaRa.Shared.Lib.Base.Security.UserRole.IsAdministrator ? Visibility.Collapsed : Visibility.Visible;
            WindowEx.CenterWindow(this);
            // Focus waits for Loaded, when the text box belongs to a shown window and can take it.
            Loaded += (_, _) => QueryBox.Focus();
        }

        /// <summary>
        /// Set from RemoveButton_Click with |=, so once any run removes at least one item it stays
        /// true, even if a later run removes nothing.
        /// </summary>
        public bool RemovedSomething { get; private set; }

        /// <summary>Opens with the given target (a program name or a folder path) and searches right away.</summary>
        public void StartWith(string text) {
            // Setting Text raises TextChanged, which enables Search; Search is async void, so this
            // returns before the scan finishes, and blank text leaves the dialog idle.
            QueryBox.Text = text;
            Search();
        }

        /// <summary>
        /// Any kind not listed here, RegistryKey included, falls to the registry-key label.
        /// </summary>
        internal static string KindName(ForcedFindingKind kind) => kind switch {
            ForcedFindingKind.UninstallEntry => Properties.Resources.Forced_Kind_UninstallEntry,
            ForcedFindingKind.InstallerRegistration => Properties.Resources.Forced_Kind_InstallerRegistration,
            ForcedFindingKind.Folder => Properties.Resources.Forced_Kind_Folder,
            ForcedFindingKind.Shortcut => Properties.Resources.Forced_Kind_Shortcut,
            ForcedFindingKind.Service => Properties.Resources.Forced_Kind_Service,
            ForcedFindingKind.ScheduledTask => Properties.Resources.Forced_Kind_ScheduledTask,
            _ => Properties.Resources.Forced_Kind_RegistryKey,
        };

        /// <summary>The short "why" of a finding — or, where AppBuster refuses to take it away, why.</summary>
        internal static string ReasonOf(ForcedFinding finding) {
            // A blocked finding shows why it is refused instead of why it matched. For
            // SharedComponent, an empty BlockDetail gives the shared-runtime text; otherwise the
            // detail is put into the shared-component text. Blocks not listed read as a protected
            // location.
            if(finding.IsBlocked) {
                return finding.Block switch {
                    ForcedBlock.SharedWithOtherProgram => string.Format(CultureInfo.CurrentCulture, Properties.Resources.Forced_Block_SharedWithOtherProgram, finding.BlockDetail),
                    ForcedBlock.SharedComponent => string.IsNullOrEmpty(finding.BlockDetail) ? Properties.Resources.Forced_Block_SharedRuntime : string.Format(CultureInfo.CurrentCulture, Properties.Resources.Forced_Block_SharedComponent, finding.BlockDetail),
                    ForcedBlock.UserContent => Properties.Resources.Forced_Block_UserContent,
                    ForcedBlock.ReservedName => Properties.Resources.Forced_Block_ReservedName,
                    _ => Properties.Resources.Forced_Block_ProtectedLocation,
                };
            }

            // An unlisted reason reuses the name-contains text, the same as ProgramNameContains.
            return finding.Reason switch {
                ForcedReason.ExactProgramName => Properties.Resources.Forced_Reason_EntryName,
                ForcedReason.ExactProgramNameAmbiguous => Properties.Resources.Forced_Reason_EntryNameAmbiguous,
                ForcedReason.ProgramNameContains => Properties.Resources.Forced_Reason_NameContains,
                ForcedReason.EntryInSelectedFolder => Properties.Resources.Forced_Reason_EntryInFolder,
                ForcedReason.InstallerOfMatchedEntry => Properties.Resources.Forced_Reason_InstallerOfEntry,
                ForcedReason.SelectedFolderContents => Properties.Resources.Forced_Reason_SelectedFolder,
                ForcedReason.BelongsToInstallLocation => Properties.Resources.Forced_Reason_InstallLocation,
                ForcedReason.FolderNameEquals => Properties.Resources.Forced_Reason_FolderNameEquals,
                ForcedReason.FolderNameStarts => Properties.Resources.Forced_Reason_FolderNameStarts,
                ForcedReason.KeyParamPointsIntoFolder => Properties.Resources.Forced_Reason_PointsIntoFolder,
                ForcedReason.BroadKeyNameEquals => Properties.Resources.Forced_Reason_KeyNameEquals,
                ForcedReason.EntryOfOtherVendor => Properties.Resources.Forced_Reason_OtherVendor,
                ForcedReason.OptionalLocationFolder => Properties.Resources.Forced_Reason_DataFolder,
                _ => Properties.Resources.Forced_Reason_NameContains,
            };
        }

        /// <summary>
        /// NameTooShort passes the literal 4 into its message, and NameTooGeneral echoes the user's
        /// text. None, or any other value, gives an empty string, which ShowStatus turns into a
        /// hidden status line.
        /// </summary>
        internal static string ProblemText(ForcedQueryProblem problem, string query) => problem switch {
            ForcedQueryProblem.NameTooShort => string.Format(CultureInfo.CurrentCulture, Properties.Resources.Forced_Problem_NameTooShort, 4),
            ForcedQueryProblem.NameTooGeneral => string.Format(CultureInfo.CurrentCulture, Properties.Resources.Forced_Problem_NameTooGeneral, query),
            ForcedQueryProblem.FolderNotFound => Properties.Resources.Forced_Problem_FolderNotFound,
            ForcedQueryProblem.FolderProtected => Properties.Resources.Forced_Problem_FolderProtected,
            ForcedQueryProblem.FolderIsNoProgram => Properties.Resources.Forced_Problem_FolderNoProgram,
            _ => string.Empty,
        };

        /// <summary>One text is a program name, the other an absolute folder path; tell them apart.</summary>
        internal static ForcedQuery ToQuery(string text) {
            // Whitespace goes first, then surrounding quotes, so a pasted "  \"C:\\Tools\\X\"  "
            // becomes C:\Tools\X.
            string trimmed = text.Trim().Trim('"');
            // A backslash or a colon as the second character makes it a folder: "C:\Tools" and
            // "D:" are folders, while "7-Zip" and "Tools/Bin" are names, because a forward slash
            // does not count.
            bool isPath = trimmed.Contains('\\') || (trimmed.Length >= 2 && trimmed[1] == ':');
            return isPath ? ForcedQuery.ForFolder(trimmed) : ForcedQuery.ForName(trimmed);
        }

        /// <summary>
        /// Same rule as Search's own empty check, so the button is never enabled for blank text.
        /// </summary>
        private void QueryBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            => SearchButton.IsEnabled = QueryBox.Text.Trim().Length > 0;

        private void QueryBox_KeyDown(object sender, KeyEventArgs e) {
            // Handled keeps Enter from going on to other handlers; blank text leaves the button
            // disabled, so Enter then does nothing.
            if(e.Key == Key.Enter && SearchButton.IsEnabled) {
                e.Handled = true;
                Search();
            }
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e) => Search();

        private void BrowseButton_Click(object sender, RoutedEventArgs e) {
            OpenFolderDialog dialog = new() {
                Title = Properties.Resources.Forced_BrowseTitle,
            };

            // Cancelling leaves the text, the list and _Query as they were.
            if(dialog.ShowDialog(this) != true) return;

            QueryBox.Text = dialog.FolderName;
            Search();
        }

        /// <summary>
        /// Every entry point goes through here and reads the text box itself. Because it is async
        /// void, every exception must be caught inside, and the catch below does that.
        /// </summary>
        private async void Search() {
            string text = QueryBox.Text.Trim();
            if(text.Length == 0) return;

            ForcedQuery query = ToQuery(text);
            // Locks the inputs and Remove until the finally block, so the user cannot start
            // another action while the scan runs.
            SetBusy(true);

            try {
                // The scan works through thousands of registry keys and file metadata; never on the UI thread.
                ForcedSearchResult result = await Task.Run(() => ForcedSearch.Search(query, new SystemForcedSources()));

                Logging.Internals.Log?.Info("Forced uninstall: search for {0}: {1}, {2} findings, {3} preselected.", query, result.Problem, result.Findings.Count, result.Findings.Count(f => f.IsPreselected));

                Show(result, text);
            } catch(Exception e) {
                Logging.Internals.Log?.Error("Forced uninstall: search for {0} failed: {1}", query, e.ToString());
                // Only the status line changes; _Rows, the list and _Query keep the previous
                // search's state.
                ShowStatus(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Forced_Error, e.Message));
            } finally {
                SetBusy(false);
            }
        }

        private void Show(ForcedSearchResult result, string text) {
            // With a problem, findings can still be listed, but a null _Query keeps Remove
            // disabled for them.
            _Query = result.Problem == ForcedQueryProblem.None ? result.Query : null;
            _Rows = result.Findings.Select(f => new Row(f)).ToList();
            // Each tick change re-runs UpdateRemoveButton; the old rows and their callbacks are
            // dropped with the old list.
            foreach(Row row in _Rows) row.Changed = UpdateRemoveButton;

            // A List gives no change notice, so assigning a fresh list here is what refreshes the
            // view.
            FindingList.ItemsSource = _Rows;

            // A problem wins over an empty result, which wins over the summary; 12 findings with 5
            // preselected give the summary with 12 and 5.
            if(result.Problem != ForcedQueryProblem.None) {
                ShowStatus(ProblemText(result.Problem, text));
            } else if(_Rows.Count == 0) {
                ShowStatus(Properties.Resources.Forced_Status_None);
            } else {
                ShowStatus(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Forced_Status_Summary, _Rows.Count, _Rows.Count(r => r.IsChecked)));
            }

            UpdateRemoveButton();
        }

        private void ShowStatus(string text) {
            StatusText.Text = text;
            // An empty text collapses the line, so no gap is left above the list.
            StatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void UpdateRemoveButton() => RemoveButton.IsEnabled = _Query is not null && _Rows.Any(r => r.IsChecked);

        private void SetBusy(bool busy) {
            Cursor = busy ? Cursors.Wait : null;
            QueryBox.IsEnabled = !busy;
            BrowseButton.IsEnabled = !busy;
            // Search is re-enabled only when there is text, which matches QueryBox_TextChanged.
            SearchButton.IsEnabled = !busy && QueryBox.Text.Trim().Length > 0;
            // Leaving the busy state recomputes Remove from _Query and the ticks rather than
            // simply enabling it.
            if(busy) RemoveButton.IsEnabled = false; else UpdateRemoveButton();
        }

        private async void RemoveButton_Click(object sender, RoutedEventArgs e) {
            // Snapshot taken before any await, because the Search at the end replaces _Rows.
            ForcedQuery? query = _Query;
            List<Row> selected = _Rows.Where(r => r.IsChecked).ToList();

            if(query is null || selected.Count == 0) return;

            string message = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Forced_Confirm, selected.Count);

            MessageBoxResult answer = MessageBoxEx.Show(message, Properties.Resources.Forced_Title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if(answer != MessageBoxResult.Yes) return;

            // A false answer ends here, before anything is removed.
            if(!SystemRestorePoint.AskUserToCreateSystemRestorePoint(false)) return;

            // Only the IDs go to the worker thread; the rows stay on the UI thread, and removal is
            // keyed by Finding.Id within the query.
            List<string> ids = selected.Select(r => r.Finding.Id).ToList();
            SetBusy(true);

            try {
                // Never on the UI thread.
                ForcedRemovalResult result = await Task.Run(() => RemoveAskingAboutBackup(query, ids));

                RemovedSomething |= result.Removed.Count > 0;

                // Any failed or skipped item turns the icon into a warning.
                MessageBoxEx.Show(ResultText(result, selected), Properties.Resources.Forced_Title, MessageBoxButton.OK, result.Failed.Count > 0 || result.Skipped.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            } catch(ElevationDeclinedException) {
                // The user said no to Windows asking for permission.
                Logging.Internals.Log?.Info("Forced uninstall of {0}: the UAC prompt was declined.", query);
            } catch(MelsaRa.AppBuster.LibEngine.Undo.RemovalBackupFailedException backupError) {
                // The current backup, if there is one, describes the failure; otherwise the raw
                // exception message is shown.
                MessageBoxEx.Show(MelsaRa.AppBuster.LibEngine.Undo.RemovalBackup.Current?.DescribeFailure(backupError) ?? backupError.Message, Properties.Resources.Forced_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            } catch(Exception exception) {
                Logging.Internals.Log?.Error("Forced uninstall of {0} failed: {1}", query, exception.ToString());
                MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Forced_Error, exception.Message), Properties.Resources.Forced_Title, MessageBoxButton.OK, MessageBoxImage.Error);
            } finally {
                // All catches swallow their exception, so the fresh Search below runs after every
                // attempt, even a declined prompt; only the early returns above skip it.
                SetBusy(false);
            }

            // What is still there after a removal, is — after a fresh search.
            Search();
        }

        /// <summary>
        /// Removes the findings with the given IDs. While a removal backup is active, the chosen
        /// findings still found are saved first; a backup that fails throws
        /// RemovalBackupFailedException and nothing is removed. Without administrator rights the
        /// elevated broker searches again and removes; the backup is then made here from this search.
        /// </summary>
        private static ForcedRemovalResult RemoveAskingAboutBackup(ForcedQuery query, List<string> ids) {
            IElevationService? elevation = App.ElevationService;
            if(MelsaRa.Shared.Lib.Base.Security.UserRole.IsAdministrator || elevation == null)
                return ForcedSearch.Remove(query, ids, new SystemForcedSources(), chosen => Backup(query, chosen));
            List<ForcedFinding> chosen = ForcedSearch.Search(query, new SystemForcedSources()).Findings
                .Where(f => !f.IsBlocked && ids.Contains(f.Id, StringComparer.OrdinalIgnoreCase)).ToList();
            if(chosen.Count > 0) Backup(query, chosen);
            ForcedRemovalResult result = elevation.ExecuteAsync(new ForcedRemovalCommand { Text = query.Text, IsFolder = query.IsFolder, Ids = ids })
                .GetAwaiter().GetResult().RemovalResult(ids);
            ForcedSearch.RecordRemoval(query, result);
            return result;
        }

        private static void Backup(ForcedQuery query, IReadOnlyList<ForcedFinding> chosen) =>
            MelsaRa.AppBuster.LibEngine.Undo.RemovalBackup.Current?.Save(query.Text, null, null, MelsaRa.AppBuster.LibEngine.Undo.RemovalKind.Leftover, true,
                chosen.Where(f => f.Key is null).Select(f => f.Target), chosen.Where(f => f.Key is not null).Select(f => f.Key!));

        /// <summary>
        /// Builds the report: the removed count, then a bullet per failed or skipped ID with its
        /// target looked up in selected, falling back to the raw ID. For example, 5 removed, 1
        /// failed and 1 skipped give the done line with 5, a blank line, the not-removed line with
        /// 2, and two bullets.
        /// </summary>
        internal static string ResultText(ForcedRemovalResult result, IReadOnlyList<Row> selected) {
            string text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Forced_Done, result.Removed.Count);

            List<string> problems = new();
            foreach(KeyValuePair<string, string> failed in result.Failed) {
                string target = selected.FirstOrDefault(r => r.Finding.Id == failed.Key)?.Finding.Target ?? failed.Key;
                problems.Add("•  " + target + " — " + failed.Value);
            }
            foreach(string skipped in result.Skipped) {
                string target = selected.FirstOrDefault(r => r.Finding.Id == skipped)?.Finding.Target ?? skipped;
                // Skipped items have no error text, so they get the not-found-again message.
                problems.Add("•  " + target + " — " + Properties.Resources.Forced_NotFoundAgain);
            }

            if(problems.Count > 0) {
                text += Environment.NewLine + Environment.NewLine
                      + string.Format(CultureInfo.CurrentCulture, Properties.Resources.Forced_NotRemoved, problems.Count) + Environment.NewLine
                      + string.Join(Environment.NewLine, problems);
            }

            return text;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Binding wrapper for one finding; the list's check box, columns, tooltip and automation
        /// IDs all read from it.
        /// </summary>
        public sealed class Row : INotifyPropertyChanged {
            private bool _IsChecked;

            public Row(ForcedFinding finding) {
                Finding = finding;
                // Sets the field directly, so no events fire; Changed is not yet attached at this
                // point anyway.
                _IsChecked = finding.IsPreselected;
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            internal Action? Changed;

            public ForcedFinding Finding { get; }

            public bool IsChecked {
                get => _IsChecked;
                set {
                    // Unchanged values are ignored, and so is any change on a blocked row; its
                    // check box is also disabled through the CanCheck binding.
                    if(_IsChecked == value || !CanCheck) return;
                    _IsChecked = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                    // Runs after PropertyChanged, so UpdateRemoveButton sees the new value when it
                    // reads IsChecked.
                    Changed?.Invoke();
                }
            }

            /// <summary>A finding the LibEngine refuses is not something to tick; it is shown, and explained.</summary>
            public bool CanCheck => !Finding.IsBlocked;

            public string KindText => ForcedUninstallDialog.KindName(Finding.Kind);
            /// <summary>
            /// Uninstall entries and services with a non-empty Name show "Name  (Target)", e.g.
            /// "Backup Agent  (BkAgent)"; every other case shows Target alone.
            /// </summary>
            public string Target => Finding.Kind == ForcedFindingKind.UninstallEntry && Finding.Name.Length > 0
                ? Finding.Name + "  (" + Finding.Target + ')'
                // A service carries its display name as well as its service key — show both.
                : Finding.Name.Length > 0 && Finding.Kind == ForcedFindingKind.Service
                    ? Finding.Name + "  (" + Finding.Target + ')'
                    : Finding.Target;
            public string ReasonText => ForcedUninstallDialog.ReasonOf(Finding);

            /// <summary>
            /// Any confidence other than High or Medium reads as Low.
            /// </summary>
            public string ConfidenceText => Finding.Confidence switch {
                ForcedConfidence.High => Properties.Resources.Forced_Confidence_High,
                ForcedConfidence.Medium => Properties.Resources.Forced_Confidence_Medium,
                _ => Properties.Resources.Forced_Confidence_Low,
            };

            /// <summary>
            /// Finding.Id gives each list item and its check box an automation ID of its own.
            /// </summary>
            public string AutomationId => "ForcedUninstallDialog.Item." + Finding.Id;
            public string CheckBoxAutomationId => "ForcedUninstallDialog.Check." + Finding.Id;
        }
    }
}
