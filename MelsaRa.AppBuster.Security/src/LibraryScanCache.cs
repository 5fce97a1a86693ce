/*
 * Answers bundled-library scans from a per-folder cache and sends only unknown, changed or expired
 * folders to the scanner. Scan works in three steps. Under the lock, it reads the cache file on
 * first use and splits the items into those already answered and those still to search. It then
 * runs the scanner outside the lock. Finally, back under the lock, it stores usable results and
 * saves the file. Entries are keyed by full folder path, program version and folder write time,
 * and expire after MaxAge on load, on lookup and on save. Without a store location the cache lives
 * only in memory for the instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using MelsaRa.AppBuster.Sbom;
using MelsaRa.AppBuster.Sbom.Components;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.Security;

/// <summary>
/// Remembers what the library scan found in each program's folder between runs of AppOsscar, so the scan can skip folders
/// it has already seen — and so the database list can show which library a finding belongs to.
/// </summary>
/// <remarks>
/// A hit is kept under the folder's full path and its last-write time. When the folder has not changed since, what was
/// found before is reported again instead of looking at the folder again; when the folder has changed, it is searched and
/// the new result is kept — a library that is gone afterwards does not stay in the list. The folder comes from the program
/// table, so AppBuster recognizes the same folder as a different program and formats it differently, and winget's table
/// changes from one run to the next; the key is the full path and the time, never the name the library was found under or a
/// program key.
/// <para>
/// What is kept privately belongs to the user, next to the other state of AppOsscar; when that cannot be read or written,
/// the cache is simply left out. The cache is shared by the instances of every main form the same window as
/// <see cref="CveDatabaseStore"/> is.
/// </para>
/// </remarks>
internal sealed class LibraryScanCache
{
    /// <summary>What is kept for much longer than a scan's programs: the folder of a program that is not installed anymore is never asked about again.</summary>
    internal static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    private readonly Func<EmbeddedComponentScanner> _CreateScanner;
    private readonly Func<StoreLocation?>? _Store;
    private readonly Func<DateTime> _UtcNow;
    private readonly object _Lock = new();
    /// <summary>
    /// Keys start with full paths and are compared without regard to case.
    /// </summary>
    private readonly Dictionary<string, StoredEntry> _Found = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards Load so the file is read at most once per instance.
    /// </summary>
    private bool _Loaded;

    /// <summary>Where and which version a cache file is for.</summary>
    internal sealed record StoreLocation(string Path, string Version);

    /// <summary>
    /// Scanner and clock fall back to a new EmbeddedComponentScanner and DateTime.UtcNow; a null
    /// store means nothing is read or written.
    /// </summary>
    public LibraryScanCache(Func<EmbeddedComponentScanner>? createScanner = null, Func<StoreLocation?>? store = null, Func<DateTime>? utcNow = null)
    {
        _CreateScanner = createScanner ?? (() => new EmbeddedComponentScanner());
        _Store         = store;
        _UtcNow        = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>How many programs were last looked at — the rest were answered from what is kept.</summary>
    public int LastSearched { get; private set; }

    /// <summary>Looks at the programs and keeps what is found for the next run.</summary>
    /// <remarks>
    /// The result of the scan itself is left where it was found; which path a keyed result belongs to is remembered in the
    /// table below, so <see cref="Scan"/> does not run concurrently with itself on the same tables.
    /// </remarks>
    public IReadOnlyDictionary<InventoryItem, IReadOnlyList<EmbeddedComponent>> Scan(IReadOnlyList<InventoryItem> items, Func<InventoryItem, string?> folderOf, InventorySystemInfo system, CancellationToken cancellation)
    {
        Dictionary<InventoryItem, IReadOnlyList<EmbeddedComponent>> answers = new(ReferenceEqualityComparer.Instance);
        Dictionary<InventoryItem, string> keys = new(ReferenceEqualityComparer.Instance);
        List<InventoryItem> toSearch = [];

        lock (_Lock)
        {
            Load();
            DateTime oldest = _UtcNow() - MaxAge;
            // Only items the scanner would search are considered; the others get no answer at all.
            foreach (InventoryItem item in items.Where(EmbeddedComponentScanner.IsSearched))
            {
                string? key = Key(item, folderOf(item));
                // A hit must also be no older than MaxAge; an expired entry falls through and is
                // searched again.
                if (key is not null && _Found.TryGetValue(key, out var stored) && stored.FoundUtc >= oldest)
                {
                    answers[item] = stored.Components;
                    continue;
                }
                if (key is not null)
                {
                    // An item whose folder gives no key is still searched, but its result cannot
                    // be kept.
                    keys[item] = key;
                }
                toSearch.Add(item);
            }
        }
        // Counts every item sent to the scanner, including those without a key.
        LastSearched = toSearch.Count;
        if (toSearch.Count == 0)
        {
            return answers;
        }

        // The scanner runs outside the lock, so a long folder search does not hold up other users
        // of the lock.
        SoftwareInventory result = _CreateScanner().Scan(new SoftwareInventory { ToolName = "AppBuster", System = system, Items = toSearch }, folderOf, cancellation);
        bool changed = false;
        lock (_Lock)
        {
            DateTime now = _UtcNow();
            for (int i = 0; i < toSearch.Count; i++)
            {
                InventoryItem original= toSearch[i];
                // Results are paired with the queued items by position, so this takes result.Items
                // to be in the same order and number as toSearch.
                InventoryItem searched = result.Items[i];
                // A missing component list counts as an empty one.
                IReadOnlyList<EmbeddedComponent> found = searched.Components ?? Array.Empty<EmbeddedComponent>();
                answers[original] = found;
                if (keys.TryGetValue(original, out string? key)
                    && searched.ComponentScan is ComponentScanStatus.Scanned or ComponentScanStatus.Truncated)
                {
                    // A copy of the list is stored with the current time, which restarts its
                    // MaxAge.
                    _Found[key] = new StoredEntry { FoundUtc = now, Components = found.ToList() };
                    changed = true;
                }
            }
            if (changed)
            {
                // The file is written only when at least one entry was stored.
                Save();
            }
        }
        return answers;
    }

    private void Load()
    {
        if (_Loaded)
        {
            return;
        }
        _Loaded = true;
        StoreLocation? store = _Store?.Invoke();
        if (store is null || !File.Exists(store.Path))
        {
            return;
        }
        try
        {
            StoredCache? stored = JsonSerializer.Deserialize<StoredCache>(File.ReadAllText(store.Path));
            // A file written for another version is ignored as a whole, leaving the cache empty.
            if (stored is null || stored.Version != store.Version)
            {
                return;
            }
            DateTime oldest = _UtcNow() - MaxAge;
            foreach ((string path, StoredEntry entry) in stored.Entries)
            {
                // With a MaxAge of 7 days and now at day 10, an entry found on day 2 is dropped
                // and one found on day 4 is kept.
                if (entry.FoundUtc >= oldest)
                {
                    _Found[path] = entry;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            Logging.Internals.Log?.Info("Library cache not read: {0}", ex.Message);
        }
    }

    private void Save()
    {
        StoreLocation? store = _Store?.Invoke();
        if (store is null)
        {
            return;
        }
        try
        {
            // Expired entries are left out of the file, though they stay in memory until
            // overwritten.
            DateTime oldest = _UtcNow() - MaxAge;
            StoredCache file = new()
            {
                Version = store.Version,
                Entries = _Found.Where(e => e.Value.FoundUtc >= oldest).ToDictionary(e => e.Key, e => e.Value, StringComparer.OrdinalIgnoreCase),
            };
            Directory.CreateDirectory(Path.GetDirectoryName(store.Path)!);
            // Writing to a side file and then moving it over the target means a failed write
            // leaves the previous file in place.
            string temporary = store.Path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(file));
            File.Move(temporary, store.Path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Logging.Internals.Log?.Info("Library cache not saved: {0}", ex.Message);
        }
    }

    /// <summary>The folder under its full path and with its last-write time, so a folder another version of the same program was installed into counts different; <see langword="null"/> when the folder or its time cannot be read.</summary>
    internal static string? Key(InventoryItem item, string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }
        try
        {
            if (!Directory.Exists(folder))
            {
                return null;
            }
            // For example, folder C:\Apps\Tool\ with version 2.1 becomes C:\Apps\Tool|2.1|ticks,
            // so a new version or a new write time gives a new key.
            string identity = Path.GetFullPath(folder).TrimEnd('\\');
            long modified = Directory.GetLastWriteTimeUtc(folder).Ticks;
            return string.Join('|', identity, item.Version ?? string.Empty, modified.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Any failure to resolve the folder gives no key, so the item is searched without
            // being cached.
            return null;
        }
    }

    private sealed class StoredCache
    {
        public string Version { get; set; } = string.Empty;

        public Dictionary<string, StoredEntry> Entries { get; set; } = new();
    }

    private sealed class StoredEntry
    {
        public DateTime FoundUtc { get; set; }

        public List<EmbeddedComponent> Components { get; set; } = new();
    }
}
