namespace MelsaRa.AppBuster.Security;

/// <summary>What an offered update does about a program's CVEs.</summary>
public enum UpdateKind
{
    /// <summary>No update known, or winget not usable.</summary>
    None,
    FixesAll,
    FixesSome,
    /// <summary>An update that fixes none, or whose effect is undecided.</summary>
    Other,
}
