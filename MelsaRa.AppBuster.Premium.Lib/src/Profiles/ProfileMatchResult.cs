/*
 * The outcome of matching a profile against the installed apps: which installed app each entry
 * found, with the scope and enforce flag in effect for it, and the entries that found none.
 */
using System.Collections.Generic;
using System.Linq;
using MelsaRa.AppBuster.LibEngine.App;

namespace MelsaRa.AppBuster.Premium.Lib.Profiles;

/// <summary>One installed app an entry found, with the entry's effective scope and enforce flag.</summary>
public sealed class ProfileAppMatch
{
    public ProfileAppMatch(ProfileApp entry, AppPackage app, ProfileScope scope, bool enforce, bool canUninstallSilently)
    {
        Entry = entry;
        App = app;
        Scope = scope;
        Enforce = enforce;
        CanUninstallSilently = canUninstallSilently;
    }

    public ProfileApp Entry { get; }
    public AppPackage App { get; }
    public ProfileScope Scope { get; }
    public bool Enforce { get; }

    /// <summary>The app can be removed without a user interface.</summary>
    public bool CanUninstallSilently { get; }
}

/// <summary>Matched apps and the entries that matched nothing.</summary>
public sealed class ProfileMatchResult
{
    public List<ProfileAppMatch> Matches { get; } = new();

    public List<ProfileApp> NotFound { get; } = new();

    /// <summary>The matches that cannot be removed silently.</summary>
    public IEnumerable<ProfileAppMatch> NotSilentlyRemovable => Matches.Where(m => !m.CanUninstallSilently);
}
