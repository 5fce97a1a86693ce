/*
 * Defines the kinds of inventory entries, their scope, and the status the component scan stamps on
 * each program, from NotScanned as the zero default to the reasons a folder was refused or how its
 * search ended.
 */
namespace MelsaRa.AppBuster.Sbom;

/// <summary>
/// Runtime inventory model.
/// </summary>
public enum InventoryItemKind
{
    WindowsApp,
    DesktopApp,
    /// <summary>
    /// Orphaned entries, defect apps and staged remnants are never searched by the component
    /// scanner and receive NotApplicable.
    /// </summary>
    OrphanedWindowsApp,
    OrphanedDesktopApp,
    DefectApp,
    StagedRemnant
}

public enum InventoryScope
{
    Unknown,
    Machine,
    User
}

/// <summary>
/// Why a program's folder was, or was not, searched for components.
/// </summary>
public enum ComponentScanStatus
{
    /// <summary>The program has not been searched.</summary>
    NotScanned = 0,

    /// <summary>Not a kind of program that is searched.</summary>
    NotApplicable,

    /// <summary>The declared folder is empty or not a fully qualified path.</summary>
    NoFolder,

    /// <summary>The declared folder no longer exists.</summary>
    FolderMissing,

    /// <summary>The declared folder is shared by many programs, such as Program Files, or lies under the Windows directory.</summary>
    FolderTooBroad,

    /// <summary>Searched completely.</summary>
    Scanned,

    /// <summary>The search stopped at its entry limit or the time limit before the folder was exhausted.</summary>
    Truncated,

    /// <summary>The run as a whole ran out of time before reaching this program.</summary>
    TimeLimit,

    /// <summary>The folder could not be searched (permissions, removed media).</summary>
    Error
}
