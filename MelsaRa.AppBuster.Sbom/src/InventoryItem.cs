/*
 * Immutable record for one installed program; only Name must be set, and the other strings may
 * stay null.
 */
namespace MelsaRa.AppBuster.Sbom;

/// <summary>One installed-software row.</summary>
public sealed record InventoryItem
{
    public required string Name { get; init; }
    public string Version { get; init; }
    public string Publisher { get; init; }
    public InventoryItemKind Kind { get; init; }
    public InventoryScope Scope { get; init; }
    public bool IsStoreApp { get; init; }
    public bool IsSystemApp { get; init; }
    public bool IsFramework { get; init; }
    public bool IsHidden { get; init; }
    public string PackageFullName { get; init; }
    public string PackageFamilyName { get; init; }
    public string ProductCode { get; init; }
    public string UninstallKey { get; init; }
    public string WingetId { get; init; }
    public string Architecture { get; init; }
    public string InstallLocation { get; init; }
    /// <summary>
    /// The nullable date, flag and count keep null for unknown, apart from any real value.
    /// </summary>
    public DateTime? InstallDate { get; init; }
    /// <summary>
    /// Not nullable, so an unset size reads as 0.
    /// </summary>
    public long SizeBytes { get; init; }
    public bool? InstalledForCurrentUser { get; init; }
    public int? UserCount { get; init; }
    public string Cpe { get; init; }
    public string Purl { get; init; }
    public ComponentScanStatus ComponentScan { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so items holding equal but separate lists
    /// are unequal.
    /// </summary>
    public IReadOnlyList<EmbeddedComponent> Components { get; init; }
}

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
