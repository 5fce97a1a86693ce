/*
 * Builds a configuration profile from a list of apps. A store app becomes an entry with its family
 * name, a desktop program one with its name without version, its publisher and its MSI product
 * code. Leftovers and apps without an identity are skipped and returned, and an app described by
 * an earlier entry adds no second one. Also holds the app facts the matching uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Uninstall;

namespace MelsaRa.AppBuster.Premium.Lib.Profiles;

/// <summary>The built profile and the apps that could not go into it.</summary>
public sealed class ProfileBuildResult
{
    public ProfileBuildResult(ConfigurationProfile profile, IReadOnlyList<AppPackage> skipped)
    {
        Profile = profile;
        Skipped = skipped;
    }

    public ConfigurationProfile Profile { get; }

    /// <summary>Leftovers and apps without a family name or display name.</summary>
    public IReadOnlyList<AppPackage> Skipped { get; }
}

/// <summary>Turns apps into a configuration profile.</summary>
public static class ProfileBuilder
{
    private static readonly Regex ProductCodeKey = new(
        @"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$");

    // A version token: "v5", "5.2", "23.01.1" or "1.0-beta"; plain numbers such as "2016" stay.
    private static readonly Regex VersionToken = new(
        @"[\s\-_,]+(?:v\d+(?:\.\d+)*|\d+(?:\.\d+)+)(?=$|[\s\-_(\[])",
        RegexOptions.IgnoreCase);

    /// <param name="startMenuAdsBlocked">True adds the Start menu ads setting; null leaves it out.</param>
    public static ProfileBuildResult Build(IEnumerable<AppPackage> apps, ProfileScope scope, string createdBy,
        DateTimeOffset createdAt, string? description, bool? startMenuAdsBlocked)
    {
        var profile = new ConfigurationProfile
        {
            CreatedBy = createdBy,
            CreatedAt = createdAt,
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            Scope = scope,
            Tweaks = startMenuAdsBlocked.HasValue ? new ProfileTweaks { BlockStartMenuAds = startMenuAdsBlocked } : null,
        };
        var skipped = new List<AppPackage>();

        foreach (var app in apps)
        {
            var entry = EntryFor(app);
            if (entry == null)
            {
                skipped.Add(app);
                continue;
            }
            if (!profile.Apps.Any(e => SameEntry(e, entry)))
            {
                profile.Apps.Add(entry);
            }
        }
        return new ProfileBuildResult(profile, skipped);
    }

    /// <summary>
    /// True when the app can be removed without a user interface: a store app and a leftover always,
    /// a desktop program when it has a quiet uninstall command or an MSI product code.
    /// </summary>
    public static bool CanUninstallSilently(AppPackage app)
    {
        if (!app.IsDesktopApp || app.DescribeRemoval().Kind == LibEngine.Undo.RemovalKind.Leftover)
        {
            return true;
        }
        return UninstallCommand.Quiet(app.UninstallString, app.QuietUninstallString) != null;
    }

    /// <summary>
    /// The MSI product code of a desktop program: its Uninstall key name when that is one, else
    /// the code its MsiExec uninstall command names; null for other programs.
    /// </summary>
    public static string? MsiProductCodeOf(AppPackage app)
    {
        if (!app.IsDesktopApp)
        {
            return null;
        }
        var key = app.Fullname;
        var slash = key.LastIndexOf('\\');
        var keyName = slash >= 0 ? key.Substring(slash + 1) : key;
        if (ProductCodeKey.IsMatch(keyName))
        {
            return keyName.ToUpperInvariant();
        }
        return UninstallCommand.Parse(app.UninstallString)?.ProductCode?.ToUpperInvariant();
    }

    /// <summary>
    /// The display name without its version and what follows it: "Editor Pro 5.2 (x64)" gives
    /// "Editor Pro". A name that would become empty is returned trimmed.
    /// </summary>
    public static string StripVersion(string displayName)
    {
        var trimmed = displayName.Trim();
        var match = VersionToken.Match(trimmed);
        if (!match.Success)
        {
            return trimmed;
        }
        var stripped = trimmed.Substring(0, match.Index).TrimEnd(' ', '-', '_', ',');
        return stripped.Length == 0 ? trimmed : stripped;
    }

    private static ProfileApp? EntryFor(AppPackage app)
    {
        if (app.IsOrphanedApp || app.IsOrphanedDesktopApp || app.ComponentType.HasFlag(ComponentType.AppXRemnant))
        {
            return null;
        }
        if (!app.IsDesktopApp)
        {
            return string.IsNullOrWhiteSpace(app.FamilyName)
                ? null
                : new ProfileApp { Type = ProfileAppType.StoreApp, FamilyName = app.FamilyName, Name = NullIfBlank(app.DisplayName) };
        }
        var productCode = MsiProductCodeOf(app);
        if (string.IsNullOrWhiteSpace(app.DisplayName) && productCode == null)
        {
            return null;
        }
        return new ProfileApp
        {
            Type = ProfileAppType.DesktopProgram,
            Name = string.IsNullOrWhiteSpace(app.DisplayName) ? null : StripVersion(app.DisplayName),
            Publisher = NullIfBlank(app.Publisher),
            ProductCode = productCode,
        };
    }

    private static bool SameEntry(ProfileApp a, ProfileApp b) =>
        a.Type == b.Type
        && string.Equals(a.FamilyName, b.FamilyName, StringComparison.OrdinalIgnoreCase)
        && string.Equals(a.ProductCode, b.ProductCode, StringComparison.OrdinalIgnoreCase)
        && string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
        && string.Equals(a.Publisher, b.Publisher, StringComparison.OrdinalIgnoreCase);

    private static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
