/*
 * Describes one installed component in the narrow shape the CVE matching layer consumes, and sets
 * the contract for turning it into candidate catalogue identities. A caller builds a
 * SoftwareComponent from its own inventory row and passes it to an IProductResolver. The resolver
 * returns ProductIdentity values ordered most specific first, and the caller looks up hits for
 * each identity in turn. Only Name is required on the record; the other fields are nullable, so a
 * resolver has to cope with any of them being missing.
 */

namespace MelsaRa.AppBuster.CveDb.Matching;

/// <summary>
/// What the CVE layer needs to know about one installed component — and nothing more. Deliberately
/// does NOT reference the inventory library's <c>Release</c>: the caller maps its inventory row to
/// this, so a Windows component and an SBOM component look identical to the matcher.
/// </summary>
public sealed record SoftwareComponent
{
    /// <summary>App name as installed. Required; the heuristic resolver matches against it.</summary>
    public required string           Name              { get; init; }

    /// <summary>The publisher as installed. May be null.</summary>
    public string?                   Publisher         { get; init; }

    /// <summary>DisplayVersion. May be null.</summary>
    public string?                   Version           { get; init; }

    /// <summary>
    /// An authoritative CPE, when a source provides one for this component. Present, it makes the
    /// match certain.
    /// </summary>
    public string?                   Cpe               { get; init; }

    public string?                   ComponentRule     { get; init; }
    public string?                   PackageFamilyName { get; init; }
}

