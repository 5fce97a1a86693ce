/*
 * Defines the values a removal profile is described and reported with: item kind, removal scope,
 * load errors and per-item outcomes.
 */
namespace MelsaRa.AppBuster.Premium.Lib.Profiles;

/// <summary>What the item refers to.</summary>
public enum ProfileAppType
{
    StoreApp,
    DesktopProgram
}

/// <summary>Where removing the app removes it for.</summary>
public enum ProfileScope
{
    CurrentUser,

    AllUsers,

    Machine
}

/// <summary>Why a profile could not be used.</summary>
public enum ProfileError
{
    Unreadable,
    Empty,
    InvalidJson,
    UnsupportedVersion,
    InvalidEntry
}

/// <summary>What happened to one item in a profile.</summary>
public enum ProfileApplyOutcome
{
    Removed,
    RemovedRestartRequired,
    NotFound,
    SkippedNotSilent,
    Failed,
    /// <summary>
    /// SettingApplied and SettingSkipped report setting items rather than app removals.
    /// </summary>
    SettingApplied,
    SettingSkipped
}
