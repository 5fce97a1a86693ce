/*
 * Describes one rule for recognizing a bundled component as an immutable record: an identifier, a
 * name, the files it looks for, and optional version and identifier settings.
 */
using System.Text.Json.Serialization;

namespace MelsaRa.AppBuster.Sbom.Components;

public sealed record ComponentRule
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required IReadOnlyList<string> Files { get; init; }
    /// <summary>
    /// Unless the initializer sets it, the version comes from VersionInfo.
    /// </summary>
    public ComponentVersionSource VersionFrom { get; init; } = ComponentVersionSource.VersionInfo;
    public string? VersionPattern { get; init; }
    public string? FileNamePattern { get; init; }
    public string? Purl { get; init; }
    public string? Cpe { get; init; }
}
