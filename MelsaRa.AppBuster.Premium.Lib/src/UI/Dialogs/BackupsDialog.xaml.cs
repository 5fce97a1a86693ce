/*
 * Lists the removal backups held in two stores, a machine root limited to administrators and a
 * user root, and lets the user restore or delete one or switch backups before removal on and off.
 * Load reads both stores into Row objects, sorts them newest first and refreshes the list, the
 * empty text, the total size and the buttons. Every restore or delete ends by calling Load again,
 * so the rows match the stores. A restore first runs RemovalRestore.Check and builds the
 * confirmation from its result, then runs RemovalRestore.Run on a worker thread while the window
 * is disabled. The _Loading flag keeps the constructor's checkbox setup from being written back to
 * the settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.Undo;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Properties;
using MelsaRa.AppBuster.Premium.Lib.Undo;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using RestoreRefusal = MelsaRa.AppBuster.LibEngine.Undo.RestoreRefusal;

namespace MelsaRa.AppBuster.Premium.Lib.UI.Dialogs;

/// <summary>
/// Shows the retained removal backups (see <see cref="RemovalBackupStore"/>), lets the user restore or
/// delete each one, and turns the backup facility on or off. One row per backup in either root.
/// </summary>
public partial class BackupsDialog : Window
{
    /// <summary>
    /// Rows from this store get the machine origin text, because Row picks the origin from
    /// AdministratorsOnly; the user store below gets the user origin text.
    /// </summary>
    private readonly RemovalBackupStore _MachineStore = RemovalRestore.MachineStore();
    private readonly RemovalBackupStore _UserStore = RemovalRestore.UserStore();

    /// <summary>
    /// True only while the constructor sets the checkbox from the saved setting. Setting IsChecked
    /// raises Checked or Unchecked, and without this flag that would save the setting again and log
    /// it as a change made by the user.
    /// </summary>
    private bool _Loading;

    /// <param name="select">Optional name of a backup to preselect.</param>
    public BackupsDialog(string? select = null)
    {
        InitializeComponent();

        this._Loading = true;
        this.EnabledCheckBox.IsChecked = PremiumIntegration.Host.Settings.RemovalBackupEnabled;
        this._Loading = false;

        this.Load();

        // Preselection matches on the backup name and takes the first match in the sorted rows. A
        // name that matches nothing leaves the list unselected. The pattern check on ItemsSource
        // succeeds because Load assigns a List of Row.
        if (select != null &&
            this.BackupList.ItemsSource is IEnumerable<Row> Rows &&
            Rows.FirstOrDefault(R => R.Entry.Name == select) is { } Row)
        {
            this.BackupList.SelectedItem = Row;
            this.BackupList.ScrollIntoView(Row);
        }

        MelsaRa.Shared.Lib.UI.Support.WindowEx.CenterWindow(this);
    }

    /// <summary>
    /// The row display text for a backup kind (the manifest's <c>kind</c>). Unknown kinds are shown as
    /// they are.
    /// </summary>
    internal static string KindText(string kind)
    {
        // Example: "MsiProgram" gives the localized MSI text, while a kind such as "Custom" is
        // returned unchanged.
        return kind switch
               {
                "Leftover" => Properties.Resources.Backup_Kind_Leftover,
                "MsiProgram" => Properties.Resources.Backup_Kind_Msi,
                "ExeProgram" => Properties.Resources.Backup_Kind_Exe,
                _ => kind
               };
    }

    /// <summary>The backups of both roots, newest first.</summary>
    private void Load()
    {
            // Each store is read in its own try. A store that fails to list is only logged, and
            // the other store's rows are still shown.
            var Rows = new List<Row>();

        foreach (RemovalBackupStore Store in new[]
                                    {
                                        this._MachineStore, this._UserStore
                                    })
            try
            {
                Rows.AddRange(Store.ListForDisplay().Select(Entry => new Row(Store, Entry)));
            }
            catch (Exception Ex)
            {
                Internals.Log?.Info("Backups in {0} not listed: {1}", Store.Root, Ex.Message);
            }

        // Sorting by CreatedUtc in descending order merges both stores into one timeline, so
        // machine and user backups interleave by date.
        this.BackupList.ItemsSource = Rows.OrderByDescending(R => R.Entry.Manifest.CreatedUtc)
                                          .ToList();
        // The placeholder shows only when neither store produced a row, which includes the case
        // where both failed to list.
        this.EmptyText.Visibility = Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The retention line shows the summed TotalBytes of every listed row, formatted once by
        // FormatSize. With no rows the sum is zero.
        this.RetentionText.Text = string.Format(CultureInfo.CurrentCulture,
                                                Properties.Resources.Backup_Retention,
                                                RemovalBackupStore.FormatSize(Rows.Sum(R => R.Entry.Manifest.TotalBytes)));

        // Replacing ItemsSource changes what can be selected, so the buttons are recomputed from
        // the current selection.
        this.UpdateButtons();
    }

    private Row? Selected => this.BackupList.SelectedItem as Row;

    /// <summary>
    /// Restore and Delete both need a selected row, so they are enabled and disabled together.
    /// </summary>
    private void UpdateButtons()
    {
        this.RestoreButton.IsEnabled = this.Selected != null;
        this.DeleteButton.IsEnabled = this.Selected != null;
    }

    private void BackupList_SelectionChanged(object sender, SelectionChangedEventArgs e) => this.UpdateButtons();

    private void BackupList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click goes through the same handler as the Restore button, so it still asks for
        // confirmation before anything is restored.
        if (this.Selected != null)
        {
            this.RestoreButton_Click(sender, e);
        }
    }

    private void EnabledCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (this._Loading)
        {
            return;
        }

            // A null IsChecked counts as off. The setting is saved at once rather than when the
            // dialog closes.
            bool On = this.EnabledCheckBox.IsChecked == true;
        PremiumIntegration.Host.Settings.RemovalBackupEnabled = On;
        PremiumIntegration.Host.Settings.Save();
        RemovalRestore.ConfigureBackup();

        Internals.Log?.Info("Backup before a removal turned {0} by the user.", On ? "on" : "off");
    }

    private async void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        // The row is captured before the awaited work, so the restore, its messages and its logs
        // refer to this row even though Load later replaces the list.
        Row? Row = this.Selected;

        if (Row == null)
        {
            return;
        }

            var Manifest = Row.Entry.Manifest;
        // Check runs before the confirmation so the question can mention a partial backup, a
        // reinstalled app or existing entries. A conflict or partial result also switches the icon
        // from a question to a warning.
        var Check = RemovalRestore.Check(Manifest);
        string Question = BuildRestoreQuestion(Manifest, Check, Row.Date);

        if (MessageBoxEx.Show(Question,
                               Properties.Resources.Backup_Title,
                               MessageBoxButton.YesNo,
                               Check.HasConflicts || Check.Partial ? MessageBoxImage.Warning : MessageBoxImage.Question) !=
            MessageBoxResult.Yes)
        {
            return;
        }

        // The whole window is disabled during the restore, so no second restore or delete can
        // start from it while the worker runs.
        this.IsEnabled = false;
        this.Cursor = Cursors.Wait;

        try
        {
            // Run executes on a thread-pool thread to keep the UI responsive. Conflicts found by
            // Check are passed on as permission to proceed, because the user confirmed after that
            // check. Run returns whether a restart is needed, and that picks the completion
            // message.
            var Restart = await Task.Run(() => RemovalRestore.Run(Row.Store,
                                                                  Row.Entry,
                                                                  proceedWithConflicts: Check.HasConflicts));

            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture,
                                             Restart
                                                 ? Properties.Resources.Backup_Restore_DoneRestart
                                                 : Properties.Resources.Backup_Restore_Done,
                                             Manifest.App),
                               Properties.Resources.Backup_Title,
                               MessageBoxButton.OK,
                               MessageBoxImage.Information);
        }
        catch (ElevationDeclinedException)
        {
            // A declined elevation prompt is treated as the user cancelling: it is logged and no
            // message is shown.
            Internals.Log?.Info("Restoring '{0}': the UAC prompt was declined.", Manifest.App);
        }
        catch (RestoreRefusedException Ex)
        {
            // A refusal carries a Reason that RefusalText turns into a specific message. This
            // catch must stay before the general one, or refusals would get the generic failure
            // text.
            Internals.Log?.Info("Restoring '{0}' refused ({1}): {2}", Manifest.App, Ex.Reason, Ex.Message);

            MessageBoxEx.Show(RefusalText(Ex),
                               Properties.Resources.Backup_Title,
                               MessageBoxButton.OK,
                               MessageBoxImage.Warning);
        }
        catch (Exception Ex)
        {
            // The log gets the full exception text, while the user sees only its Message.
            Internals.Log?.Error("Restoring '{0}' failed: {1}", Manifest.App, Ex.ToString());

            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Backup_Restore_Error_Failed, Ex.Message),
                               Properties.Resources.Backup_Title,
                               MessageBoxButton.OK,
                               MessageBoxImage.Error);
        }
        finally
        {
            // The finally block runs on success, refusal and failure alike. It restores the window
            // and reloads the list so that it reflects any change Run made to the stores.
            this.Cursor = null;
            this.IsEnabled = true;

            this.Load();
        }
    }

    /// <summary>
    /// The confirmation text for a restore, with notes on a partial backup, a reinstalled application or
    /// entries that exist already.
    /// </summary>
    internal static string BuildRestoreQuestion(BackupManifest manifest, RestoreCheck check, string date)
    {
        // Each note below is appended after a blank line.
        var Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Backup_Restore_Confirm, manifest.App, date);

        if (check.Partial)
        {
            Text += Environment.NewLine + Environment.NewLine + Properties.Resources.Backup_Restore_Partial;
        }

        // A reinstalled app takes precedence: the existing-entries note is added only when
        // InstalledAgain is false. Example: with Partial and InstalledAgain both true and no
        // version, the text is the confirmation, then the partial note, then the reinstall note
        // with "?" as the version.
        if (check.InstalledAgain)
        {
            Text += Environment.NewLine + Environment.NewLine +
                    string.Format(CultureInfo.CurrentCulture, Properties.Resources.Backup_Restore_InstalledAgain,
                                  check.InstalledVersion ?? "?");
        }
        else if (check.ExistingFiles.Count > 0 || check.ExistingKeys.Count > 0)
        {
            // Either count alone is enough. For example, 3 existing files and 0 keys still adds
            // the note, with both numbers.
            Text += Environment.NewLine + Environment.NewLine +
                    string.Format(CultureInfo.CurrentCulture, Properties.Resources.Backup_Restore_Existing,
                                  check.ExistingFiles.Count, check.ExistingKeys.Count);
        }

        return Text;
    }

    /// <summary>The message text for a refused restore.</summary>
    internal static string RefusalText(RestoreRefusedException ex) =>
        ex.Reason switch
        {
            RestoreRefusal.Tampered => Properties.Resources.Backup_Restore_Error_Tampered,
            RestoreRefusal.NotTrusted => Properties.Resources.Backup_Restore_Error_NotTrusted,
            RestoreRefusal.NotFound => Properties.Resources.Backup_Restore_Error_NotFound,
            RestoreRefusal.InstallerCancelled => Properties.Resources.Backup_Restore_Error_Cancelled,
            RestoreRefusal.Conflicts => Properties.Resources.Backup_Restore_Error_Conflicts,
            _ => string.Format(CultureInfo.CurrentCulture, Properties.Resources.Backup_Restore_Error_Failed, ex.Message)
        };

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        Row? Row = this.Selected;

        if (Row == null)
        {
            return;
        }

        // Unlike restore, deletion runs on the UI thread and has no conflict check. Answering No
        // returns before the reload, so the list is left untouched.
        if (MessageBoxEx.Show(
                               string.Format(CultureInfo.CurrentCulture, Properties.Resources.Backup_Delete_Confirm, Row.Entry.Manifest.App,
                                             Row.Date),
                               Properties.Resources.Backup_Title,
                               MessageBoxButton.YesNo,
                               MessageBoxImage.Question) !=
            MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Delete may ask for elevation. A declined prompt is only logged, as in restore.
            RemovalRestore.Delete(Row.Store, Row.Entry);
        }
        catch (ElevationDeclinedException)
        {
            Internals.Log?.Info("Deleting backup '{0}': the UAC prompt was declined.", Row.Entry.Name);
        }
        catch (Exception Ex)
        {
            Internals.Log?.Error("Deleting backup '{0}' failed: {1}", Row.Entry.Name, Ex.Message);

            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Backup_Delete_Error, Ex.Message),
                               Properties.Resources.Backup_Title,
                               MessageBoxButton.OK,
                               MessageBoxImage.Error);
        }

        // The list is reloaded after a successful delete and after either kind of failure, so a
        // row stays or disappears according to the stores' actual state.
        this.Load();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    /// <summary>
    /// One row of the dialog: a retained backup with its presentation (text already localized).
    /// </summary>
    public sealed class Row
    {
        /// <summary>
        /// All display text is computed once here, in the current culture. The properties are
        /// read-only, so a changed culture or manifest shows only after Load builds new rows.
        /// </summary>
        public Row(RemovalBackupStore store, RemovalBackupStore.Entry entry)
        {
            this.Store = store;
            this.Entry = entry;

            var Manifest = entry.Manifest;

            // Example: App "Foo" with Version "1.2" shows "Foo 1.2"; an empty or null version
            // shows just "Foo".
            this.App = string.IsNullOrEmpty(Manifest.Version)
                           ? Manifest.App
                           : Manifest.App + " " + Manifest.Version;
            // CreatedUtc is shown in local time with the short date and time pattern. This same
            // text is used in the restore and delete confirmations.
            this.Date = Manifest.CreatedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            this.Size = RemovalBackupStore.FormatSize(Manifest.TotalBytes);
            this.Kind = KindText(Manifest.Kind);
            this.Origin = store.AdministratorsOnly ? Properties.Resources.Backup_Origin_Machine : Properties.Resources.Backup_Origin_User;
            // State stays empty until the manifest has a RestoredUtc, and then shows that date in
            // local time in the short date pattern.
            this.State =
                Manifest.RestoredUtc.HasValue
                    ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Backup_State_Restored,
                                    Manifest.RestoredUtc.Value.ToLocalTime().ToString("d", CultureInfo.CurrentCulture))
                    : string.Empty;

            // The list's item container style binds this as the automation id. It is built from
            // entry.Name rather than display text, so it does not change with the language.
            this.AutomationId = "BackupsDialog.Item." + entry.Name;
        }

        public RemovalBackupStore Store { get; }
        public RemovalBackupStore.Entry Entry { get; }

        public string App { get; }
        public string Date { get; }
        public string Size { get; }
        public string Kind { get; }
        public string Origin { get; }
        public string State { get; }

        /// <summary>A stable name for automation, translation independent.</summary>
        public string AutomationId { get; }
    }
}
