/*
 * Tracks one install, uninstall or update run and then turns into its result summary. The
 * constructor sets the title and the action text from the action type and the removal scope flags.
 * Each worker progress report reaches RunBackup_Worker_ProgressChanged, which passes it to
 * SetStatus. SetStatus switches on ProgressType, and a pending cancel request is asked about only
 * at that point. A terminal status stores _lastResult for the saved report and shows result lists,
 * the restart list, and the retry and force buttons. The Finished flag decides whether closing is
 * allowed, and the retry and force paths close the dialog before they raise their callbacks.
 */
using MelsaRa.AppBuster.LibEngine;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.WinApp.Properties;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.AppBuster.WinApp.UI.Support;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base.Dialogs;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MelsaRa.AppBuster.WinApp.Dialogs
{
    /// <summary>
    /// Interaktionslogik für ActionDialog.xaml
    /// </summary>
    public partial class ActionDialog : Window
    {
        /// <summary>
        /// Set once in the constructor and reused when a status marks the chosen scope as not
        /// applicable.
        /// </summary>
        private readonly string _uninstallTitle;
        /// <summary>
        /// False while the run is active, which makes Window_Closing veto any close. FinishRun,
        /// StartForcedUninstall and RetryButton_Click set it to true.
        /// </summary>
        private bool Finished = false;
        /// <summary>
        /// Filled only by the uninstall branch of FinishedWithErrors, and handed to RetryRequested
        /// when the retry button is clicked.
        /// </summary>
        private List<AppPackageVM>? _failedPackages;
        /// <summary>
        /// The last Finished or FinishedWithErrors status. It stays null after a cancel or an
        /// abort, so saving a report does nothing then.
        /// </summary>
        private Status? _lastResult;
        /// <summary>
        /// Set by the cancel button or by a vetoed close, and cleared by the next progress report,
        /// which asks the user. No question appears until the worker reports again.
        /// </summary>
        private bool ShouldAskUserToCancel = false;
        /// <summary>
        /// Lets FinishProgress run at most once, even though both the Close click and Window_Closed
        /// can trigger it.
        /// </summary>
        private bool _finishProgressDone = false;
        /// <summary>
        /// True only while closing for a retry that has packages, so Window_Closed leaves
        /// FinishProgress to the next progress window.
        /// </summary>
        private bool _closingForRetry = false;

        /// <summary>
        /// Der Background Worker der die (De-)Installation durchführt.
        /// </summary>
        public BackgroundWorker Worker { get; set; } = default!;

        /// <summary>
        /// The delegate to finish the progress animation
        /// </summary>
        public Action FinishProgress { get; set; } = default!;

        /// <summary>
        /// Selects the titles, the texts, the labels of the result list and the report file name
        /// throughout the dialog. Any value other than Install or Update takes the uninstall texts.
        /// </summary>
        public enum ActionType
        {
            /// <summary>
            /// Installation
            /// </summary>
            Install,

            /// <summary>
            /// Uninstallation
            /// </summary>
            Uninstall,

            /// <summary>
            /// Update
            /// </summary>
            Update
        }

        /// <summary>
        /// Repräsentiert den aktuellen Status des BackgroundWorkers. Enthält alle Informationen des aktuellen Schrittes wie z.B. Prozentangabe, aktueller App- und Bundle-Name usw.
        /// </summary>
        public class Status
        {
            /// <summary>
            /// Index of the current app within the run, shown as the value of the overall bar when
            /// a Running status arrives.
            /// </summary>
            public int CurrentCount { get; set; }

            /// <summary>
            /// Number of apps in the run, used as the maximum of the overall bar. On a plain
            /// Finished uninstall it is also the count shown as removed.
            /// </summary>
            public int TotalCount { get; set; }

            /// <summary>
            /// Null when no Package is set, and the current-app label is then left empty.
            /// </summary>
            public string? AppName
            {
                get
                {
                    return Package?.DisplayName;
                }
            }

            public AppPackageVM? Package { get; set; }

            public ProgressType Progress { get; set; }

            /// <summary>
            /// Running starts a new app. CurrentAppProgress updates only the per-app bar. Finished
            /// and FinishedWithErrors build the result view. CancelledByUser and AbortedByError
            /// change only the texts and show no result lists.
            /// </summary>
            public enum ProgressType
            {
                Running,
                CurrentAppProgress,
                CancelledByUser,
                FinishedPackage,
                Finished,
                FinishedWithErrors,
                AbortedByError
            }

            /// <summary>Fehlermeldung, wird bei Fehler gesetzt.</summary>
            public string? ErrorMessage { get; set; }

            /// <summary>Fortschritt der aktuellen App als Prozentwert (0-100). Null = unbestimmt.</summary>
            public int? CurrentAppPercent { get; set; }

            /// <summary>Optionaler Statustext für den Fortschritt der aktuellen App.</summary>
            public string? CurrentAppStatus { get; set; }

            /// <summary>Anzahl tatsächlich entfernter Pakete, bei Abschluss gesetzt.</summary>
            public int RemovedCount { get; set; }

            /// <summary>Namen der tatsächlich entfernten Pakete, bei Abschluss gesetzt.</summary>
            public List<string>? RemovedNames { get; set; }

            /// <summary>Namen jener Pakete, für deren Entfernung ein Neustart erforderlich ist, bei Abschluss gesetzt.</summary>
            public List<string>? RebootNames { get; set; }

            /// <summary>Entfernungstyp (Uninstall-Flags), bei Abschluss gesetzt.</summary>
            public AppPackage.RemovalType? RemovalType { get; set; }

            /// <summary>True when the user chose the "leftovers only" (Rest entfernen) path, where the chosen scope doesn't apply to the selected item.</summary>
            public bool ScopeNotApplicable { get; set; }

            /// <summary>Fehlgeschlagene Pakete mit Grund, bei unvollständiger Entfernung gesetzt.</summary>
            public List<UninstallFailure>? Failures { get; set; }
        }

        /// <summary>Ein fehlgeschlagenes Paket samt Grund für den Ergebnisbericht.</summary>
        public sealed class UninstallFailure
        {
            /// <summary>The row this failure belongs to, so the UI can show its icon.</summary>
            public AppPackageVM? Package { get; set; }

            /// <summary>Why it failed.</summary>
            public string Reason { get; set; } = default!;

            public string? DisplayName => Package?.DisplayName;

            /// <summary>True when an uninstall stalled on a reboot prompt, so the summary can offer the Force Uninstall path.</summary>
            public bool OffersForcedUninstall { get; set; }
        }

        /// <summary>
        /// Distinct display names offered for forced removal, rebuilt by OfferForcedUninstall and
        /// read by ForcedButton_Click.
        /// </summary>
        private List<string> _forcedCandidates = new();

        /// <summary>Raised when the user explicitly asks to force-remove the named app.</summary>
        public Action<string>? ForcedUninstallRequested { get; set; }

        /// <summary>Why the plain uninstall stalled (resource in use, policy block), shown under the Force Uninstall button.</summary>
        public string? ForcedUninstallHint { get; set; }

        /// <summary>
        /// Raised from the retry button with the packages that failed to remove, after the dialog has closed.
        /// </summary>
        public Action<List<AppPackageVM>>? RetryRequested { get; set; }

        /// <summary>Per-app icons for the result lists.</summary>
        private readonly AppListIcons _icons = new();

        /// <summary>
        /// Fixed in the constructor and compared in every branch that depends on the action type.
        /// </summary>
        private ActionType _ActionType { get; set; }

        /// <summary>
        /// Scope flags given by the caller, used only for the wording of the initial action text.
        /// </summary>
        private AppPackage.RemovalType? _RemovalType { get; set; }

        /// <summary>
        /// Initialisiert ein neues ActionDialog-Objekt
        /// </summary>
        public ActionDialog(ActionType actionType, AppPackage.RemovalType? removalType, bool leftoversOnly = false)
        {
            // Must run first, because every named element used below exists only after the XAML
            // has loaded.
            InitializeComponent();

            // No static XAML RebootMessage exists - this is the only label of the reboot list.
            AutomationProperties.SetAutomationId(RebootList.NoteText, "ActionDialog.RebootMessage");

            this.CenterWindow();
            // Hooked here so that closing the dialog by any path reaches Window_Closed and can run
            // FinishProgress.
            this.Closed += Window_Closed;
            _ActionType = actionType;
            _RemovalType = removalType;

            // "Remove leftovers only" must not read as a full uninstall - mirrors the preview dialog's choice.
            _uninstallTitle = leftoversOnly ? Properties.Resources.PackageDialog_Title_Remove : Properties.Resources.PackageDialog_Title_Uninstall;

            switch (_ActionType)
            {
                case ActionType.Install:
                    Title = Properties.Resources.PackageDialog_Title_Install;
                    Action.SetFormattedText(Properties.Resources.ActionDialog_Action_Install);
                    break;

                case ActionType.Update:
                    Title = Properties.Resources.Winget_UpdateDialog_Title;
                    Action.SetFormattedText(Properties.Resources.Winget_UpdateDialog_Action);
                    break;

                default:
                    Title = _uninstallTitle;
                    string msg = Properties.Resources.ActionDialog_Action_Uninstall;
                    var separator = false;

                    // Each scope flag adds its text, and the separator goes only between parts.
                    // For example, CurrentUser plus Machine gives the base text, the current-user
                    // text, the separator and the machine text. A null scope leaves only the base
                    // text.
                    if (_RemovalType.HasValue && (_RemovalType & AppPackage.RemovalType.CurrentUser) == AppPackage.RemovalType.CurrentUser)
                    {
                        msg += Properties.Resources.ActionDialog_Action_Uninstall_CurrentUser;
                        separator = true;
                    }

                    if (_RemovalType.HasValue && (_RemovalType & AppPackage.RemovalType.AllUsers) == AppPackage.RemovalType.AllUsers)
                    {
                        if (separator)
                            msg += Properties.Resources.ActionDialog_Action_Uninstall_Separator;
                        msg += Properties.Resources.ActionDialog_Action_Uninstall_AllUser;
                        separator = true;
                    }

                    if (_RemovalType.HasValue && (_RemovalType & AppPackage.RemovalType.Machine) == AppPackage.RemovalType.Machine)
                    {
                        if (separator)
                            msg += Properties.Resources.ActionDialog_Action_Uninstall_Separator;
                        msg += Properties.Resources.ActionDialog_Action_Uninstall_Machine;
                    }

                    Action.SetFormattedText(msg);
                    break;
            }
        }

        /// <summary>
        /// Runs once for every worker report. It also runs directly from
        /// RunBackup_Worker_ProgressChanged for a confirmed cancel.
        /// </summary>
        public void SetStatus(Status status)
        {
            // A single app's chosen scope may not exist for it → drop the scope wording the caller asked for.
            if (status.ScopeNotApplicable && _ActionType == ActionType.Uninstall)
            {
                // The scope wording from the constructor is replaced by the bare title, so the
                // action text names no scope.
                Action.SetFormattedText(_uninstallTitle);
            }

            switch (status.Progress)
            {
                case Status.ProgressType.Running:
                    // For example, CurrentCount 2 and TotalCount 5 put the bar at 2 of 5 and
                    // format the label from both numbers.
                    TotalProgress.ValueText = string.Format(Properties.Resources.ActionDialog_AppsCount_Msg, status.CurrentCount, status.TotalCount);
                    TotalProgress.Maximum = status.TotalCount;
                    TotalProgress.Value = status.CurrentCount;
                    CurrentApp.Text = status.AppName;
                    // The icon binds to the package view model of the current app.
                    IconControl.DataContext = status.Package;
                    // Each new app starts with an indeterminate bar and a cleared caption, so no
                    // earlier app's progress is left on screen.
                    SetCurrentAppProgress(null, null);
                    break;

                case Status.ProgressType.CurrentAppProgress:
                    SetCurrentAppProgress(status.CurrentAppPercent, status.CurrentAppStatus);
                    break;

                case Status.ProgressType.CancelledByUser:
                    // Update and Install have their own texts, and every other action type gets
                    // the uninstall text.
                    Action.SetFormattedText(_ActionType == ActionType.Update ? Properties.Resources.Winget_UpdateDialog_CancelledByUser : _ActionType == ActionType.Install ? Properties.Resources.ActionDialog_Action_Install_CancelledByUser : Properties.Resources.ActionDialog_Action_Uninstall_CancelledByUser);
                    HideCurrentApp();
                    break;

                case Status.ProgressType.AbortedByError:
                    Action.SetFormattedText(_ActionType == ActionType.Update ? Properties.Resources.Winget_UpdateDialog_Error : _ActionType == ActionType.Install ? Properties.Resources.ActionDialog_Action_Install_Error : Properties.Resources.ActionDialog_Action_Uninstall_Error);
                    // A worker abort shows the error badge and puts the worker's message into the
                    // visible message box.
                    ShowStatusBadge(StatusError);
                    HideCurrentApp();
                    ActionDialog_Message_Desc.Visibility = Visibility.Visible;
                    ActionDialog_MessageBox.Visibility = Visibility.Visible;
                    ActionDialog_Message.Text = status.ErrorMessage;
                    ActionDialog_Message.Visibility = Visibility.Visible;
                    break;

                case Status.ProgressType.FinishedPackage:
                    // Rows that finished are deselected and refreshed as they complete, before the
                    // final status arrives.
                    if (status.Package != null)
                    {
                        status.Package.Deselect();
                        status.Package.Refresh();
                    }
                    break;

                case Status.ProgressType.Finished:
                    string done;
                    if (_ActionType == ActionType.Update)
                    {
                        done = Properties.Resources.Winget_UpdateDialog_Finished;
                    }
                    else if (_ActionType == ActionType.Install)
                    {
                        done = Properties.Resources.ActionDialog_Action_Install_Finished;
                    }
                    else
                    {
                        // Rows that wait for a restart finished fully - they get their own section.
                        int pendingRestart = PendingRestartOnlyCount(status);
                        done = pendingRestart > 0
                            ? string.Format(Properties.Resources.ActionDialog_Result_RemovedAndRestart, status.RemovedCount, pendingRestart)
                            : status.TotalCount == 1
                                ? Properties.Resources.ActionDialog_Result_Removed_1
                                : string.Format(Properties.Resources.ActionDialog_Result_Removed_N, status.TotalCount);
                    }
                    Action.SetFormattedText(done);
                    ShowStatusBadge(StatusDone);
                    HideCurrentApp();
                    HideOverallProgress();
                    // Null RemovedNames becomes an empty list, and ShowResultList then leaves the
                    // list untouched.
                    ShowResultList(DoneLabel, NameRows(status.RemovedNames ?? new List<string>()));
                    ShowTerminalExtras(status);
                    break;

                case Status.ProgressType.FinishedWithErrors:
                    ShowStatusBadge(StatusError);
                    HideCurrentApp();
                    HideOverallProgress();

                    // Each action type with failures gets its own summary. A status without a
                    // Failures list falls through to the final generic text.
                    if (_ActionType == ActionType.Uninstall && status.Failures != null)
                    {
                        var issueCount = status.Failures.Count;
                        var pendingRestart = PendingRestartOnlyCount(status);
                        Action.SetFormattedText(
                            pendingRestart > 0
                                ? string.Format(Properties.Resources.ActionDialog_Result_IssuesAndRestart, status.RemovedCount, pendingRestart, issueCount)
                                : string.Format(Properties.Resources.ActionDialog_Result_Issues, status.RemovedCount, issueCount));
                        ShowResultList(Properties.Resources.ActionDialog_Skipped_Label, FailureRows(status.Failures));

                        // Offer the user a retry clicked by them, never automatically.
                        _failedPackages = status.Failures.Where(f => f.Package != null).Select(f => f.Package!).ToList();
                        if (_failedPackages.Count > 0)
                        {
                            RetryButton.Visibility = Visibility.Visible;
                        }

                        // A stalled uninstall (already gone vs pending restart) can still be forced away.
                        OfferForcedUninstall(status.Failures);
                    }
                    else if (_ActionType == ActionType.Install && status.Failures != null)
                    {
                        // For installs, RemovedCount carries the number of apps that succeeded.
                        Action.SetFormattedText(string.Format(Properties.Resources.ActionDialog_Install_Result_Issues, status.RemovedCount, status.Failures.Count));
                        ShowResultList(Properties.Resources.ActionDialog_Skipped_Label, FailureRows(status.Failures));
                    }
                    else if (_ActionType == ActionType.Update && status.Failures != null)
                    {
                        // No "skipped" metaphor for updates: these packages stayed at the installed version.
                        Action.SetFormattedText(string.Format(Properties.Resources.Winget_Update_Result_Issues, status.RemovedCount, status.Failures.Count));
                        ShowResultList(NotDoneLabel, FailureRows(status.Failures));
                    }
                    else
                    {
                        Action.SetFormattedText(Properties.Resources.Winget_UpdateDialog_FinishedWithErrors);
                    }

                    ShowTerminalExtras(status);
                    break;
            }
        }

        /// <summary>Shows one centered status badge together with its host.</summary>
        private void ShowStatusBadge(System.Windows.Controls.Grid badge)
        {
            // Both badges sit in the same host, and only the badge passed in is made visible.
            badge.Visibility = Visibility.Visible;
            StatusBadgeHost.Visibility = Visibility.Visible;
        }

        /// <summary>Hides the "currently" block once the run is terminal - no stale current-app label remains.</summary>
        private void HideCurrentApp()
        {
            CurrentAppGrid.Visibility = Visibility.Collapsed;
            CurrentAppProgress.Visibility = Visibility.Collapsed;
        }

        private void HideOverallProgress()
        {
            // The last worker snapshot (Value < Maximum) must not stay frozen at the end.
            TotalProgress.Visibility = Visibility.Collapsed;
        }

        /// <summary>Caches icons for the given packages by name.</summary>
        public void RememberIcons(IEnumerable<AppPackageVM> packages) => _icons.Remember(packages);

        /// <summary>Rows for name-only results (done/restart lists).</summary>
        private List<AppListItem> NameRows(IEnumerable<string> names) => names.Select(n => _icons.Item(n, null)).ToList();

        /// <summary>Rows for problem results, each with the reason of its failure.</summary>
        private List<AppListItem> FailureRows(IEnumerable<UninstallFailure> failures) => failures.Select(f => _icons.Item(f.DisplayName ?? string.Empty, f.Package, f.Reason)).ToList();

        /// <summary>
        /// Uninstall falls to the default branch and reads as "removed".
        /// </summary>
        private string DoneLabel => _ActionType switch
        {
            ActionType.Install => Properties.Resources.ActionDialog_Installed_Label,
            ActionType.Update => Properties.Resources.ActionDialog_Updated_Label,
            _ => Properties.Resources.ActionDialog_Removed_Label
        };

        /// <summary>"Not updated" for updates: the summary line says "couldn't be updated", and a skipped-by-user label would contradict that.</summary>
        private string NotDoneLabel => _ActionType == ActionType.Update ? Properties.Resources.Winget_Update_Failed_Label : Properties.Resources.ActionDialog_Skipped_Label;

        private void ShowResultList(string label, List<AppListItem> rows)
        {
            // An empty row list keeps the previous header and items, so a run with nothing to list
            // leaves the control as it was.
            if (rows.Count == 0)
            {
                return;
            }

            ResultList.Header = label;
            ResultList.ItemsSource = rows;
        }

        /// <summary>Removed names equal to a reboot name joined the list because of the failed removal - done means finished.</summary>
        internal static int PendingRestartOnlyCount(Status status)
        {
            // Without reboot names there is nothing pending, and the removed list is not
            // consulted.
            if (status.RebootNames == null || status.RebootNames.Count == 0)
            {
                return 0;
            }

            // The match is ordinal and case-sensitive, so "App" and "app" count as different
            // names. Duplicate reboot names are each counted.
            var removed = new HashSet<string>(status.RemovedNames ?? new List<string>(), StringComparer.Ordinal);
            return status.RebootNames.Count(n => !removed.Contains(n));
        }

        /// <summary>Extra post-run info for terminal states: scope scheme, restart list, save-log entry point.</summary>
        private void ShowTerminalExtras(Status status)
        {
            // Stored here because only terminal statuses reach this method, so the report reflects
            // the final result.
            _lastResult = status;

            if (status.RemovalType.HasValue)
            {
                // The caption joins the localized label with the single scope text from ScopeText.
                ScopeCaption.Text = $"{Properties.Resources.ActionDialog_Scope_Label} {ScopeText(status.RemovalType)}";
                ScopeCaption.Visibility = Visibility.Visible;
            }

            if (status.RebootNames != null && status.RebootNames.Count > 0)
            {
                RebootList.Header = Properties.Resources.ActionDialog_Reboot_Label;
                // The note formats the number of reboot names, for example 2 for two entries.
                RebootList.Note = string.Format(Properties.Resources.ActionDialog_Restart_Notice, status.RebootNames.Count);
                RebootList.ItemsSource = NameRows(status.RebootNames);
            }

            // Saving is offered only when at least one list has entries.
            if ((status.Failures?.Count > 0) || (status.RebootNames?.Count > 0) || (status.RemovedNames?.Count > 0))
            {
                SaveLogButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Machine wins over AllUsers, and AllUsers wins over CurrentUser. A value without either
        /// of the first two flags reads as the current user.
        /// </summary>
        private static string ScopeText(AppPackage.RemovalType? removalType)
        {
            if (!removalType.HasValue)
            {
                return string.Empty;
            }

            var scope = removalType.Value;

            if ((scope & AppPackage.RemovalType.Machine) == AppPackage.RemovalType.Machine)
            {
                return Properties.Resources.ActionDialog_Scope_Machine;
            }

            if ((scope & AppPackage.RemovalType.AllUsers) == AppPackage.RemovalType.AllUsers)
            {
                return Properties.Resources.ActionDialog_Scope_AllUsers;
            }

            return Properties.Resources.ActionDialog_Scope_CurrentUser;
        }

        /// <summary>Saves the run report to a file chosen by the user.</summary>
        private void SaveLogButton_Click(object sender, RoutedEventArgs e)
        {
            if (_lastResult == null)
            {
                return;
            }

            // The suggested file name combines the action word with a local timestamp in
            // yyyyMMdd_HHmmss form.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Log file (*.log)|*.log|Text file (*.txt)|*.txt|All files (*.*)|*.*",
                DefaultExt = ".log",
                FileName = $"IxlaRa_{(_ActionType == ActionType.Uninstall ? "removal" : _ActionType == ActionType.Install ? "installation" : "update")}_{DateTime.Now:yyyyMMdd_HHmmss}.log"
            };

            // ShowDialog returns a nullable bool, and anything other than true, including
            // dismissing the dialog, writes nothing.
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // Any exception from the write is reported in a message box with its message, and
                // the dialog stays open.
                File.WriteAllText(dlg.FileName, BuildRunReport(_lastResult), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                _ = MessageBoxEx.Show(string.Format(Properties.Resources.ActionDialog_SaveLog_Error, ex.Message), Properties.Resources.ApplicationName, icon: MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a plain-text report. It has a header with the local time and the scope line when
        /// a scope is set, followed by one section each for done, restart-pending and failed apps.
        /// </summary>
        private string BuildRunReport(Status status)
        {
            var sb = new StringBuilder();
            sb.AppendLine(Properties.Resources.ApplicationName);
            sb.AppendLine($"{(_ActionType == ActionType.Update ? Properties.Resources.Winget_Update_SaveLog_Header : Properties.Resources.ActionDialog_SaveLog_Header)} {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

            if (status.RemovalType.HasValue)
            {
                sb.AppendLine($"{Properties.Resources.ActionDialog_Scope_Label} {ScopeText(status.RemovalType)}");
            }

            sb.AppendLine();

            // Each section is written only when its list has entries, and every entry is indented
            // as "  - name".
            if (status.RemovedNames?.Count > 0)
            {
                sb.AppendLine(DoneLabel);
                foreach (var name in status.RemovedNames)
                {
                    sb.AppendLine("  - " + name);
                }
                sb.AppendLine();
            }

            if (status.RebootNames?.Count > 0)
            {
                sb.AppendLine(Properties.Resources.ActionDialog_Reboot_Label);
                foreach (var name in status.RebootNames)
                {
                    sb.AppendLine("  - " + name);
                }
                sb.AppendLine();
            }

            if (status.Failures?.Count > 0)
            {
                sb.AppendLine(NotDoneLabel);
                foreach (var failure in status.Failures)
                {
                    // Failure lines put the name before the reason. A null DisplayName
                    // concatenates as an empty name.
                    sb.AppendLine("  - " + failure.DisplayName + " — " + failure.Reason);
                }
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Drives the per-app bar. A percentage makes it determinate, and a null percentage makes
        /// it indeterminate with no value label.
        /// </summary>
        private void SetCurrentAppProgress(int? percent, string? statusText)
        {
            if (percent.HasValue)
            {
                // Clamped to 0..100, so 150 shows as 100 and -5 as 0.
                var value = Math.Max(0, Math.Min(100, percent.Value));
                CurrentAppProgress.IsIndeterminate = false;
                CurrentAppProgress.Maximum = 100;
                CurrentAppProgress.Value = value;
                // Value 42 becomes 0.42 and is formatted as a whole percentage in the UI culture.
                CurrentAppProgress.ValueText = (value / 100.0).ToString("P0", System.Globalization.CultureInfo.CurrentUICulture);
            }
            else
            {
                CurrentAppProgress.IsIndeterminate = true;
                CurrentAppProgress.ValueText = null;
            }

            // A non-empty status text replaces the caption. A percentage without text keeps the
            // previous caption. The caption is cleared only when both values are null, and an
            // empty string with no percentage leaves it unchanged.
            if (!string.IsNullOrEmpty(statusText))
            {
                CurrentAppProgress.Caption = statusText;
            }
            else if (!percent.HasValue && statusText == null)
            {
                CurrentAppProgress.Caption = null;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled until the question has been answered. RunBackup_Worker_ProgressChanged
            // enables it again, and so does FinishRun.
            CancelButton.IsEnabled = false;

            // While running, a click only requests the question at the next progress report. After
            // the run it finishes the progress animation.
            if (!Finished)
            {
                ShouldAskUserToCancel = true;
            }
            else
            {
                RunFinishProgressOnce();
            }
        }

        /// <summary>
        /// FinishProgress may be unset, and the flag is set before the call so that a second
        /// trigger returns early.
        /// </summary>
        private void RunFinishProgressOnce()
        {
            if (_finishProgressDone)
            {
                return;
            }

            _finishProgressDone = true;
            FinishProgress?.Invoke();
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            // A close for a retry hands over to the next progress window.
            if (Finished && !_closingForRetry)
            {
                RunFinishProgressOnce();
            }
        }

        /// <summary>
        /// Fills _forcedCandidates and shows the force button, plus the hint when one is set. It
        /// does nothing when there are no candidates or no ForcedUninstallRequested handler.
        /// </summary>
        private void OfferForcedUninstall(List<UninstallFailure> failures)
        {
            // Distinct apps only - the same package can appear for several removal scopes.
            _forcedCandidates = failures
                .Where(f => f.OffersForcedUninstall && !string.IsNullOrWhiteSpace(f.DisplayName))
                .Select(f => f.DisplayName!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (_forcedCandidates.Count == 0 || ForcedUninstallRequested == null)
            {
                return;
            }

            // Explain why the plain uninstall stalled - the answer decides whether retrying can help at all.
            if (!string.IsNullOrEmpty(ForcedUninstallHint))
            {
                // Shown only when the caller has set a hint, and the hint box stays hidden
                // otherwise.
                ForcedHint.SetFormattedText(ForcedUninstallHint!);
                ForcedHintBox.Visibility = Visibility.Visible;
            }

            ForcedButton.Visibility = Visibility.Visible;
            // Retry is the easier first try; Force is the deliberate second step.
            Dialog.SetIsPrimary(RetryButton, true);
            // Once both are shown, retry stays the primary action and the force button does not
            // take that role.
            Dialog.SetIsPrimary(ForcedButton, false);
        }

        private void ForcedButton_Click(object sender, RoutedEventArgs e)
        {
            // With a single candidate, no menu is shown and the removal starts at once.
            if (_forcedCandidates.Count == 1)
            {
                StartForcedUninstall(_forcedCandidates[0]);
                return;
            }

            // Several leftovers - ask which one to force, one entry per app.
            var menu = new ContextMenu { PlacementTarget = ForcedButton, Placement = PlacementMode.Bottom };

            // Each menu item gets an automation id built from its index, such as App0 and App1, in
            // the order of the candidates.
            for (var i = 0; i < _forcedCandidates.Count; i++)
            {
                var name = _forcedCandidates[i];
                var item = new MenuItem { Header = name };
                AutomationProperties.SetAutomationId(item, "ActionDialog.ForcedUninstall.App" + i);
                // The name is declared inside the loop, so each item's handler captures its own
                // candidate.
                item.Click += (_, _) =>
                {
                    StartForcedUninstall(name);
                };
                _ = menu.Items.Add(item);
            }

            // The menu opens below the force button, and nothing happens until an item is clicked.
            menu.IsOpen = true;
        }

        private void StartForcedUninstall(string name)
        {
            ForcedButton.IsEnabled = false;
            // Read before closing, and Finished is set so Window_Closing lets the close through.
            // The handler then runs after the dialog is gone.
            var request = ForcedUninstallRequested;
            Finished = true;
            Close();
            request?.Invoke(name);
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            // Disable immediately so a double click cannot close the dialog twice.
            RetryButton.IsEnabled = false;
            // A run with no failed packages clears _closingForRetry and raises no retry.
            // Window_Closed then finishes the progress as on a normal close.
            var retryPackages = _failedPackages;
            Finished = true;
            _closingForRetry = retryPackages?.Count > 0;
            Close();

            // Raise AFTER close - the handler opens the next progress dialog as owner replacement.
            if (retryPackages?.Count > 0)
            {
                RetryRequested?.Invoke(retryPackages);
            }
        }

        public void RunBackup_Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The worker must pass a Status as its user state, because any other object throws at
            // this cast.
            var status = (Status)e.UserState!;

            // The report is applied before any pending cancel question, so the screen is current
            // while the user decides.
            SetStatus(status);

            if (ShouldAskUserToCancel)
            {
                // The pause event stays reset while the question is open, and it is set again on
                // either answer.
                MainWindow.Instance?.PauseEvent?.Reset();

                ShouldAskUserToCancel = false;

                if (MessageBoxEx.Show(Properties.Resources.ActionDialog_Cancel_Msg, Properties.Resources.ActionDialog_Cancel_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // On Yes, cancellation is requested and the cancelled text is shown at once,
                    // without waiting for the worker to report it.
                    Worker?.CancelAsync();

                    MainWindow.Instance?.PauseEvent?.Set();

                    SetStatus(new Status() { Progress = Status.ProgressType.CancelledByUser });
                }
                else
                {
                    MainWindow.Instance?.PauseEvent?.Set();
                }

                // Enabled again after either answer, so the user can ask once more.
                CancelButton.IsEnabled = true;
            }
        }

        public void RunBackup_Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The Cancelled flag of the worker result is handed to FinishRun.
            FinishRun(e.Cancelled);
        }

        /// <summary>Switches the dialog into its terminal state - also used when a run is finished without the worker.</summary>
        public void FinishRun(bool cancelled)
        {
            // The cancel button becomes the close button, and from now on its click runs
            // RunFinishProgressOnce.
            CancelButton.IsEnabled = true;
            CancelButton.Content = Properties.Resources.Button_Close;
            // From here on, Window_Closing no longer vetoes, so the window can close.
            Finished = true;
            AutomationHelper.SetState(this, "Finished");
            AutomationHelper.Announce(Action);
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // A close attempt while running is refused and turned into a cancel question at the
            // next progress report.
            if (!Finished)
            {
                ShouldAskUserToCancel = true;
                e.Cancel = true;
            }
        }
    }
}
