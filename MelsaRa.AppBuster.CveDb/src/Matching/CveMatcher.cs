/*
 * Finds vulnerability records for one software component. The resolver yields one or more product
 * identities, and each identity is looked up three ways: by the affected product key, by the
 * affected rows linked through CPE keys, and by CPE applicability entries. Every row must pass a
 * vendor check and a version check before it becomes a candidate, and only the best candidate per
 * CVE id is kept. The survivors are filled in with CVE details and sorted. Five commands are
 * prepared once on the shared connection, and each call rebinds the single parameter of a command
 * before running it.
 */
using Microsoft.Data.Sqlite;
using MelsaRa.AppBuster.CveDb.Import;
using MelsaRa.AppBuster.Sbom;
using System.Text.Json;

namespace MelsaRa.AppBuster.CveDb.Matching;

/// <summary>
/// Finds known vulnerabilities in offline database for software inventory.
/// </summary>
public sealed class CveMatcher : IDisposable
{
    /// <summary>
    /// This connection is owned by the matcher and is closed in Dispose, including a connection the
    /// caller passed in.
    /// </summary>
    private readonly SqliteConnection _Db;
    private readonly IProductResolver _Resolver;
    /// <summary>
    /// Each command has one parameter "$p", which holds a product key, an affected id or a CVE id
    /// depending on the query.
    /// </summary>
    private readonly SqliteCommand _Affected, _AffectedViaCpe, _Versions, _CpeMatches, _Cve;
    public CveMatcher(SqliteConnection db, IProductResolver? resolver = null)
    {
        _Db = db;
        // When no resolver is given, the heuristic resolver is used.
        _Resolver = resolver ?? new HeuristicResolver();
        _Affected = Prepare("SELECT id, cve_id, source, vendor, product, vendor_loose, default_status FROM affected WHERE product_loose = $p");
        // Product match via affected_cpe
        _AffectedViaCpe = Prepare("SELECT a.id, a.cve_id, a.source, c.vendor_key, c.product_key, c.vendor_loose, a.default_status\r\nFROM affected_cpe c JOIN affected a ON a.id = c.affected_id WHERE c.product_loose = $p");
        _Versions = Prepare("SELECT version, less_than, less_than_or_equal, version_type, status, changes FROM affected_version WHERE affected_id = $p");
        _CpeMatches = Prepare("SELECT cve_id, source, criteria, vendor_key, product_key, vendor_loose,\r\n       version_start_including, version_start_excluding, version_end_including, version_end_excluding\r\nFROM cpe_match WHERE product_loose = $p AND vulnerable = 1");
        _Cve = Prepare("SELECT title, cvss_score, cvss_version, cvss_severity, kev, epss, epss_percentile FROM cve WHERE id = $p");
    }

    public IProductResolver Resolver => _Resolver;
    /// <summary>
    /// Opens the database read-only and hands the new connection to the matcher, so disposing the
    /// matcher closes it.
    /// </summary>
    public static CveMatcher Open(string path, IProductResolver? resolver = null) => new(CveDatabase.OpenReadOnly(path), resolver);
    private SqliteCommand Prepare(string sql)
    {
        SqliteCommand cmd = _Db.CreateCommand();
        cmd.CommandText = sql;
        // The value starts as null and is set immediately before each execution.
        cmd.Parameters.Add(new SqliteParameter("$p", null));
        return cmd;
    }
    /// <summary>
    /// Returns at most one hit per CVE id, even when several identities or sources report it.
    /// </summary>
    public IReadOnlyList<CveHit> Match(SoftwareComponent component)
    {
        // Per CVE record the best verdict overall is kept (exact beats fuzzy — the loose key
        // can merge several products).
        Dictionary<string, Candidate> best = new(StringComparer.OrdinalIgnoreCase);
        foreach (ProductIdentity identity in _Resolver.Resolve(component))
        {
            foreach (Candidate candidate in Candidates(component, identity))
            {
                // A candidate replaces the stored one only if it is strictly better, so on a tie
                // the first one seen stays. For example, a Definite hit from the first identity is
                // kept when a later identity reports the same CVE as DefaultVersion.
                if (!best.TryGetValue(candidate.CveId, out Candidate existing) || Better(candidate, existing) == true)
                {
                    best[candidate.CveId] = candidate;
                }
            }
        }
        List<CveHit> hits = best.Values.Select(ToHit).ToList();
        // Known-exploited (KEV) hits come first. A missing CVSS score counts as -1, so an unscored
        // CVE sorts after a CVSS 0.0 one. The CVE id is the final tie-break, which gives equal
        // hits a fixed order.
        return hits.OrderBy(h => h.Confidence)            // Definite before DefaultVersion before Possible
                   .ThenByDescending(h => h.Kev)
                   .ThenByDescending(h => h.Cvss ?? -1)
                   .ThenBy(h => h.CveId, StringComparer.Ordinal).ToList();
    }
    /// <summary>
    /// A concrete match beats one suspected via the wildcard product key; at equal
    /// confidence, the explicitly identified product beats a guess.
    /// </summary>
    private static bool Better(Candidate a, Candidate b)
        => a.Confidence < b.Confidence || a.Confidence == b.Confidence && a.IdentifiedBy == "mapping" && b.IdentifiedBy != "mapping";
    /// <summary>
    /// This is a lazy iterator, so nothing is queried until Match enumerates it. Every reader is
    /// read to the end and closed before anything is yielded.
    /// </summary>
    private IEnumerable<Candidate> Candidates(SoftwareComponent component, ProductIdentity identity)
    {
        // 1) affected — product yes, vendor only through candidate filters.
        foreach ( (SqliteCommand cmd, string via) in new[] 
        { 
            (_Affected, "name"), 
            (_AffectedViaCpe, "cpe")
        })
        {
            // Both the name query and the CPE-key query filter on the same loose product key.
            cmd.Parameters[0].Value = identity.ProductLoose;
            // AffectedViaCpe has one row per several cpe_match rows (version ranges); affected stays distinct.
            List<(long Id, string CveId, string DataSource, string Vendor, string Product, string VendorLoose, string DefaultStatus)> rows = new();
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                    rows.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), Text(r, 3)!, Text(r, 4)!, Text(r, 5)!, Text(r, 6)!));
            }
            // DistinctBy keeps the first row for each affected id, so for CPE-linked rows the
            // vendor and product come from whichever cpe row was read first.
            foreach ( (long id, string cveId, string dataSource, string vendor, string product, string vendorLoose, string defaultStatus) in rows.DistinctBy(x => x.Id) ) // per affected — cpe has multiple ranges
            {
                if (!VendorAccepted(identity, vendorLoose, vendor, product, component))
                    continue;
                // The identity's own version takes precedence, and the component's version is the
                // fallback. The whole affected row is judged against its version entries and its
                // default status.
                VersionVerdict verdict = VersionRangeEvaluator.Evaluate(Versions(id), defaultStatus, identity.Version ?? component.Version);
                if (verdict.Status == VersionStatus.NotAffected)
                    continue;
                // Definite requires both a certain identity and an Affected verdict. Any other
                // verdict that is not NotAffected is downgraded to DefaultVersion.
                yield return new Candidate(
                    cveId,
                    !identity.Certain || verdict.Status != VersionStatus.Affected ? MatchConfidence.Uncertain : MatchConfidence.Certain,
                    vendor, product, via == "cpe" ? dataSource + " (cpe)" : dataSource, identity.Source, verdict);
            }
        }
        // 2) cpe_match.
        _CpeMatches.Parameters[0].Value = identity.ProductLoose;
        List<(string CveId, string DataSource, string Criteria, string Vendor, string Product,
                string VendorLoose, string? StartInc, string? StartExc, string? EndInc, string? EndExc)> matches = new();
        using (SqliteDataReader r = _CpeMatches.ExecuteReader())
        {
            while (r.Read())
                matches.Add((r.GetString(0), r.GetString(1), r.GetString(2), Text(r, 3)!, Text(r, 4)!, Text(r, 5)!,
                    Text(r, 6), Text(r, 7), Text(r, 8), Text(r, 9)));
        }
        foreach ( var m in matches )
        {
            if (!VendorAccepted(identity, m.VendorLoose, m.Vendor, m.Product, component))
                continue;
            // The CPE criteria string and the four optional inclusive or exclusive bounds together
            // decide the verdict.
            VersionVerdict verdict = VersionRangeEvaluator.EvaluateCpe(m.Criteria, m.StartInc, m.StartExc, m.EndInc, m.EndExc, identity.Version ?? component.Version);
            if (verdict.Status == VersionStatus.NotAffected)
                continue;
            // The "(cpeApplicability)" suffix keeps these hits distinguishable from the "(cpe)"
            // hits in the first pass.
            yield return new Candidate(
                m.CveId,
                identity.Certain && verdict.Status == VersionStatus.Affected ? MatchConfidence.Certain : MatchConfidence.Uncertain,
                m.Vendor, m.Product, m.DataSource + " (cpeApplicability)", identity.Source, verdict);
        }
    }
    /// <summary>
    /// Guards against the loose-key mess: "log4j" would hit "apache_log4j_extras" and every apache_log4j* product.
    /// </summary>
    private static bool VendorAccepted(ProductIdentity identity, string? vendorLoose, string? vendor, string? product, SoftwareComponent component)
    {
        // When the resolver supplies a vendor, only an exact match of the loose vendor key is
        // accepted.
        if (identity.VendorLoose is not null)
            return vendorLoose == identity.VendorLoose;
        // Without a resolved vendor, rows whose vendor is missing or a placeholder are rejected,
        // because they cannot confirm the match.
        if (vendorLoose is null or "na" or "unknown" or "unspecified")
            return false;
        // Otherwise a row passes if its vendor fits the component's publisher, or if its loose
        // vendor key equals the loose key of its own product name.
        return ProductName.VendorFits(vendor, component.Publisher)
            || vendorLoose == ProductName.LooseKey(product); // NVD again — the vendor is derived from the product
    }
    private List<AffectedVersion> Versions(long affectedId)
    {
        // This collects every version entry stored for one affected row, in reader order.
        _Versions.Parameters[0].Value = affectedId;
        List<AffectedVersion> result = new();
        using var r = _Versions.ExecuteReader();
        while (r.Read()) result.Add(new AffectedVersion
        {
            Version = Text(r, 0),
            LessThan = Text(r, 1),
            LessThanOrEqual = Text(r, 2),
            VersionType = Text(r, 3),
            Status = r.GetString(4),
            Changes = Changes(Text(r, 5))
        });
        return result;
    }
    /// <summary>
    /// The changes column holds a JSON array of objects, each with "at" and "status" properties. A
    /// null column yields an empty list.
    /// </summary>
    private static IReadOnlyList<VersionChange> Changes(string? json)
    {
        if (json is null)
            return Array.Empty<VersionChange>();
        using JsonDocument doc = JsonDocument.Parse(json);
        // GetProperty throws if an element lacks "at" or "status".
        return doc.RootElement.EnumerateArray().Select(e => new VersionChange(e.GetProperty("at").GetString()!, e.GetProperty("status").GetString()!)).ToList();
    }
    private CveHit ToHit(Candidate c)
    {
        _Cve.Parameters[0].Value = c.CveId;
        using SqliteDataReader r = _Cve.ExecuteReader();
        r.Read();
        // Kev is true only when the column is non-null and equals 1. Missing scores stay null, and
        // the sort in Match turns a null CVSS into -1.
        return new CveHit
        {
            CveId = c.CveId,
            Confidence = c.Confidence,
            Title = Text(r, 0),
            Cvss = r.IsDBNull(1) ? null : r.GetDouble(1),
            CvssVersion = Text(r, 2),
            Severity = Text(r, 3),
            Kev = !r.IsDBNull(4) && r.GetInt64(4) == 1,
            Epss = r.IsDBNull(5) ? null : r.GetDouble(5),
            EpssPercentile = r.IsDBNull(6) ? null : r.GetDouble(6),
            CveVendor = c.Vendor,
            CveProduct = c.Product,
            DataSource = c.DataSource,
            IdentifiedBy = c.IdentifiedBy,
            Range = c.Verdict.Range,
            Reason = c.Verdict.Reason
        };
    }
    /// <summary>
    /// Maps a database NULL to a null string instead of throwing.
    /// </summary>
    private static string? Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    /// <summary>
    /// The commands are disposed before the connection that created them.
    /// </summary>
    public void Dispose()
    {
        _Affected.Dispose();
        _AffectedViaCpe.Dispose();
        _Versions.Dispose();
        _CpeMatches.Dispose();
        _Cve.Dispose();
        _Db.Dispose();
    }
    /// <summary>
    /// This holds the verdict chosen for one CVE, along with where it came from and which identity
    /// produced it.
    /// </summary>
    private sealed record Candidate(string CveId, MatchConfidence Confidence, string Vendor, string Product, string DataSource, string IdentifiedBy, VersionVerdict Verdict);
}
