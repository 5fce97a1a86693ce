/*
 * The "new feature" hints of the main window: a catalogue of features with the version that
 * introduced them, and the user's state (seen, noticed, last version seen). A feature is new while
 * the hints are on and the user has not yet used it or closed its hint. Only one hint (bar or tip)
 * is shown at a time, and none while the first scan runs. The types sit in the program's root
 * namespace, where the main window and the settings dialog both find them.
 */
using Microsoft.Win32;

namespace MelsaRa.AppBuster.WinApp;

/// <summary>A feature of the catalogue and the version that introduced it.</summary>
public sealed record FeatureHint(string Key, Version IntroducedIn);

/// <summary>What the user has seen of the hints; stored in the user settings.</summary>
public sealed class FeatureHintState
{
    public string? LastSeenVersion { get; set; }
    public DateTime? SinceUtc { get; set; }
    /// <summary>Features used and hints closed: no longer new.</summary>
    public HashSet<string> Seen { get; } = new(StringComparer.Ordinal);
    /// <summary>Features whose menu was opened: noticed, but still new.</summary>
    public HashSet<string> Noticed { get; } = new(StringComparer.Ordinal);
}

/// <summary>Keeps the catalogue and decides which features count as new.</summary>
public sealed class FeatureHintTracker
{
    private readonly Version _Current;
    private readonly List<FeatureHint> _Catalog = [];
    private string? _ShownHint;

    public FeatureHintTracker(Version current, FeatureHintState state)
    {
        _Current = current;
        State = state;
    }

    public FeatureHintState State { get; }
    public IReadOnlyList<FeatureHint> Catalog => _Catalog;
    public bool Enabled { get; set; } = true;
    /// <summary>While the first scan runs, no hint begins.</summary>
    public bool FirstScanRunning { get; set; } = true;

    /// <summary>Adds a feature; true when it was not in the catalogue and counts as new.</summary>
    public bool Add(FeatureHint hint)
    {
        if (_Catalog.Any(h => h.Key == hint.Key))
        {
            return false;
        }
        _Catalog.Add(hint);
        return IsNew(hint.Key);
    }

    /// <summary>
    /// Catches the state up with this version. On a first run every feature is already known to
    /// the user; keys that left the catalogue stop being counted. True when the state changed.
    /// </summary>
    public bool Start(bool firstRun)
    {
        bool changed = false;
        if (firstRun)
        {
            foreach (FeatureHint hint in _Catalog)
            {
                changed |= State.Seen.Add(hint.Key);
            }
        }

        // Hint keys of bars and tips (not in the catalogue) stay in Seen: they record a closed hint.
        changed |= State.Noticed.RemoveWhere(key => _Catalog.All(h => h.Key != key)) > 0;

        string current = _Current.ToString();
        if (State.LastSeenVersion != current)
        {
            State.LastSeenVersion = current;
            State.SinceUtc = DateTime.UtcNow;
            changed = true;
        }
        return changed;
    }

    /// <summary>True while the hints are on and the catalogued feature is neither used nor closed.</summary>
    public bool IsNew(string key) =>
        Enabled && _Catalog.Any(h => h.Key == key && h.IntroducedIn <= _Current) && !State.Seen.Contains(key);

    /// <summary>The feature was used; true when that changed the state.</summary>
    public bool MarkUsed(string key) => State.Seen.Add(key) | State.Noticed.Add(key);

    /// <summary>The features' menu was opened; true when that changed the state.</summary>
    public bool MarkNoticed(IEnumerable<string> keys)
    {
        bool changed = false;
        foreach (string key in keys)
        {
            changed |= State.Noticed.Add(key);
        }
        return changed;
    }

    /// <summary>Lets a hint begin unless it was closed before, another one shows, the hints are
    /// off or the first scan still runs.</summary>
    public bool TryBeginHint(string key)
    {
        if (!Enabled || FirstScanRunning || _ShownHint != null || State.Seen.Contains(key))
        {
            return false;
        }
        _ShownHint = key;
        return true;
    }

    /// <summary>Closes the hint for good; true when the state changed and needs saving.</summary>
    public bool EndHint(string key)
    {
        if (_ShownHint == key)
        {
            _ShownHint = null;
        }
        return State.Seen.Add(key);
    }
}
