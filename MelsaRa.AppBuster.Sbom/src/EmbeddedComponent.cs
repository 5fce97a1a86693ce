/*
 * Immutable record for one bundled library; RuleId, Name and Files must be set, while version and
 * identifier fields may stay null.
 */
namespace MelsaRa.AppBuster.Sbom;

/// <summary>
/// A bundled library or component found inside an install folder.
/// </summary>
public sealed record EmbeddedComponent
{
    public required string RuleId { get; init; }
    public required string Name { get; init; }
    public string Version { get; init; }
    public string Purl { get; init; }
    public string Cpe { get; init; }
    public string FileVersion { get; init; }
    public string ProductVersion { get; init; }
    public required IReadOnlyList<string> Files { get; init; }
}
