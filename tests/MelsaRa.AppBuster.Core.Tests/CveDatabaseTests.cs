/*
 * Builds small CVE databases from a zip of JSON records and a one-entry KEV catalog in a temporary
 * folder, then checks matching, assessment, delta updates, vendor filtering and a signed feed
 * install against them. Every test goes through Build, which writes the zip and KEV file, runs
 * CveDbBuilder and returns the database path. CveMatcher, SecurityAssessor and CveDelta then work
 * on that file. The feed test serves the built database bytes through an in-process
 * HttpMessageHandler. Dispose clears the Sqlite pools before deleting the folder.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using MelsaRa.AppBuster.CveDb.Assessment;
using MelsaRa.AppBuster.CveDb.Import;
using MelsaRa.AppBuster.CveDb.Matching;
using MelsaRa.AppBuster.CveDb.Updating;
using MelsaRa.AppBuster.Feed;

namespace MelsaRa.AppBuster.Core.Tests;

public sealed class CveDatabaseTests : IDisposable
{
    /// <summary>
    /// One temporary folder per test instance holds every zip, KEV file and database the test
    /// creates.
    /// </summary>
    private readonly string _Dir = Directory.CreateTempSubdirectory("cvedb-test").FullName;

    public void Dispose()
    {
        // Pooled Sqlite connections may still hold the database files open, so the pools are
        // cleared before the recursive delete.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_Dir, recursive: true);
    }

    /// <summary>
    /// Fills the placeholders ID, PRODUCT, LESS and SCORE in one CVE JSON record whose affected
    /// range runs from version 0 up to lessThan. PRODUCT occurs twice, in the title and the
    /// affected entry. The score uses the invariant culture, so 9.8 is written as 9.8 and not 9,8,
    /// and 5.0 is written as 5.
    /// </summary>
    private static string Record(string id, string product, string lessThan, double score) => """
        {"cveMetadata":{"cveId":"ID","state":"PUBLISHED","datePublished":"2024-01-01T00:00:00Z"},
         "containers":{"cna":{"providerMetadata":{"shortName":"acme"},"title":"PRODUCT overflow",
           "descriptions":[{"lang":"en","value":"A buffer overflow."}],
           "affected":[{"vendor":"acme","product":"PRODUCT","defaultStatus":"unaffected",
             "versions":[{"version":"0","lessThan":"LESS","status":"affected","versionType":"semver"}]}],
           "metrics":[{"cvssV3_1":{"baseScore":SCORE,"baseSeverity":"CRITICAL","vectorString":"CVSS:3.1/AV:N/AC:L/PR:N/UI:N/S:U/C:H/I:H/A:H"}}]}}}
        """.Replace("ID", id).Replace("PRODUCT", product).Replace("LESS", lessThan).Replace("SCORE", score.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Each record becomes the zip entry cves/{id}.json. The assert on result.Cves makes any record
    /// the builder drops fail inside Build, before the calling test checks anything.
    /// </summary>
    private async Task<string> Build(string name, IReadOnlySet<string>? vendorFilter, params (string Id, string Json)[] records)
    {
        var zip = Path.Combine(_Dir, name + ".zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (id, json) in records)
                using (var writer = new StreamWriter(archive.CreateEntry($"cves/{id}.json").Open()))
                    writer.Write(json);

        // Every build in a test rewrites the same KEV file, which lists CVE-2024-0001 for acme
        // widget, so any database holding that CVE marks it as KEV.
        var kev = Path.Combine(_Dir, "kev.json");
        File.WriteAllText(kev, """
            {"catalogVersion":"2024.01.02","dateReleased":"2024-01-02T00:00:00Z","vulnerabilities":[
             {"cveID":"CVE-2024-0001","vendorProject":"acme","product":"widget","dateAdded":"2024-01-02","knownRansomwareCampaignUse":"Unknown"}]}
            """);

        var result = await new CveDbBuilder(new CveDbBuildOptions { OutputPath = Path.Combine(_Dir, name + ".db"), CveListZip = zip, KevFile = kev, VendorFilter = vendorFilter }).BuildAsync();
        Assert.Equal(records.Length, result.Cves);
        return result.Path;
    }

    /// <summary>
    /// Puts the version into the CPE as well, so Widget("1.5") carries
    /// cpe:2.3:a:acme:widget:1.5:*:*:*:*:*:*:*.
    /// </summary>
    private static SoftwareComponent Widget(string version)
        => new() { Name = "Acme Widget", Publisher = "Acme", Version = version, Cpe = $"cpe:2.3:a:acme:widget:{version}:*:*:*:*:*:*:*" };

    [Fact]
    public async Task BuiltDatabaseMatchesProgramsInsideTheRangeAndAssessesThem()
    {
        var db = await Build("cve", null, ("CVE-2024-0001", Record("CVE-2024-0001", "widget", "2.0", 9.8)));

        using var matcher = CveMatcher.Open(db);
        // Version 1.5 lies inside the range from 0 to below 2.0, so exactly one hit is expected,
        // and it is flagged Kev from the KEV file.
        var hit = Assert.Single(matcher.Match(Widget("1.5")));
        Assert.Equal("CVE-2024-0001", hit.CveId);
        Assert.True(hit.Kev);
        // Version 2.1 is at or above lessThan 2.0. Weaker hits are still allowed, but none may be
        // Certain.
        Assert.DoesNotContain(matcher.Match(Widget("2.1")), h => h.Confidence == MatchConfidence.Certain);

        // TryRead is nullable, and the ! relies on the database just built being readable. Of the
        // two subjects, only key 1 is expected in report.Programs, and the 9.8 score gives the
        // report the Critical status.
        var report = SecurityAssessor.Assess(matcher, CveDatabaseInfo.TryRead(db)!,
            [new AssessmentSubject { Key = 1, Program = Widget("1.5") }, new AssessmentSubject { Key = 2, Program = Widget("2.1") }],
            operatingSystem: null, librariesPending: false, DateTimeOffset.UtcNow);
        Assert.Equal(2, report.ProgramsChecked);
        Assert.Equal(1, Assert.Single(report.Programs).Key);
        Assert.Equal(SecurityStatus.Critical, report.Status);
    }

    [Fact]
    public async Task RecordsWithAnExactVersionThenAnUpperBoundOrAnUnscoredMetricAreBuiltAndMatched()
    {
        // CVE-2024-0002 replaces version 0 with lessThan x by the single string =6.5.0,<=6.5.5.
        // CVE-2024-0003 turns "baseScore":5, which is how 5.0 is written, into null. Build asserts
        // that both records are counted.
        var db = await Build("forms", null,
            ("CVE-2024-0002", Record("CVE-2024-0002", "widget", "x", 5.0).Replace("\"version\":\"0\",\"lessThan\":\"x\"", "\"version\":\"=6.5.0,<=6.5.5\"")),
            ("CVE-2024-0003", Record("CVE-2024-0003", "widget", "7.0", 5.0).Replace("\"baseScore\":5", "\"baseScore\":null")));

        using var matcher = CveMatcher.Open(db);
        // 6.5.3 lies between 6.5.0 and 6.5.5, so the rewritten version string has to yield a
        // Certain hit.
        Assert.Contains(matcher.Match(Widget("6.5.3")), h => h.CveId == "CVE-2024-0002" && h.Confidence == MatchConfidence.Certain);
    }

    [Fact]
    public async Task DeltaBringsTheOldDatabaseToTheNewOne()
    {
        var old = await Build("old", null, ("CVE-2024-0001", Record("CVE-2024-0001", "widget", "2.0", 9.8)));
        var next = await Build("new", null, ("CVE-2024-0001", Record("CVE-2024-0001", "widget", "2.0", 9.8)),
                                      ("CVE-2024-0002", Record("CVE-2024-0002", "widget", "3.0", 5.0)));

        var delta = Path.Combine(_Dir, "delta.db");
        // The fingerprints of the new and old databases differ only in CVE-2024-0002, so the delta
        // reports one changed record.
        var summary = CveDelta.Write(next, CveFingerprints.Compute(next), CveFingerprints.Compute(old), "1.0.0.1", "1.0.0.2", delta);
        Assert.Equal(1, summary.Changed);

        CveDelta.Apply(old, delta, "1.0.0.1", "1.0.0.2");

        using var matcher = CveMatcher.Open(old);
        // After the delta, 1.5 is below both 2.0 and 3.0, so both CVEs match. They are sorted
        // because the hit order is not part of the check.
        Assert.Equal(["CVE-2024-0001", "CVE-2024-0002"], matcher.Match(Widget("1.5")).Select(h => h.CveId).Order());
    }

    [Fact]
    public async Task DefaultUpdateOptionsKeepAMappedVendorsRecord()
    {
        var defaults = new CveDatabaseUpdateOptions { DatabasePath = Path.Combine(_Dir, "windows.db") };
        // The record's vendor is changed to 7-zip and built under the default update options'
        // VendorFilter. The count assert in Build shows that the filter keeps it.
        var db = await Build("windows", defaults.VendorFilter,
            ("CVE-2024-0003", Record("CVE-2024-0003", "7-zip", "24.0", 7.8).Replace("\"vendor\":\"acme\"", "\"vendor\":\"7-zip\"")));

        using var matcher = CveMatcher.Open(db, new MappingResolver(ProductMappingTable.Default));
        // The program has no CPE. The matcher is given a MappingResolver over
        // ProductMappingTable.Default to link this name and publisher to the record.
        var program = new SoftwareComponent { Name = "7-Zip 23.01 (x64)", Publisher = "Igor Pavlov", Version = "23.01" };
        Assert.Equal("CVE-2024-0003", Assert.Single(matcher.Match(program)).CveId);
    }

    [Fact]
    public async Task FeedFromEnvironmentInstallsAPackageOnTheDomainItChecked()
    {
        var package = File.ReadAllBytes(await Build("feed", null, ("CVE-2024-0001", Record("CVE-2024-0001", "widget", "2.0", 9.8))));
        // The root key signs only the key set, and the signer key k1, listed in that set, signs
        // the manifest. K1 is valid from a day ago to 30 days ahead.
        using var root = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var keys = new FeedKeySet
        {
            Serial = 1,
            Keys = [FeedSigningKey.Create("k1", signer.ExportSubjectPublicKeyInfo(), DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30))],
        }.ToJsonBytes();
        // The Full package carries the exact byte length and the hex SHA-256 of the built
        // database, which the updater can compare with the bytes it downloads.
        var manifest = new FeedManifest
        {
            Schema = FeedPayload.CveV2, Version = "1.0.0.1", Built = DateTimeOffset.UtcNow.AddHours(-1), ValidUntil = DateTimeOffset.UtcNow.AddDays(7), KeyId = "k1",
            Full = new FeedPackage { Url = "https://cve.melsara.com/v1/cve.db", Size = package.Length, Sha256 = Convert.ToHexString(SHA256.HashData(package)), Version = "1.0.0.1" },
        }.ToJsonBytes();
        // The keys are plain file names, which FeedFiles matches against the last segment of each
        // requested URL.
        var files = new Dictionary<string, byte[]>
        {
            ["manifest.json"] = manifest, ["manifest.sig"] = FeedSignature.Sign(manifest, signer),
            ["keys.json"] = keys, ["keys.sig"] = FeedSignature.Sign(keys, root), ["cve.db"] = package,
        };
        var environment = new Dictionary<string, string>
        {
            [CveFeedUpdater.UrlVariable] = "https://cve.melsara.com/v1/manifest.json",
            [CveFeedUpdater.RootVariable] = Convert.ToBase64String(root.ExportSubjectPublicKeyInfo()),
        };

        // The updater reads its settings through a name lookup, here the dictionary's
        // GetValueOrDefault. It gets the manifest URL and the base64 SubjectPublicKeyInfo of the
        // root key.
        var options = CveFeedUpdater.FromEnvironment(environment.GetValueOrDefault, out var error);
        Assert.Null(error);
        // The with expression keeps the options read from the environment and replaces only the
        // HTTP handler. The install path sits in a folder that does not exist yet.
        var result = await new CveFeedUpdater(Path.Combine(_Dir, "installed", "cve.db"), options! with { HttpHandler = new FeedFiles(files) }).UpdateAsync();
        Assert.True(result.Updated);
        Assert.Equal(1, result.Info!.Cves);
    }

    /// <summary>Answers every request in process with the feed file of the same name; no host is reached.</summary>
    private sealed class FeedFiles(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// The requested URL is reduced to its file name, so .../v1/cve.db returns files["cve.db"].
        /// A name missing from the dictionary throws KeyNotFoundException.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(files[Path.GetFileName(request.RequestUri!.LocalPath)]) });
    }
}
