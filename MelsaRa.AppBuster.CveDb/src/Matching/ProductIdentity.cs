/*
 * Carries one candidate identity together with loose keys, which ProductName.LooseKey derives from
 * Vendor and Product once, when the record is constructed. Matching compares these keys rather
 * than the raw strings. ProductLoose falls back to the raw Product when LooseKey returns null, so
 * a product key survives even if normalization yields nothing. VendorLoose stays null when the
 * vendor is unknown.
 */

namespace MelsaRa.AppBuster.CveDb.Matching;

/// <summary>
/// A (vendor, product) pair as the CVE catalogue would record it — plus how it was derived and whether
/// it is exact.
///
/// <para>
/// <c>Certain</c> is the whole point of separating resolution from finding lookup: a CPE present in the
/// inventory is exact and a heuristic derived from a name is not, and the freshness line has to be able
/// to say which one produced a match instead of flattening both into "confirmed".
/// </para>
///
/// <para>A null <c>Vendor</c> means "match on product, any vendor".</para>
/// </summary>
public sealed record ProductIdentity(string? Vendor, string Product, bool Certain, string Source)
{
    public string? Version { get; init; }

    /// <summary>Normalized (vendor) for matching against stored identities; null when the vendor is unknown.</summary>
    public string? VendorLoose { get; } = ProductName.LooseKey(Vendor);

    /// <summary>Normalized (product) for matching against stored identities.</summary>
    public string ProductLoose { get; } = ProductName.LooseKey(Product) ?? Product;
}
