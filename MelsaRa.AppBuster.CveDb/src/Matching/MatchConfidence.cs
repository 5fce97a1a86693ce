namespace MelsaRa.AppBuster.CveDb.Matching;

/// <summary>
/// How certain a CVE match is.
/// </summary>
public enum MatchConfidence
{
    /// <summary>The match is certain.</summary>
    Certain,

    /// <summary>The match is only a guess.</summary>
    Uncertain,
}

/// <summary>
/// What is known of a version against a CVE's coverage.
/// </summary>
public enum VersionStatus
{
    /// <summary>Matches one of the affected versions or falls into one of the affected version ranges.</summary>
    Affected,

    /// <summary>Reported as unaffected or the version lies outside of all covered ranges.</summary>
    NotAffected,

    /// <summary>No information available.</summary>
    Unknown,
}
