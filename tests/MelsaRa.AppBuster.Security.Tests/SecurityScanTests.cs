/*
 * Builds a small CVE database from a generated zip of two CVE records and an empty known-exploited
 * list. The scan chain then runs over hand-made packages, and the resulting overview model is
 * checked. Dispose clears the SQLite connection pools first, since pooled connections can keep the
 * database file open and make the folder delete fail.
 */
using System.IO.Compression;
using MelsaRa.AppBuster.CveDb.Assessment;
using MelsaRa.AppBuster.CveDb.Import;
using MelsaRa.AppBuster.CveDb.Matching;
using MelsaRa.AppBuster.CveDb.Updating;
using MelsaRa.AppBuster.LibEngine.App;

namespace MelsaRa.AppBuster.Security.Tests;

public sealed class SecurityScanTests : IDisposable
{
    private readonly string _Dir = Directory.CreateTempSubdirectory("security-test").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_Dir, recursive: true);
    }

    /// <summary>
    /// Database fills one JSON template per CVE into cves/&lt;id&gt;.json. Each record marks
    /// versions from 0 up to but not including 24.0 as affected, with a 9.8 critical score.
    /// </summary>
    private async Task<string> Database()
    {
        var zip = Path.Combine(_Dir, "cves.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (id, vendor, product) in new[] { ("CVE-2024-0001", "7-zip", "7-zip"), ("CVE-2024-0002", "acme", "widget") })
                using (var writer = new StreamWriter(archive.CreateEntry($"cves/{id}.json").Open()))
                    writer.Write("""
                        {"cveMetadata":{"cveId":"ID","state":"PUBLISHED","datePublished":"2024-01-01T00:00:00Z"},
                         "containers":{"cna":{"providerMetadata":{"shortName":"mitre"},"title":"overflow",
                           "descriptions":[{"lang":"en","value":"A buffer overflow."}],
                           "affected":[{"vendor":"VENDOR","product":"PRODUCT","defaultStatus":"unaffected",
                             "versions":[{"version":"0","lessThan":"24.0","status":"affected","versionType":"semver"}]}],
                           "metrics":[{"cvssV3_1":{"baseScore":9.8,"baseSeverity":"CRITICAL","vectorString":"CVSS:3.1/AV:N/AC:L/PR:N/UI:N/S:U/C:H/I:H/A:H"}}]}}}
                        """.Replace("ID", id).Replace("VENDOR", vendor).Replace("PRODUCT", product));
        var kev = Path.Combine(_Dir, "kev.json");
        // The known-exploited list is empty, so no finding is marked as exploited.
        File.WriteAllText(kev, """{"catalogVersion":"1","dateReleased":"2024-01-02T00:00:00Z","vulnerabilities":[]}""");
        // BuildAsync returns a result whose Path is the built database file.
        return (await new CveDbBuilder(new CveDbBuildOptions { OutputPath = Path.Combine(_Dir, "cve.db"), CveListZip = zip, KevFile = kev }).BuildAsync()).Path;
    }

    private static SecurityOverviewModel Scan(string db, params AppPackage[] apps)
    {
        // The scan's own chain: programs of interest, their subjects, the assessment, then the rows.
        using var matcher = CveMatcher.Open(db, new MappingResolver(ProductMappingTable.Default));
        var programs = SecurityScanService.Programs(apps);
        var report = SecurityAssessor.Assess(matcher, CveDatabaseInfo.TryRead(db)!,
            programs.Select(p => SecurityScanService.Subject(p.App, p.Item, null)), null, librariesPending: false, DateTimeOffset.UtcNow);
        // A Ready state with no scan in progress selects the report view.
        return SecurityOverviewModel.From(SecurityScanState.Ready, report, scanInProgress: false, wingetUsable: false, DateTimeOffset.UtcNow);
    }

    private static AppPackage App(string name, string version) => new()
    {
        DisplayName = name, Fullname = "HKLM\\" + name, Publisher = "Acme", VersionText = version, ComponentType = ComponentType.DesktopApp,
    };

    [Fact]
    public async Task ScanGivesRowsAndLevels()
    {
        // 7-Zip is in the mapping table, so its identity is certain; a fixed version is not affected.
        var model = Scan(await Database(), App("7-Zip 23.01 (x64)", "23.01"), App("7-Zip Tools", "25.0"), App("Notepad Plus", "1.0"));

        Assert.Equal(OverviewView.Report, model.View);
        var row = Assert.Single(model.Programs);
        Assert.Equal("7-Zip 23.01 (x64)", row.Name);
        Assert.Equal(SeverityLevel.Critical, row.Level);
        Assert.Equal(SecurityStatus.Critical, model.Status);
        Assert.Equal(SeverityLevel.Critical, Assert.Single(model.Levels).Level);
        Assert.Equal("1", model.AffectedValue);
    }

    [Fact]
    public async Task ProgramTheDatabaseCannotPlaceIsUncertain()
    {
        // Known only by a guess from its name, the program's hit is not certain.
        var model = Scan(await Database(), App("Acme Widget", "1.5"));

        Assert.Empty(model.Programs);
        Assert.Equal("Acme Widget", Assert.Single(model.Uncertain).Name);
    }
}
