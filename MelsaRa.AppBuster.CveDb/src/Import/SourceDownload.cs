/*
 * Reads the EPSS score file, plain or gzip-compressed, into a map from CVE id to score and
 * percentile, with the model version and score date taken from its comment lines. It also fetches
 * the bulk source files over one shared HttpClient. FindLatestCveListAsync asks the release API
 * for the newest CVE list release and picks its full-export asset, whose URL, size and tag can
 * then be passed to DownloadAsync, which also takes the fixed KEV and EPSS addresses. Each
 * download is written to a .part file and moved over its target only after the whole body is on
 * disk, so an interrupted run leaves the previous file in place.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace MelsaRa.AppBuster.CveDb.Import;

/// <summary>The EPSS scores of one database build. They identify themselves through their file header.</summary>
public sealed record EpssScores(string? ModelVersion, string? ScoreDate, IReadOnlyDictionary<string, (double Epss, double Percentile)> Scores)
{
    /// <summary>Reads the public EPSS csv or its gzip form. Comment lines of the file carry model version and score date.</summary>
    public static EpssScores Read(Stream stream)
    {
        // Only a seekable stream is checked for gzip, because the two probe bytes must be put
        // back; a gzip stream that cannot seek is read as text.
        if (stream.CanSeek)
        {
            var first = stream.ReadByte();
            var second = stream.ReadByte();
            // Steps back by exactly the bytes read: 0 at end of stream, 1 if only one byte
            // existed, otherwise 2.
            stream.Seek(-(first < 0 ? 0 : second < 0 ? 1 : 2), SeekOrigin.Current);
            // 0x1F 0x8B is the gzip magic number.
            if (first == 0x1F && second == 0x8B)
            {
                // The public score set comes gzip-compressed, its name still claims csv.
                stream = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress, leaveOpen: true);
            }
        }
        string? model = null, scoreDate = null;
        var scores = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase);
        using var lines = new StreamReader(stream);
        string? line;
        while ((line = lines.ReadLine()) is not null)
        {
            if (line.StartsWith('#'))
            {
                // Comment lines hold comma-separated key:value pairs, so
                // "#model_version:X,score_date:Y" sets model to "X" and scoreDate to "Y". A part
                // with no colon or an empty key is skipped, and a later comment line overwrites an
                // earlier value.
                foreach (var part in line.TrimStart('#').Split(','))
                {
                    var colon = part.IndexOf(':');
                    if (colon <= 0) continue;
                    var key = part[..colon].Trim();
                    var value = part[(colon + 1)..].Trim();
                    if (key == "model_version") model = value;
                    else if (key == "score_date") scoreDate = value;
                }
                continue;
            }
            var fields = line.Split(',');
            // The column header row is dropped without error, and so is any row whose first field
            // lacks the CVE- prefix or whose two numbers fail to parse under the invariant
            // culture.
            if (fields.Length >= 3 && fields[0].StartsWith("CVE-", StringComparison.OrdinalIgnoreCase) &&
                double.TryParse(fields[1], global::System.Globalization.NumberStyles.Float,
                    global::System.Globalization.CultureInfo.InvariantCulture, out var epss) &&
                double.TryParse(fields[2], global::System.Globalization.NumberStyles.Float,
                    global::System.Globalization.CultureInfo.InvariantCulture, out var percentile))
            {
                // Ids are stored trimmed and upper-case in a case-insensitive map, and a repeated
                // id keeps its last row.
                scores[fields[0].Trim().ToUpperInvariant()] = (epss, percentile);
            }
        }
        return new EpssScores(model, scoreDate, scores);
    }
}

/// <summary>One downloaded source file with its public source and, for cvelistV5, its release tag.</summary>
public sealed record DownloadedSource(string Path, string Url, long Bytes, string? Release = null);

/// <summary>
/// Downloads the three bulk data sources. Each file streams into a .part file first and replaces its target
/// only once it is complete.
/// </summary>
public sealed class SourceDownloader : IDisposable
{
    /// <summary>cvelistV5 publishes the complete current snapshot as a release asset, never as a fixed URL.</summary>
    public const string CveListLatestReleaseApi = "https://api.github.com/repos/CVEProject/cvelistV5/releases/latest";
    /// <summary>The CISA KEV catalog, always current under this fixed URL.</summary>
    public const string KevUrl = "https://raw.githubusercontent.com/cisagov/kev-data/main/known_exploited_vulnerabilities.json";
    /// <summary>The current EPSS score set: a dated snapshot csv, gzip-compressed behind that name.</summary>
    public const string EpssUrl = "https://epss.empiricalsecurity.com/epss_scores-current.csv.gz";

    /// <summary>
    /// Every request of this instance uses this client, so the timeout and User-Agent set in the
    /// constructor apply to all of them.
    /// </summary>
    private readonly HttpClient _Http;

    /// <summary>The handler is injectable so tests can serve the files without the network.</summary>
    public SourceDownloader(HttpMessageHandler? handler = null)
    {
        _Http = handler is null ? new HttpClient() : new HttpClient(handler);
        _Http.Timeout = TimeSpan.FromMinutes(30);
        // The release API rejects requests that have no User-Agent header.
        _Http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("AppBuster-cve-db", "1.0"));
    }

    /// <summary>The newest cvelistV5 export: its release tag and the address of its full-snapshot asset.</summary>
    public async Task<(string Release, string Url, long Bytes)> FindLatestCveListAsync(CancellationToken cancellation = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, CveListLatestReleaseApi);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        using var response = await _Http.SendAsync(request, cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false), default);
        var release = doc.RootElement.GetProperty("tag_name").GetString() ?? "?";
        foreach (var asset in doc.RootElement.GetProperty("assets").EnumerateArray())
        {
            var name = asset.GetProperty("name").GetString();
            // The first asset with the full-export suffix wins; GetProperty throws
            // KeyNotFoundException if a read field is missing.
            if (name is not null && name.EndsWith("_all_CVEs_at_midnight.zip.zip", StringComparison.OrdinalIgnoreCase))
            {
                return (release, asset.GetProperty("browser_download_url").GetString()!, asset.GetProperty("size").GetInt64());
            }
        }
        throw new InvalidDataException($"The cvelistV5 release {release} has no full export (…_all_CVEs_at_midnight.zip.zip).");
    }

    /// <summary>Streams <paramref name="url"/> into <paramref name="path"/>; progress reports downloaded bytes. <paramref name="reportEveryBytes"/> picks the report granularity, every 50 MiB by default.</summary>
    public async Task<DownloadedSource> DownloadAsync(string url, string path, IProgress<long>? progress = null, string? release = null, CancellationToken cancellation = default, long reportEveryBytes = 50 * 1024 * 1024)
    {
        // GetFullPath resolves a bare file name against the current directory, so a directory name
        // exists to create.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        var temp = path + ".part";
        // ResponseHeadersRead returns once the headers arrive, so the body streams to disk in 1
        // MiB chunks instead of being buffered in memory.
        using (var response = await _Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
            await using var target = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true);
            var buffer = new byte[1024 * 1024];
            long total = 0, reported = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
                total += read;
                // With the 50 MiB default, a report fires at the first chunk that puts total at
                // least 50 MiB past the last report, so short reads can push reported values past
                // each multiple.
                if (total - reported >= reportEveryBytes)
                {
                    progress?.Report(total);
                    reported = total;
                }
            }
        }
        // Runs only after the using block has closed the FileShare.None handle. A failure or
        // cancellation before this point leaves the old target untouched.
        File.Move(temp, path, overwrite: true);
        var bytes = new FileInfo(path).Length;
        // A final report with the file size always follows, even when the body stayed under one
        // report step.
        progress?.Report(bytes);
        return new DownloadedSource(path, url, bytes, release);
    }

    /// <inheritdoc />
    public void Dispose() => _Http.Dispose();
}
