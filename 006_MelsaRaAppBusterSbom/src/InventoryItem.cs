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
