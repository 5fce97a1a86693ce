/*
 * Applies a profile: matches its entries against the installed apps, removes each matched app
 * that can be removed silently with the scope in effect for it, and then applies the setting
 * items. Every entry, removal and setting leaves one ProfileApplyEntry with its outcome; a failing
 * removal or setting is recorded and the run goes on. Per-user settings are skipped when running
 * as SYSTEM, because there is no signed-in user to reach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.AppBuster.LibEngine.App;

namespace MelsaRa.AppBuster.Premium.Lib.Profiles;

/// <summary>What happened to one item of the profile.</summary>
public sealed class ProfileApplyEntry
{
    public ProfileApplyEntry(string name, ProfileApplyOutcome outcome, string? detail = null)
    {
        Name = name;
        Outcome = outcome;
        Detail = detail;
    }

    public string Name { get; }
    public ProfileApplyOutcome Outcome { get; }

    /// <summary>The reason of a failure or a skipped setting; null otherwise.</summary>
    public string? Detail { get; }

    public override string ToString() => Name + ": " + Outcome + (Detail == null ? string.Empty : " (" + Detail + ")");
}

/// <summary>The outcome of one apply run.</summary>
public sealed class ProfileApplyResult
{
    public List<ProfileApplyEntry> Entries { get; } = new();

    public List<string> Warnings { get; } = new();

    /// <summary>Some steps failed; the rest ran.</summary>
    public bool IsPartial => Entries.Any(e => e.Outcome == ProfileApplyOutcome.Failed);

    /// <summary>A removal asked for a restart.</summary>
    public bool RestartRequired => Entries.Any(e => e.Outcome == ProfileApplyOutcome.RemovedRestartRequired);

    public int Count(ProfileApplyOutcome outcome) => Entries.Count(e => e.Outcome == outcome);
}

/// <summary>Applies a configuration profile through <see cref="IProfileApplyActions"/>.</summary>
public static class ProfileApplier
{
    public static ProfileApplyResult Apply(ConfigurationProfile profile, IEnumerable<AppPackage> installed,
        bool runningAsSystem, IProfileApplyActions actions)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(actions);
        var result = new ProfileApplyResult();
        var match = ProfileMatcher.Match(profile, installed);

        foreach (var missing in match.NotFound)
        {
            result.Entries.Add(new ProfileApplyEntry(missing.ToString(), ProfileApplyOutcome.NotFound));
        }

        foreach (var found in match.Matches)
        {
            var name = found.App.DisplayName;
            if (!found.CanUninstallSilently)
            {
                result.Entries.Add(new ProfileApplyEntry(name, ProfileApplyOutcome.SkippedNotSilent));
                continue;
            }
            // Under SYSTEM "the current user" is the SYSTEM account, not a signed-in user.
            if (runningAsSystem && found.Scope == ProfileScope.CurrentUser && !found.App.IsDesktopApp)
            {
                result.Warnings.Add("'" + name + "' is removed for the current user, which is the SYSTEM account here.");
            }
            try
            {
                var restart = actions.Remove(found.App, found.Scope.ToRemovalType());
                result.Entries.Add(new ProfileApplyEntry(name,
                    restart ? ProfileApplyOutcome.RemovedRestartRequired : ProfileApplyOutcome.Removed));
            }
            catch (Exception e)
            {
                result.Entries.Add(new ProfileApplyEntry(name, ProfileApplyOutcome.Failed, e.Message));
            }
        }

        var tweaks = profile.Tweaks;
        if (tweaks?.BlockStartMenuAds is bool blocked)
        {
            ApplySetting(result, "Start menu ads " + (blocked ? "blocked" : "allowed"),
                () => actions.SetStartMenuAdsBlocked(blocked));
        }
        if (tweaks?.ShowFeatureHints is bool show)
        {
            ApplySetting(result, "Feature hints " + (show ? "shown" : "hidden"), () =>
            {
                if (runningAsSystem)
                {
                    return "it is a per-user setting and there is no signed-in user when running as SYSTEM";
                }
                actions.SetFeatureHintsShown(show);
                return null;
            });
        }
        return result;
    }

    // The action returns null when applied and the reason when skipped.
    private static void ApplySetting(ProfileApplyResult result, string name, Func<string?> apply)
    {
        try
        {
            var skipped = apply();
            result.Entries.Add(skipped == null
                ? new ProfileApplyEntry(name, ProfileApplyOutcome.SettingApplied)
                : new ProfileApplyEntry(name, ProfileApplyOutcome.SettingSkipped, skipped));
        }
        catch (Exception e)
        {
            result.Entries.Add(new ProfileApplyEntry(name, ProfileApplyOutcome.Failed, e.Message));
        }
    }
}
