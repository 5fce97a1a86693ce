namespace MelsaRa.AppBuster.CveDb.Matching;

/// <summary>
/// Turns a scanned component into the product identities the CVE database is indexed by.
/// </summary>
public interface IProductResolver
{
    /// <remarks>
    /// A component may resolve to several identities. An empty result means
    /// the component has no identity the matcher can use: not an error, just
    /// nothing to match on.
    /// </remarks>
    IReadOnlyList<ProductIdentity> Resolve(SoftwareComponent component);
}
