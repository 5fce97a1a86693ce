/*
 * The configuration profile as it is stored in a profile file: who wrote it and when, the default
 * removal scope and enforce flag, the app entries and the optional setting items. An entry's own
 * Scope and Enforce win over the profile-wide values when they are set.
 */
using System;
using System.Collections.Generic;

namespace MelsaRa.AppBuster.Premium.Lib.Profiles;

/// <summary>A list of apps to remove plus optional settings, written by the profile export.</summary>
public sealed class ConfigurationProfile
{
    /// <summary>The format version this build writes and reads.</summary>
    public const int CurrentFormatVersion = 1;

    public int FormatVersion { get; set; } = CurrentFormatVersion;

    /// <summary>Product and version that wrote the profile.</summary>
    public string? CreatedBy { get; set; }

    public DateTimeOffset? CreatedAt { get; set; }

    public string? Description { get; set; }

    /// <summary>The removal scope of every entry that sets none of its own.</summary>
    public ProfileScope Scope { get; set; } = ProfileScope.AllUsers;

    /// <summary>Keep the removed apps removed, for every entry that sets no flag of its own.</summary>
    public bool Enforce { get; set; }

    public List<ProfileApp> Apps { get; set; } = new();

    /// <summary>The setting items; null when the profile changes no setting.</summary>
    public ProfileTweaks? Tweaks { get; set; }
}

/// <summary>
/// One app of a profile: a store app by its family name, a desktop program by its MSI product
/// code or by its name and publisher.
/// </summary>
public sealed class ProfileApp
{
    public ProfileAppType Type { get; set; }

    /// <summary>Package family name of a store app.</summary>
    public string? FamilyName { get; set; }

    /// <summary>MSI product code of a desktop program, with braces.</summary>
    public string? ProductCode { get; set; }

    /// <summary>Display name (a desktop program's without its version).</summary>
    public string? Name { get; set; }

    public string? Publisher { get; set; }

    /// <summary>Overrides the profile's scope; null uses it.</summary>
    public ProfileScope? Scope { get; set; }

    /// <summary>Overrides the profile's enforce flag; null uses it.</summary>
    public bool? Enforce { get; set; }

    public override string ToString() => Type == ProfileAppType.StoreApp
        ? (Name ?? FamilyName ?? string.Empty) + " [" + FamilyName + "]"
        : (Name ?? string.Empty) + (string.IsNullOrEmpty(Publisher) ? string.Empty : " (" + Publisher + ")")
          + (string.IsNullOrEmpty(ProductCode) ? string.Empty : " " + ProductCode);
}

/// <summary>The setting items of a profile; a null value leaves the setting as it is.</summary>
public sealed class ProfileTweaks
{
    /// <summary>True blocks the ads in the Start menu.</summary>
    public bool? BlockStartMenuAds { get; set; }

    /// <summary>Shows or hides the Windows feature hints.</summary>
    public bool? ShowFeatureHints { get; set; }

    /// <summary>Overrides the profile's enforce flag for the settings; null uses it.</summary>
    public bool? Enforce { get; set; }
}
