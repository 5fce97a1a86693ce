namespace MelsaRa.AppBuster.Sbom.Components;

public enum ComponentVersionSource
{
    VersionInfo,
    FileNamePattern,
    None
}
