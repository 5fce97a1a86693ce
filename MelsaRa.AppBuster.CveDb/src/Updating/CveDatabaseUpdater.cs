using System.IO.Compression;
using System.Net.Http;
using Microsoft.Data.Sqlite;
using MelsaRa.AppBuster.CveDb.Import;

namespace MelsaRa.AppBuster.CveDb.Updating;

/// <summary>Where an update is in a run.</summary>
public enum CveDatabaseUpdateStage
{
    /// <summary>Looking up which CVE List release to work from.</summary>
    FindingRelease,

    /// <summary>Downloading the CVE List ZIP.</summary>
    DownloadingCveList,

    /// <summary>Downloading the CISA KEV file.</summary>
    DownloadingKev,

    /// <summary>Downloading the EPSS score file.</summary>
    DownloadingEpss,

    /// <summary>Downloading a prepared database instead of building one.</summary>
    DownloadingDatabase,

    /// <summary>Parsing the records and loading the database.</summary>
    Parsing,

    /// <summary>Building the index.</summary>
    Indexing,

    /// <summary>Checking that the downloaded database is one the analysis trusts.</summary>
    Verifying,

    /// <summary>Finished.</summary>
    Done,
}

/// <summary>
/// Progress report. <see cref="Bytes"/> and <see cref="TotalBytes"/> are zero when the size of
/// a stage is not known in advance.
/// </summary>
public sealed record CveDatabaseUpdateProgress(
    CveDatabaseUpdateStage Stage, long Bytes = 0, long TotalBytes = 0, long Records = 0, string Version = null);

/// <summary>
/// One update of the local CVE database. A prepared database may be downloaded from a location
/// given here; that location is not treated as trustworthy, so what lands on disk is checked to be
/// a readable CVE database before it replaces the current one.
/// </summary>
public sealed record CveDatabaseUpdateOptions
{
    /// <summary>Where the database is written.</summary>
    public required string DatabasePath { get; init; }

    /// <summary>
    /// Download this prepared database in place of building one from the sources.
    /// </summary>
    public string PreparedDatabaseUrl { get; init; }

    /// <summary>
    /// Keep only advisories naming one of these products or vendors. <c>null</c> keeps the
    /// complete database.
    /// </summary>
    public IReadOnlySet<string> VendorFilter { get; init; } = VendorFilters.Windows;

    /// <summary>Recorded in the database identifying which supply-chain filter applies.</summary>
    public string VendorFilterName { get; init; } = "windows-vendors";

    /// <summary>Download and build directory. Created when it does not exist; defaults to a
    /// fresh temporary directory removed when the update completes.</summary>
    public string WorkDirectory { get; init; }

    /// <summary>Recorded in the database's <c>tool</c> field.</summary>
    public string ToolVersion { get; init; }

    /// <summary>HTTP handler used for the downloads; tests substitute their own.</summary>
    public HttpMessageHandler HttpHandler { get; init; }
}

/// <summary>
/// Brings the local CVE database up to date, either by downloading a prepared database or by
/// building one from the CVE List, KEV and EPSS sources.
/// </summary>
public sealed class CveDatabaseUpdater
{
    private const long ReportEvery = 2L * 1024 * 1024;

    private readonly CveDatabaseUpdateOptions _Options;

    /// <summary>Creates an updater for the given run.</summary>
    public CveDatabaseUpdater(CveDatabaseUpdateOptions options) => _Options = options;

    /// <summary>
    /// Runs the update and returns what is on disk afterwards. Progress is reported per stage.
    /// </summary>
    /// <exception cref="HttpRequestException">A download failed.</exception>
    public async Task<CveDatabaseInfo> UpdateAsync(
        IProgress<CveDatabaseUpdateProgress> progress = null, CancellationToken cancellation = default)
    {
        string target = Path.GetFullPath(_Options.DatabasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        bool ownWorkDir = string.IsNullOrEmpty(_Options.WorkDirectory);
        string workDir = ownWorkDir
            ? Path.Combine(Path.GetTempPath(), "ooapb-cve-" + Guid.NewGuid().ToString("N"))
            : Path.GetFullPath(_Options.WorkDirectory);
        Directory.CreateDirectory(workDir);
        try
        {
            using var downloader = new SourceDownloader(_Options.HttpHandler);
            if (!string.IsNullOrWhiteSpace(_Options.PreparedDatabaseUrl))
            {
                await DownloadPreparedAsync(downloader, target, workDir, progress, cancellation)
                    .ConfigureAwait(false);
            }
            else
            {
                await BuildLocallyAsync(downloader, target, workDir, progress, cancellation)
                    .ConfigureAwait(false);
            }
            progress?.Report(new CveDatabaseUpdateProgress(CveDatabaseUpdateStage.Done));
            return CveDatabaseInfo.TryRead(target)
                ?? throw new InvalidDataException($"{target} could not be read after the update.");
        }
        finally
        {
            if (ownWorkDir)
            {
                try
                {
                    Directory.Delete(workDir, recursive: true);
                }
                catch (IOException)
                {
                    // The temporary directory is left behind rather than failing the update.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    private async Task BuildLocallyAsync(
        SourceDownloader downloader, string target, string workDir,
        IProgress<CveDatabaseUpdateProgress> progress, CancellationToken cancellation)
    {
        progress?.Report(new CveDatabaseUpdateProgress(CveDatabaseUpdateStage.FindingRelease));
        (string release, string url, long size) = await downloader.FindLatestCveListAsync(cancellation)
            .ConfigureAwait(false);

        string cveZip = (await downloader.DownloadAsync(
            url,
            Path.Combine(workDir, Path.GetFileName(new Uri(url).LocalPath)),
            Bytes(progress, CveDatabaseUpdateStage.DownloadingCveList, size),
            release, cancellation, ReportEvery).ConfigureAwait(false)).Path;
        string kev = (await downloader.DownloadAsync(
            "https://raw.githubusercontent.com/cisagov/kev-data/main/known_exploited_vulnerabilities.json",
            Path.Combine(workDir, "known_exploited_vulnerabilities.json"),
            Bytes(progress, CveDatabaseUpdateStage.DownloadingKev), null, cancellation, ReportEvery)
            .ConfigureAwait(false)).Path;
        string epss = (await downloader.DownloadAsync(
            "https://epss.empiricalsecurity.com/epss_scores-current.csv.gz",
            Path.Combine(workDir, "epss_scores-current.csv.gz"),
            Bytes(progress, CveDatabaseUpdateStage.DownloadingEpss), null, cancellation, ReportEvery)
            .ConfigureAwait(false)).Path;

        IProgress<CveDbBuildProgress> build = progress is null ? null
            : new InlineProgress<CveDbBuildProgress>(p =>
            {
                if (p.Stage != CveDbBuildStage.Done)
                {
                    progress.Report(new CveDatabaseUpdateProgress(
                        p.Stage == CveDbBuildStage.Indexing
                            ? CveDatabaseUpdateStage.Indexing
                            : CveDatabaseUpdateStage.Parsing,
                        Records: p.Count));
                }
            });
        await new CveDbBuilder(new CveDbBuildOptions
        {
            OutputPath = target,
            CveListZip = cveZip,
            CveListRelease = release,
            KevFile = kev,
            EpssFile = epss,
            VendorFilter = _Options.VendorFilter,
            VendorFilterName = _Options.VendorFilter is null ? null : _Options.VendorFilterName,
            WorkDirectory = workDir,
            ToolVersion = _Options.ToolVersion,
        }, build).BuildAsync(cancellation).ConfigureAwait(false);
    }

    private async Task DownloadPreparedAsync(
        SourceDownloader downloader, string target, string workDir,
        IProgress<CveDatabaseUpdateProgress> progress, CancellationToken cancellation)
    {
        string download = Path.Combine(workDir, "cve.db");
        await downloader.DownloadAsync(
            _Options.PreparedDatabaseUrl, download,
            Bytes(progress, CveDatabaseUpdateStage.DownloadingDatabase), null, cancellation, ReportEvery)
            .ConfigureAwait(false);

        progress?.Report(new CveDatabaseUpdateProgress(CveDatabaseUpdateStage.Verifying));
        if (CveDatabaseInfo.TryRead(download) is null)
        {
            throw new InvalidDataException(
                _Options.PreparedDatabaseUrl + " is no CVE database of schema version 1.");
        }
        // Pooled connections on the target are released before the move.
        SqliteConnection.ClearAllPools();
        cancellation.ThrowIfCancellationRequested();
        File.Move(download, target, overwrite: true);
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(target), "CVE-LICENSE.txt"),
            CveDatabase.LicenseText);
    }

    private static IProgress<long> Bytes(
        IProgress<CveDatabaseUpdateProgress> progress, CveDatabaseUpdateStage stage, long total = 0)
    {
        if (progress is null)
        {
            return null;
        }
        // Stage start without a transferred value: only the total is known.
        progress.Report(new CveDatabaseUpdateProgress(stage, 0, total));
        return new InlineProgress<long>(b => progress.Report(new CveDatabaseUpdateProgress(stage, b, total)));
    }

    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        private readonly Action<T> _Report = report;

        public void Report(T value) => _Report(value);
    }
}
