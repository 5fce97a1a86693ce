/*
 * Bundles one inventory snapshot: tool details, system information, the installed items and an
 * optional component scan summary.
 */
using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.AppBuster.Sbom;

public sealed record SoftwareInventory
{
    /// <summary>
    /// Each new instance gets a fresh random Id and the current UTC time unless the initializer
    /// sets them.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Because the property is required, every initializer must assign it, which overwrites this
    /// default.
    /// </summary>
    public required string ToolName { get; init; } = "AppBuster";
    public string? ToolVersion { get; init; }
    public bool IsAnonymized { get; init; }
    public required InventorySystemInfo System { get; init; }
    public required IReadOnlyList<InventoryItem> Items { get; init; }

    /// <summary>
    /// Optional component-level scan results.
    /// </summary>
    public ComponentScanSummary? ComponentScan { get; init; }
}
