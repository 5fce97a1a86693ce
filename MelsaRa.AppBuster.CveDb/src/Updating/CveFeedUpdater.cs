/*
 * Updates a local CVE database file from a signed feed and records what was installed in a JSON
 * state file next to it. FromEnvironment builds the options from two environment variables.
 * UpdateAsync loads the state, asks the feed client whether the manifest changed, and then does
 * one of three things: it only refreshes the stored expiry, applies a patch from the installed
 * version, or installs the full database. InstallAsync downloads into sibling files, checks row
 * counts against the manifest, and only then moves the result over the database, while its finally
 * block removes leftovers. The state is saved only after an install or a freshness refresh
 * succeeds, and ReadStatus reads that state without any network.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MelsaRa.AppBuster.Feed;

namespace MelsaRa.AppBuster.CveDb.Updating;

/// <summary>
/// Updates the CVE database (<c>cve.db</c> + <c>cve.db.report.json</c>) on the signed,
/// delta-capable feed: the <c>cve</c> channel. It sits next to the built-in rule feed and the
/// NuGet catalogue - same manifest format, its own URL and root key.
/// </summary>
/// <remarks>
/// The feed offers the full database and patch series over previous versions. Trust chain:
/// <c>release.json</c> (signed, key pinned in the consuming application) names
/// <c>manifest.json</c>; the manifest names the artifacts and how to build the database.
/// Verification is fail-closed: downloads the pinned key set does not verify are rejected,
/// nothing on disk is changed.
/// </remarks>
public sealed class CveFeedUpdater
{
    /// <summary>Suffix of the state file next to the database (<c>cve.db.feed.json</c>).</summary>
    public const string StateSuffix = ".feed.json";

    /// <summary>
    /// FromEnvironment needs both variables: if either one is missing or whitespace, it returns
    /// null without an error.
    /// </summary>
    public const string UrlVariable = "OO_CVE_FEED";
    public const string RootVariable = "OO_CVE_FEED_ROOT";

    private readonly string databasePath;
    private readonly CveFeedOptions options;

    /// <summary>
    /// The path is stored as given and is only resolved to a full path inside UpdateAsync and
    /// ReadStatus.
    /// </summary>
    public CveFeedUpdater(string databasePath, CveFeedOptions options)
    {
        this.databasePath = databasePath;
        this.options = options;
    }

    /// <summary>
    /// Installed version of the database on disk: null if there is no database or it was not
    /// put there by the feed updater. No network, no trust decision - what the audit section
    /// and the json report state.
    /// </summary>
    public static CveFeedStatus? ReadStatus(string databasePath)
    {
        // The state file name is built from the full path, so relative and absolute spellings of
        // the same database find the same state file.
        var statePath = Path.GetFullPath(databasePath) + StateSuffix;
        if (!File.Exists(statePath)) return null;

        var state = CveFeedState.Load(statePath);
        // A state file without a DataVersion gives null, as does an unreadable state file, because
        // Load returns a fresh default state for it.
        return state.DataVersion is null ? null : new CveFeedStatus(state.DataVersion, state.ValidUntil);
    }

    /// <summary>
    /// <see cref="CveFeedOptions"/> from the environment: <c>OO_CVE_FEED</c> the manifest
    /// address, <c>OO_CVE_FEED_ROOT</c> the root key or a file with it (same keys as the rule
    /// feed). If neither is set, there is no online update - null, no network at all.
    /// </summary>
    /// <remarks>Addresses outside the allowed feed domain are rejected.</remarks>
    public static CveFeedOptions? FromEnvironment(Func<string, string?> environment, out string? error)
    {
        error = null;

        var url = environment(UrlVariable);
        var root = environment(RootVariable);
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(root))
            return null;

        // The URL is trimmed before parsing, and anything that is not absolute or fails the domain
        // check sets error and returns null instead of throwing.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || !FeedSource.IsAllowed(uri.ToString(), "melsara.com"))
        {
            error = UrlVariable + " is not an HTTPS address on melsara.com.";
            return null;
        }

        try
        {
            // The root value is read as a file path when a file by that trimmed name exists;
            // otherwise the untrimmed value itself is parsed as the key text.
            var text = File.Exists(root.Trim()) ? File.ReadAllText(root.Trim()) : root;
            return new CveFeedOptions
            {
                ManifestUrl = uri,
                RootPublicKey = FeedSignature.ParsePublicKey(text),
                AllowedDomain = "melsara.com",
            };
        }
        catch (Exception exception) when (
            exception is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
        {
            // Key parsing and file read failures are reported through error, so callers get null
            // plus a message rather than an exception.
            error = $"{RootVariable}: {exception.Message}";
            return null;
        }
    }

    public async Task<CveFeedUpdateResult> UpdateAsync(
        IProgress<CveDatabaseUpdateProgress>? progress = null,
        CancellationToken cancellation = default)
    {
        var target = Path.GetFullPath(databasePath);
        var folder = Path.GetDirectoryName(target)!;
        // Creating the folder lets the state file and the download siblings be written on a first
        // run with no database yet.
        Directory.CreateDirectory(folder);
        var statePath = target + StateSuffix;

        var state = CveFeedState.Load(statePath);
        var current = CveDatabaseInfo.TryRead(target);
        // Without a readable database there is nothing to patch from, so the stored version is
        // dropped and the first check is sent without an ETag. KeySetSerial is kept, so a key set
        // seen earlier still counts.
        if (current is null)
            state = state with { DataVersion = null, ETag = null };

        // A stored version string that does not parse becomes null here, which later rules out the
        // patch path and forces a full install.
        var trust = new FeedTrustState
        {
            KeySetSerial = state.KeySetSerial,
            DataVersion = Version.TryParse(state.DataVersion, out var v) ? v : null,
        };

        using var client = new FeedClient(new FeedClientOptions
        {
            ManifestUrl = options.ManifestUrl,
            Verification = new FeedVerifierOptions
            {
                RootPublicKey = options.RootPublicKey,
                Schema = FeedPayload.CveV2,
                AllowedDomain = options.AllowedDomain,
                Clock = options.Clock,
            },
            HttpHandler = options.HttpHandler,
        });

        progress?.Report(new CveDatabaseUpdateProgress(CveDatabaseUpdateStage.FindingRelease, 0, 0, 0, null));

        var check = await client.CheckAsync(trust, state.ETag, cancellation).ConfigureAwait(false);
        // Nothing is written in this case: the state file, including its ETag and expiry, stays as
        // it was.
        if (check.NotModified && current is not null)
        {
            progress?.Report(new CveDatabaseUpdateProgress(CveDatabaseUpdateStage.Done, 0, 0, 0, null));
            return new CveFeedUpdateResult
            {
                Info = current, Updated = false, Version = state.DataVersion, ValidUntil = state.ValidUntil,
            };
        }

        if (check.NotModified)
            // No database on disk - fetch again without the cached ETag.
            check = await client.CheckAsync(trust, etag: null, cancellation).ConfigureAwait(false);

        var feed = check.Feed;
        var manifest = feed.Manifest;
        // The key set already checked may rotate - carry that over into the state of the
        // artifact that is finally installed.
        state = state with { KeySetSerial = feed.NextState(trust).KeySetSerial };

        // Same version and still covered: only remember the freshness. This is what lets the
        // client notice without opening the database whether it is still current.
        if (!feed.IsNewer && current is not null)
        {
            // The key-set serial picked up above and the new ETag are saved together with the
            // refreshed expiry, while DataVersion stays unchanged.
            state = state with { ValidUntil = manifest.ValidUntil };
            state.Save(statePath, check.ETag);

            progress?.Report(new CveDatabaseUpdateProgress(CveDatabaseUpdateStage.Done, 0, 0, 0, null));
            return new CveFeedUpdateResult
            {
                Info = current, Updated = false, Version = state.DataVersion, ValidUntil = manifest.ValidUntil,
            };
        }

        // The patch series 'from the installed version' - a version without a patch on the
        // server falls back to the full database, not to an error.
        string? deltaError = null;
        // A patch is tried only when a database exists, the stored version parses, and the
        // manifest lists a delta from exactly that version.
        if (current is not null && trust.DataVersion is { } local && manifest.FindDelta(local) is { } delta)
        {
            try
            {
                // The state is saved only after InstallAsync returns, so a failed patch leaves the
                // version and ETag of the previous run on disk.
                var patched = await InstallAsync(client, manifest, delta, target, local, progress, cancellation).ConfigureAwait(false);
                state = state with { DataVersion = manifest.Version, ValidUntil = manifest.ValidUntil };
                state.Save(statePath, check.ETag);

                progress?.Report(new CveDatabaseUpdateProgress(CveDatabaseUpdateStage.Done, 0, 0, 0, null));
                return new CveFeedUpdateResult
                {
                    Info = patched,
                    Updated = true,
                    Version = manifest.Version,
                    ValidUntil = manifest.ValidUntil,
                    FromDelta = true,
                };
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A patch that does not fit the installed version and local corruption look
                // the same from here: the full database follows regardless.
                deltaError = exception.Message;
            }
        }

        // If the full install throws, the exception propagates, no state is saved, and the message
        // of an earlier patch failure is not returned.
        var installed = await InstallAsync(client, manifest, manifest.Full, target, null, progress, cancellation).ConfigureAwait(false);

        state = state with { DataVersion = manifest.Version, ValidUntil = manifest.ValidUntil };
        state.Save(statePath, check.ETag);

        progress?.Report(new CveDatabaseUpdateProgress(CveDatabaseUpdateStage.Done, 0, 0, 0, null));
        return new CveFeedUpdateResult
        {
            Info = installed,
            Updated = true,
            Version = manifest.Version,
            ValidUntil = manifest.ValidUntil,
            DeltaError = deltaError,
        };
    }

    /// <summary>
    /// Fetch (and verify) the artifact, apply the patch if there is one, then move it to its
    /// place under the database name. Anything that goes wrong leaves the database on disk
    /// exactly as it was.
    /// </summary>
    private static async Task<CveDatabaseInfo> InstallAsync(
        FeedClient client, FeedManifest manifest, FeedPackage package, string target, Version? applyDeltaTo,
        IProgress<CveDatabaseUpdateProgress>? progress, CancellationToken cancellation)
    {
        var folder = Path.GetDirectoryName(target)!;
        // The download lands next to the database under its final name - it already is the
        // file to be installed whenever there is no patch to apply.
        var download = Path.Combine(folder, Path.GetFileName(target) + (applyDeltaTo is null ? ".new" : ".delta"));
        // For a full install, download and work are the same path: cve.db.new is read and moved
        // directly. For a patch, cve.db.delta is downloaded and applied to a copy in cve.db.new.
        var work = Path.Combine(folder, Path.GetFileName(target) + ".new");

        try
        {
            progress?.Report(new CveDatabaseUpdateProgress(
                CveDatabaseUpdateStage.DownloadingDatabase, 0, package.Size, 0, manifest.Version));

            // The wrapper turns byte counts from the download into progress reports against the
            // package size.
            IProgress<long>? bytes = progress is null
                ? null
                : new InlineProgress<long>(b => progress.Report(new CveDatabaseUpdateProgress(
                    CveDatabaseUpdateStage.DownloadingDatabase, b, package.Size, 0, manifest.Version)));

            await client.DownloadAsync(package, download, bytes, cancellation).ConfigureAwait(false);

            progress?.Report(new CveDatabaseUpdateProgress(CveDatabaseUpdateStage.Verifying, 0, 0, 0, null));

            if (applyDeltaTo is not null)
            {
                // The patch writes into a copy of the current database - a rejected patch
                // leaves cve.db itself untouched.
                SqliteConnection.ClearAllPools();
                // The copy overwrites any cve.db.new left from an earlier run, so the patch always
                // starts from the current database.
                File.Copy(target, work, overwrite: true);
                CveDelta.Apply(work, download, applyDeltaTo.ToString(), manifest.Version);
                SqliteConnection.ClearAllPools();
            }

            // Because the caller catches failures from a patch attempt, this exception leads to a
            // full install there; from a full install, it reaches the caller of UpdateAsync.
            var info = CveDatabaseInfo.TryRead(work)
                ?? throw new InvalidDataException($"{package.Url} gives no CVE database of schema version 1.");

            // Only counts the manifest lists are compared: a manifest without a kev entry accepts
            // any kev count.
            CheckCount(manifest, "cve", info.Cves);
            CheckCount(manifest, "kev", info.KevCves);

            // When the manifest counts the content tables of the build, a table missing or
            // emptied by the patch fails here - not only a divergence of cve or kev. A feed
            // without these counts still passes every check above.
            if (CveDelta.CountedTables.Any(t => manifest.Counts.ContainsKey(CveDelta.RowCountKey(t))))
                foreach (var (table, rows) in CveDelta.CountRows(work))
                    CheckCount(manifest, table, rows);

            // A pooled connection to the old file would keep it open and block the move.
            SqliteConnection.ClearAllPools();
            // This is the last cancellation point that leaves the old database in place; after the
            // move, the new file is installed.
            cancellation.ThrowIfCancellationRequested();
            File.Move(work, target, overwrite: true);

            // CVE content is in the public domain (MITRE). NVD requires saying that the data
            // comes from there; KEV is a US government list, so the notice is due regardless.
            File.WriteAllText(Path.Combine(folder, "CVE-LICENSE.txt"), CveDatabase.LicenseText);

            // The file that actually landed.
            return CveDatabaseInfo.TryRead(target)
                ?? throw new InvalidDataException($"{target} could not be read after the update.");
        }
        finally
        {
            // Pooled connections to either file may still be open after a failure above.
            SqliteConnection.ClearAllPools();

            // For a full install, download and work name the same file, and after a successful
            // move work no longer exists. Both cases are harmless because File.Delete does not
            // throw for a missing file.
            TryDelete(download);
            TryDelete(work);
            // This is the rollback journal SQLite may leave beside the work file if a write was
            // interrupted.
            TryDelete(work + "-journal");
        }
    }

    private static void TryDelete(string path)
    {
        // Delete errors are swallowed, so a cleanup failure cannot replace the exception that is
        // already leaving InstallAsync.
        try { File.Delete(path); }
        catch (IOException) { } // cleanup only
        catch (UnauthorizedAccessException) { }
    }

    private static void CheckCount(FeedManifest manifest, string name, long actual)
    {
        // Example: a manifest count of cve = 250000 and a database with 249999 rows throws, while
        // a name missing from Counts passes.
        if (manifest.Counts.TryGetValue(name, out var expected) && expected != actual)
            throw new InvalidDataException($"The database has {actual} {name} entries, the signed manifest says {expected}.");
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, the callback runs synchronously on the reporting thread and is not
    /// posted to a captured synchronization context.
    /// </summary>
    private sealed class InlineProgress<T> : IProgress<T>
    {
        private readonly Action<T> report;

        public InlineProgress(Action<T> report) => this.report = report;
        public void Report(T value) => report(value);
    }
}

/// <summary>Version and freshness of the database currently on disk.</summary>
public sealed record CveFeedStatus(string Version, DateTimeOffset? ValidUntil)
{
    /// <summary>
    /// Expired: the signed <c>valid-until</c> lies at or before <paramref name="now"/>. The
    /// signed value means that even a network supplier who withholds new versions cannot
    /// conceal 'this is old'.
    /// </summary>
    public bool IsExpired(DateTimeOffset now)
        => ValidUntil is { } until && until <= now;
}

/// <summary>Source-generated JSON type info of the state file.</summary>
[System.Text.Json.Serialization.JsonSerializable(typeof(CveFeedState))]
internal sealed partial class CveFeedStateJson : System.Text.Json.Serialization.JsonSerializerContext
{
}

/// <summary>
/// State of the feed updater next to the database: which key set it has seen, which version
/// of the database is installed, and the ETag of the last manifest.
/// </summary>
internal sealed record CveFeedState
{
    /// <summary>
    /// In a fresh default state this is 0 and the other fields are null.
    /// </summary>
    public long KeySetSerial { get; init; }
    public string? DataVersion { get; init; }
    public DateTimeOffset? ValidUntil { get; init; }
    public string? ETag { get; init; }

    public static CveFeedState Load(string path)
    {
        try
        {
            // A missing file, or JSON that deserializes to null, also yields the default state.
            return File.Exists(path)
                ? JsonSerializer.Deserialize(File.ReadAllBytes(path), CveFeedStateJson.Default.CveFeedState) ?? new()
                : new();
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // Corrupted state - start over.
            return new();
        }
    }

    public void Save(string path, string? etag)
    {
        // The bytes are written to a temporary file and then moved over the state file, so an
        // interrupted write leaves the previous state intact.
        var tmp = path + ".tmp";
        // The ETag is applied to a copy made by with, so the saved record carries the given etag
        // while this instance keeps its own.
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(this with { ETag = etag }, CveFeedStateJson.Default.CveFeedState));
        File.Move(tmp, path, overwrite: true);
    }
}
