/*
 * Produces candidate identities for a component from two inputs. An observed CPE yields one
 * vendor/product pair marked certain, and the name-based candidates from ProductName are each
 * marked uncertain, with no vendor. Resolve keeps no state between calls.
 */

namespace MelsaRa.AppBuster.CveDb.Matching;

/// <summary>
/// The per-tool heuristic <see cref="IProductResolver"/>: no shared store; each returned identity says
/// whether it is exact (<see cref="ProductIdentity.Certain"/>) and where it came from.
/// </summary>
/// <remarks>
/// Two sources of candidates, in order of trust:
/// <list type="number">
///   <item>A CPE the inventory itself observed. CPE 2.3 is the one identity every CVE source shares, so
///     this is exact where it applies — but it applies only where upstream distributed a usable one.
///     When it does, the identity is certain.</item>
///   <item>Name and publisher, derived locally. These identities carry no vendor and are not certain.</item>
/// </list>
/// </remarks>
public sealed class HeuristicResolver : IProductResolver
{
    public IReadOnlyList<ProductIdentity> Resolve(SoftwareComponent c)
    {
        var identities = new List<ProductIdentity>();

        // This runs before any name candidate is added, so the certain identity comes first in the
        // most-specific-first order callers expect. The positional pattern skips this step when no
        // vendor/product pair comes back, and the pattern discards the first element.
        if (NameKey.CpeVendorProduct(c.Cpe) is var (_, cpeVendor, cpeProduct))
            identities.Add(new ProductIdentity(cpeVendor, cpeProduct, Certain: true, Source: "cpe"));

        // Vendor is left null so that matching uses the product only. A missing Publisher or
        // Version is passed to ProductName as null.
        foreach (var product in ProductName.Candidates(c.Name, c.Publisher, c.Version))
            identities.Add(new ProductIdentity(Vendor: null, product, Certain: false, Source: "name"));

        return identities;
    }
}
