/*
 * Holds the result of matching one CVE to one component: the identifiers of the match, its
 * confidence and stated basis, and severity data copied from the CVE record. The required members
 * must be set in the object initializer. The enrichment fields are optional and nullable, so a hit
 * is still valid when a source lacks a score.
 */

namespace MelsaRa.AppBuster.CveDb.Matching;

/// <summary>
/// One CVE that applies to an installed component.
///
/// <para>
/// <c>Confidence</c> is the existing <see cref="MatchConfidence"/>, not a new confidence number.
/// </para>
///
/// <para>
/// <c>IdentifiedBy</c> names the <i>basis</i> for applicability. It is distinct from <c>Confidence</c>:
/// a match can be certain while still being identified by name.
/// </para>
///
/// <para>
/// Enrichment (CVSS, KEV, EPSS) is carried here so the app's colour logic does not need to know which
/// data source supplied which number — and so severity is sourced from the CVE record and not from this
/// component's own bulletin.
/// </para>
/// </summary>
public sealed record CveHit
{
    public required string          CveId        { get; init; }
    public required MatchConfidence Confidence   { get; init; }

    /// <summary>The vendor/product the CVE record carries — null where it was left as a wildcard.</summary>
    public string?                  CveVendor    { get; init; }
    /// <summary>
    /// Paired with CveVendor; a null here likewise marks a wildcard product in the CVE record.
    /// </summary>
    public string?                  CveProduct   { get; init; }

    /// <summary>Which data source the CVE record came from.</summary>
    public required string          DataSource   { get; init; }

    /// <summary>The basis for applicability.</summary>
    public required string          IdentifiedBy { get; init; }

    /// <summary>
    /// The satisfied version range, when the caller carried one; otherwise the CVE's raw affected
    /// expression, left raw rather than folded into a range the engine does not understand yet.
    /// </summary>
    public string?                  Range        { get; init; }

    /// <summary>Why this hit was produced — surfaced, so a wrong match is debuggable rather than folkloric.</summary>
    public required string          Reason       { get; init; }

    // --- Enrichment, from the CVE record -------------------------------------------------------

    public string?     Title         { get; init; }
    /// <summary>
    /// Null when the record carried no CVSS score; read it together with CvssVersion, which says
    /// which CVSS version produced the score.
    /// </summary>
    public double?     Cvss          { get; init; }
    public string?     CvssVersion   { get; init; }
    public string?     Severity      { get; init; }
    /// <summary>
    /// This is a plain bool, so false covers both "not listed" and "no KEV data available".
    /// </summary>
    public bool        Kev           { get; init; }
    public double?     Epss          { get; init; }
    public double?     EpssPercentile { get; init; }
}
