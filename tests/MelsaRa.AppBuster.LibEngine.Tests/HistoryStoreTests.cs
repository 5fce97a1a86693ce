/*
 * Checks HistoryStore through the static ActionHistory hook: recorded actions are read back newest
 * first, damaged lines are skipped, the since filter applies, and expired entries are dropped when
 * writing. With no connected history, nothing is recorded. Each test uses its own folder and
 * clears the hook in Dispose.
 */
using MelsaRa.AppBuster.LibEngine.History;

// The engine's actions record into the one static history hook these tests connect, so the classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelsaRa.AppBuster.LibEngine.Tests;

public sealed class HistoryStoreTests : IDisposable
{
    private readonly string _Dir = Path.Combine(Path.GetTempPath(), "hist-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The hook is static, so it is disconnected before this test's folder is deleted.
        ActionHistory.Current = null;
        if (Directory.Exists(_Dir))
            Directory.Delete(_Dir, true);
    }

    /// <summary>
    /// Passes each recorded entry straight to the store.
    /// </summary>
    private sealed class StoreHistory(HistoryStore store) : IActionHistory
    {
        public void Record(HistoryEntry entry) => store.Record(entry);
    }

    [Fact]
    public void RecordedActionsAreReadBackNewestFirst()
    {
        HistoryStore store = HistoryStore.ForDataPath(_Dir);
        // Source is static and appears as Source on the entries recorded after it is set.
        ActionHistory.Source = "Tests";
        ActionHistory.Current = new StoreHistory(store);

        ActionHistory.Record(HistoryAction.Removed, HistoryOutcome.Succeeded, "First", "1.0", "Pub", "Machine", "done");
        // Pausing for 20 ms keeps the two timestamps apart, so the newest-first order is fixed.
        Thread.Sleep(20);
        ActionHistory.Record(HistoryAction.Updated, HistoryOutcome.Failed, "Second", detail: "0x8A150101");

        // A second store on the same path reads the entries back from the file.
        List<HistoryEntry> entries = HistoryStore.ForDataPath(_Dir).List();
        Assert.Equal(["Second", "First"], entries.Select(e => e.App));
        Assert.Equal(HistoryAction.Removed, entries[1].Action);
        Assert.Equal(HistoryOutcome.Succeeded, entries[1].Outcome);
        Assert.Equal("1.0", entries[1].Version);
        Assert.Equal("Machine", entries[1].Scope);
        Assert.Equal("Tests", entries[1].Source);
        Assert.Equal("0x8A150101", entries[0].Detail);
    }

    [Fact]
    public void ListFiltersBySinceSkipsDamagedLinesAndWriteDropsExpiredEntries()
    {
        HistoryStore store = HistoryStore.ForDataPath(_Dir);
        DateTime now = DateTime.UtcNow;
        store.Record(new HistoryEntry { Utc = now.AddDays(-3000), App = "Ancient" });
        store.Record(new HistoryEntry { Utc = now.AddDays(-10), App = "Old" });
        // Appends half a JSON line between records. List must skip it and still return the entries
        // around it.
        File.AppendAllText(Path.Combine(store.Root, "history.jsonl"), "{\"Utc\":\"2024-" + Environment.NewLine);
        // Recording New rewrites the file, and the 3000-day-old Ancient entry is gone afterwards.
        store.Record(new HistoryEntry { Utc = now, App = "New" });

        Assert.Equal(["New", "Old"], store.List().Select(e => e.App));
        // With since one day ago, only New remains.
        Assert.Equal(["New"], store.List(now.AddDays(-1)).Select(e => e.App));
        Assert.DoesNotContain("Ancient", File.ReadAllText(Path.Combine(store.Root, "history.jsonl")));
    }

    [Fact]
    public void NothingIsRecordedWithoutAConnectedHistory()
    {
        ActionHistory.Current = null;
        // Current is null, so Record does nothing, and the folder's store lists no entries.
        ActionHistory.Record(HistoryAction.Removed, HistoryOutcome.Succeeded, "App");
        Assert.Empty(HistoryStore.ForDataPath(_Dir).List());
    }
}
