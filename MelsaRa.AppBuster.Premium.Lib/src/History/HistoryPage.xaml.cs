/*
 * Lists recorded actions for a chosen period and marks removals that have a restorable backup.
 * Reload reads the period on the UI thread, then loads history entries and the backups of both
 * stores on the thread pool. It pairs them with HistoryBackups.Match and fills the list with Row
 * objects, whose backup name enables the restore button. The page reloads when it becomes visible,
 * when the period changes and after the backup dialog closes, and a load error only sets the
 * status text.
 */
using MelsaRa.AppBuster.LibEngine.History;
using MelsaRa.AppBuster.LibEngine.Undo;
using MelsaRa.AppBuster.Premium.Lib.Properties;
using MelsaRa.AppBuster.Premium.Lib.UI.Dialogs;
using MelsaRa.AppBuster.Premium.Lib.Undo;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.Premium.Lib.History;

///<summary>One backup for matching a history entry - its name, app and
///creation time.</summary>
[SuppressMessage("Performance", "CA1815:Equality in records", Justification = "No comparisons needed")]
public readonly record struct BackupInfo(string Name, string App, DateTime CreatedUtc);

///<summary>
///Links history entries to backups that can be restored: a removal, forced removal
///or rollback has a backup with the same package ID and a creation time just before
///the entry - but one backup only belongs once, otherwise a second entry of the same
///package would pair with the same archive.
///</summary>
public static class HistoryBackups
{
    /// <summary>
    /// Furthest a backup may predate its entry and still be paired with it.
    /// </summary>
    public static readonly TimeSpan MaxGap = TimeSpan.FromHours(2);

    public static Dictionary<HistoryEntry, string> Match(
        IEnumerable<HistoryEntry> entries,
        IEnumerable<BackupInfo> backups)
    {
        Dictionary<HistoryEntry, string> result = [];
        // Sorted newest first so each entry takes the most recent eligible backup; matched backups
        // are removed so none pairs twice.
        List<BackupInfo> left = [.. backups.OrderByDescending(b => b.CreatedUtc)];

        // Entries are walked newest first as well. Example: removals of one app at 10:30 and 10:00
        // with a single backup at 09:55 - the 10:30 entry takes it and the 10:00 entry stays
        // without a backup.
        foreach (HistoryEntry entry in entries
            .Where(e => e.Action is HistoryAction.Removed
                or HistoryAction.ForcedRemoval or HistoryAction.RolledBack)
            .Where(e => e.Outcome is not (HistoryOutcome.Failed or HistoryOutcome.Cancelled))
            .OrderByDescending(e => e.Utc))
        {
            // The window runs from two hours before the entry to one minute after it, and the app
            // comparison ignores case. Example for an entry at 10:00: backups at 08:30 and 10:01
            // qualify, 07:59 and 10:02 do not. The nullable cast lets FirstOrDefault return null
            // instead of a default struct when nothing fits.
            BackupInfo? backup = left
                .Where(b => string.Equals(b.App, entry.App, StringComparison.OrdinalIgnoreCase))
                .Where(b => b.CreatedUtc <= entry.Utc.AddMinutes(1)
                            && entry.Utc - b.CreatedUtc <= MaxGap)
                .Select(b => (BackupInfo?)b)
                .FirstOrDefault();
            if (backup is BackupInfo b)
            {
                result[entry] = b.Name;
                // Removes the first equal element; BackupInfo compares by value, so an identical
                // duplicate stays available for another entry.
                left.Remove(b);
            }
        }
        return result;
    }
}

///<summary>
///The history page - one row per recorded action, newest first. Removals with a
///backup get a restore button; it leads to the backup list, where the archive can
///be selected and restored. The time segment can be narrowed.
///</summary>
public partial class HistoryPage : UserControl
{
    /// <summary>
    /// Days for each period choice, in the order of the combo box items; 0 means no lower bound.
    /// </summary>
    private static readonly int[] Periods = [7, 30, 365, 0];

    public HistoryPage()
    {
        InitializeComponent();
        // Setting SelectedIndex below raises SelectionChanged; the flag keeps that from starting a
        // reload before the page is shown. The default is the second choice, 30 days.
        _Loading = true;
        PeriodBox.ItemsSource = new[]
        {
            Properties.Resources.History_Period_7,
            Properties.Resources.History_Period_30,
            Properties.Resources.History_Period_365,
            Properties.Resources.History_Period_All
        };
        PeriodBox.SelectedIndex = 1;
        _Loading = false;

        // Reload on every visit so nothing is stale - and only then, loading
        // while not visible is wasted work.
        IsVisibleChanged += delegate
        {
            if (IsVisible)
                _ = Reload();
        };
    }

    /// <summary>Lower bound of the displayed time segment - null shows everything.</summary>
    private DateTime? Since
    {
        get
        {
            // SelectedIndex is -1 with nothing selected, and clamping then falls back to the first
            // choice. Example: index 1 gives UtcNow minus 30 days, and index 3 gives null, so all
            // entries.
            int days = Periods[Math.Max(0, PeriodBox.SelectedIndex)];
            return days > 0 ? DateTime.UtcNow.AddDays(-days) : null;
        }
    }

    public async Task Reload()
    {
        // Read here because PeriodBox belongs to the UI thread and cannot be accessed inside
        // Task.Run.
        DateTime? since = Since;
        int generation = ++_Generation;
        try
        {
            (List<HistoryEntry> entries, List<BackupInfo> backups) =
                await Task.Run(() => (ActionHistoryConnector.Store.List(since),
                                      ListBackups())).ConfigureAwait(true);
            if (generation != _Generation)
                return;
            // ConfigureAwait(true) above resumes on the UI thread, which the control updates from
            // here on need.
            Dictionary<HistoryEntry, string> matched = HistoryBackups.Match(entries, backups);
            List<Row> rows = [.. entries.Select((e, i) =>
                new Row(e, matched.TryGetValue(e, out string? b) ? b : null, i))];
            EntryList.ItemsSource = rows;
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The second value is the store's retention in whole years by integer division, so 730
            // days show 2.
            StatusText.Text = string.Format(CultureInfo.CurrentCulture,
                Properties.Resources.History_Status, rows.Count, HistoryStore.Retention.Days / 365);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Info("History not readable: {0}", ex.Message);
            if (generation != _Generation)
                return;
            StatusText.Text = string.Format(CultureInfo.CurrentCulture,
                Properties.Resources.History_Error, ex.Message);
        }
        // Runs on both paths. After a successful load the old rows are replaced by new objects, so
        // the restore button must follow the selection as it is now.
        UpdateButtons();
    }

    /// <summary>All stored backups of the machine and the user store, with the
    /// creation time from their manifest.</summary>
    private static List<BackupInfo> ListBackups()
    {
        List<BackupInfo> result = [];
        foreach (RemovalBackupStore store in
            new RemovalBackupStore[]
            {
                new(RemovalBackupStore.MachineRoot, true, null, null),
                new(RemovalBackupStore.UserRoot, false, null, null)
            })
        {
            // Each store is read on its own, so a failing store only loses its own backups from
            // the result.
            try
            {
                result.AddRange(store.List().Select(e =>
                    new BackupInfo(e.Name, e.Manifest.App, e.Manifest.CreatedUtc)));
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Info("History: backups in {0} not listed: {1}",
                    store.Root, ex.Message);
            }
        }
        return result;
    }

    /// <summary>
    /// Enabled only for a selected row that has a linked backup.
    /// </summary>
    private void UpdateButtons() => RestoreButton.IsEnabled = Selected?.Backup != null;

    private void EntryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateButtons();

    private void PeriodBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the change made while the constructor sets the default.
        if (!_Loading)
            _ = Reload();
    }

    private Row? Selected => EntryList.SelectedItem as Row;

    /// <summary>Opens the selected entry's backup - letting the user pick a
    /// different archive there before restoring.</summary>
    private void RestoreButton_Click(object sender, RoutedEventArgs e)
        => ShowBackups(Selected?.Backup);

    /// <summary>Plain backup list.</summary>
    private void BackupsButton_Click(object sender, RoutedEventArgs e)
        => ShowBackups(null);

    /// <summary>Shows the backup list; preselects the one linked to a history
    /// entry. Afterwards the history is refreshed as well.</summary>
    private void ShowBackups(string? select)
    {
        new BackupsDialog(select) { Owner = Window.GetWindow(this) }.ShowDialog();
        // ShowDialog returns only after the dialog closes, so the reload sees any restore done
        // there.
        _ = Reload();
    }

    private bool _Loading;

    /// <summary>Counts started reloads; only the latest one may update the list.</summary>
    private int _Generation;

    /// <summary>A history row for the ListView - localized texts and the backup
    /// status (empty cell for entries without one).</summary>
    public sealed class Row
    {
        public Row(HistoryEntry entry, string? backup, int index)
        {
            Entry = entry;
            Backup = backup;
            Time = entry.Utc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            // The index is the row's position in the current list, so identifiers shift whenever
            // the list reloads.
            AutomationId = "HistoryPage.Entry." + index.ToString(CultureInfo.InvariantCulture);
        }

        public HistoryEntry Entry { get; }
        /// <summary>Name of the linked backup in the backup store - null if there is none.</summary>
        public string? Backup { get; }
        public string Time { get; } // local time
        public string ActionText => HistoryTexts.Action(Entry.Action);
        public string App => Entry.App;
        public string Version => Entry.Version ?? string.Empty;
        public string OutcomeText => HistoryTexts.Outcome(Entry.Outcome);
        public string User => Entry.User;
        public string BackupText => Backup == null ? string.Empty : Properties.Resources.History_Backup_Yes;
        public string Detail => Entry.Detail ?? string.Empty;
        public string AutomationId { get; }
    }
}

///<summary>History enum texts.</summary>
public static class HistoryTexts
{
    /// <summary>
    /// Values without a text here show their enum name, and Outcome below does the same.
    /// </summary>
    public static string Action(HistoryAction action) => action switch
    {
        HistoryAction.Removed => Resources.History_Action_Removed,
        HistoryAction.Installed => Resources.History_Action_Installed,
        HistoryAction.Updated => Resources.History_Action_Updated,
        HistoryAction.ForcedRemoval => Resources.History_Action_ForcedRemoval,
        HistoryAction.Restored => Resources.History_Action_Restored,
        HistoryAction.RolledBack => Resources.History_Action_RolledBack,
        _ => action.ToString()
    };

    public static string Outcome(HistoryOutcome outcome) => outcome switch
    {
        HistoryOutcome.Succeeded => Resources.History_Outcome_Succeeded,
        HistoryOutcome.RestartRequired => Resources.History_Outcome_RestartRequired,
        HistoryOutcome.Partial => Resources.History_Outcome_Partial,
        HistoryOutcome.Failed => Resources.History_Outcome_Failed,
        HistoryOutcome.Cancelled => Resources.History_Outcome_Cancelled,
        _ => outcome.ToString()
    };
}
