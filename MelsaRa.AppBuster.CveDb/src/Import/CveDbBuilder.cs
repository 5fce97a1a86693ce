/*
 * Builds the CVE SQLite database in a temporary file and moves it onto the output path only after
 * import, metadata, indexing and analysis have all succeeded. BuildAsync first loads the optional
 * KEV and EPSS files, then ImportAsync runs a pipeline. One task streams record bytes out of the
 * archive and any nested archives through ReadJsonEntries, several tasks parse them, and the
 * awaiting loop filters each record and hands it to Inserter. Inserter writes rows through
 * prepared commands inside one transaction. A shared Counters instance collects the tallies that
 * end up both in the meta table and in the returned result.
 */
using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using MelsaRa.AppBuster.CveDb.Matching;

namespace MelsaRa.AppBuster.CveDb.Import;

/// <summary>
/// Imports the official CVE List V5 release (a ZIP of JSON records) into a CVE SQL database: one CVE
/// per record, its affected packages / versions / definition CPEs, and the enriching sources (KEV,
/// EPSS) when supplied. Unparsable and unpublished records, and records outside the vendor filter,
/// are counted as skipped.
/// </summary>
public sealed class CveDbBuilder
{
    /// <summary>
    /// No table has an index while rows are loaded; IndexesSql adds them after the commit.
    /// affected.id is filled by Inserter rather than by SQLite, and it is the value that
    /// affected_version and affected_cpe rows refer to.
    /// </summary>
    const string SchemaSql = """
        CREATE TABLE meta (key TEXT PRIMARY KEY, value TEXT NOT NULL) WITHOUT ROWID;
        CREATE TABLE cve (
            id TEXT PRIMARY KEY,
            published TEXT, updated TEXT, title TEXT,
            cvss_score REAL, cvss_version TEXT, cvss_severity TEXT, cvss_vector TEXT, cvss_source TEXT,
            kev INTEGER NOT NULL DEFAULT 0, kev_date_added TEXT, kev_ransomware TEXT,
            epss REAL, epss_percentile REAL
        ) WITHOUT ROWID;
        CREATE TABLE affected (
            id INTEGER PRIMARY KEY,
            cve_id TEXT NOT NULL, source TEXT NOT NULL,
            vendor TEXT, product TEXT, vendor_key TEXT, product_key TEXT, vendor_loose TEXT, product_loose TEXT,
            package_name TEXT, platforms TEXT, default_status TEXT
        );
        CREATE TABLE affected_version (
            affected_id INTEGER NOT NULL,
            version TEXT, less_than TEXT, less_than_or_equal TEXT, version_type TEXT, status TEXT NOT NULL,
            changes TEXT
        );
        CREATE TABLE affected_cpe (
            affected_id INTEGER NOT NULL, cpe TEXT NOT NULL, vendor_key TEXT, product_key TEXT, vendor_loose TEXT, product_loose TEXT
        );
        CREATE TABLE cpe_match (
            cve_id TEXT NOT NULL, source TEXT NOT NULL, criteria TEXT NOT NULL,
            vendor_key TEXT, product_key TEXT, vendor_loose TEXT, product_loose TEXT, vulnerable INTEGER NOT NULL,
            version_start_including TEXT, version_start_excluding TEXT,
            version_end_including TEXT, version_end_excluding TEXT
        );
        """;

    /// <summary>
    /// Run once after the bulk load, so each insert only writes table pages. The indexes cover the
    /// loose product columns and the columns that join child rows to their affected row or CVE.
    /// </summary>
    const string IndexesSql = """
        CREATE INDEX ix_affected_cve ON affected (cve_id);
        CREATE INDEX ix_affected_product_loose ON affected (product_loose);
        CREATE INDEX ix_affected_cpe_product_loose ON affected_cpe (product_loose);
        CREATE INDEX ix_cpe_match_product_loose ON cpe_match (product_loose);
        CREATE INDEX ix_affected_version ON affected_version (affected_id);
        CREATE INDEX ix_affected_cpe_affected ON affected_cpe (affected_id);
        CREATE INDEX ix_cpe_match_cve ON cpe_match (cve_id);
        """;

    readonly CveDbBuildOptions _Options;
    readonly IProgress<CveDbBuildProgress>? _Progress;

    public CveDbBuilder(CveDbBuildOptions options, IProgress<CveDbBuildProgress>? progress = null)
    {
        _Options = options;
        _Progress = progress;
    }

    /// <summary>
    /// The returned counts come from the same Counters instance that is written to meta, and
    /// SizeBytes is measured on the moved file. On any failure the temp database is removed and the
    /// exception is rethrown, so an existing output file is left untouched.
    /// </summary>
    public async Task<CveDbBuildResult> BuildAsync(CancellationToken cancellation = default)
    {
        var watch = Stopwatch.StartNew();
        KevCatalog? kev = null;
        // KEV and EPSS data are loaded whole before the database is opened, so Inserter can look
        // up each CVE in memory.
        if (_Options.KevFile is not null)
        {
            _Progress?.Report(new CveDbBuildProgress(CveDbBuildStage.ReadingKev, 0));
            using var stream = File.OpenRead(_Options.KevFile);
            kev = KevCatalog.Read(stream);
        }
        EpssScores? epss = null;
        if (_Options.EpssFile is not null)
        {
            _Progress?.Report(new CveDbBuildProgress(CveDbBuildStage.ReadingEpss, 0));
            using var stream = File.OpenRead(_Options.EpssFile);
            epss = EpssScores.Read(stream);
        }

        var output = Path.GetFullPath(_Options.OutputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // Building under a sibling ".tmp" path keeps a half-built database off the output path.
        // Leftovers from an earlier run, including journal, WAL and shared-memory files, are
        // cleared first.
        var temp = output + ".tmp";
        DeleteDatabaseFiles(temp);
        var counters = new Counters();
        var tempFiles = new List<string>();
        try
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false };
            using (var db = new SqliteConnection(builder.ToString()))
            {
                db.Open();
                // Journaling and syncing are off for speed. A crash can corrupt the temp file, but
                // only a fully built file is ever moved to the output. A negative cache_size is in
                // KiB, so this is about 200 MB of page cache. page_size applies because it is set
                // before any table exists.
                Execute(db, "PRAGMA journal_mode = OFF; PRAGMA synchronous = OFF; PRAGMA temp_store = MEMORY; PRAGMA cache_size = -200000; PRAGMA page_size = 4096;");
                Execute(db, SchemaSql);
                // Every record insert and the meta rows share one transaction, committed only
                // after the whole archive has been read. If an exception is thrown, the
                // transaction is disposed without a commit.
                using (var tx = db.BeginTransaction())
                using (var inserter = new Inserter(db, tx, kev, epss))
                {
                    await ImportAsync(inserter, counters, tempFiles, cancellation).ConfigureAwait(false);
                    WriteMeta(db, tx, counters, kev, epss);
                    tx.Commit();
                }
                _Progress?.Report(new CveDbBuildProgress(CveDbBuildStage.Indexing, counters.Read));
                Execute(db, IndexesSql);
                Execute(db, "ANALYZE; PRAGMA optimize;");
            }
            // Called before the move so that no SQLite handle still holds the file.
            SqliteConnection.ClearAllPools();
            File.Move(temp, output, overwrite: true);
        }
        catch
        {
            SqliteConnection.ClearAllPools();
            DeleteDatabaseFiles(temp);
            throw;
        }
        finally
        {
            // Nested archives are added to this list before they are extracted. Any left behind by
            // an aborted enumeration are therefore deleted here, even on failure.
            foreach (var file in tempFiles)
                TryDelete(file);
        }
        // The licence text is written only after the database is in place, into the same
        // directory.
        var licensePath = Path.Combine(Path.GetDirectoryName(output)!, "CVE-LICENSE.txt");
        File.WriteAllText(licensePath, CveDatabase.LicenseText);
        watch.Stop();
        _Progress?.Report(new CveDbBuildProgress(CveDbBuildStage.Done, counters.Read));
        return new CveDbBuildResult
        {
            Path = output,
            LicensePath = licensePath,
            RecordsRead = counters.Read,
            RecordsSkipped = counters.Skipped,
            Cves = counters.Cves,
            Affected = counters.Affected,
            Versions = counters.Versions,
            Cpes = counters.Cpes,
            KevCves = counters.Kev,
            EpssCves = counters.Epss,
            SizeBytes = new FileInfo(output).Length,
            Duration = watch.Elapsed,
        };
    }

    async Task ImportAsync(Inserter inserter, Counters counters, List<string> tempFiles, CancellationToken cancellation)
    {
        // One reader, N parsers, one writer. Reading and inflating the archive and tens of thousands of
        // tiny JSON documents are separate costs from writing rows, and neither belongs on the writer's
        // critical path.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var raw = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(2048) { SingleWriter = true });
        // Both channels hold at most 2048 items. A fast reader therefore waits for the parsers,
        // and the parsers wait for the writer, instead of the whole archive being buffered in
        // memory.
        var parsed = Channel.CreateBounded<CveRecord>(new BoundedChannelOptions(2048) { SingleReader = true });
        var reader = Task.Run(() =>
        {
            try
            {
                // ReadJsonEntries is synchronous, so when the channel is full the reader blocks on
                // WaitToWriteAsync and then retries TryWrite. Completing the channel with the
                // caught exception makes the parsers' ReadAllAsync end with that error.
                foreach (var json in ReadJsonEntries(_Options.CveListZip, tempFiles, stop.Token))
                {
                    while (!raw.Writer.TryWrite(json))
                        raw.Writer.WaitToWriteAsync(stop.Token).AsTask().GetAwaiter().GetResult();
                }
                raw.Writer.Complete();
            }
            catch (Exception exception)
            {
                raw.Writer.Complete(exception);
            }
        }, stop.Token);
        // Leaves two cores for the reader and the writer. For example, 4 cores give 2 parsers, 2
        // cores give 0 clamped to 1, and 16 cores give 14 clamped to 8.
        var parserCount = Math.Clamp(Environment.ProcessorCount - 2, 1, 8);
        var parsers = Enumerable.Range(0, parserCount).Select(_ => Task.Run(async () =>
        {
            await foreach (var json in raw.Reader.ReadAllAsync(stop.Token).ConfigureAwait(false))
            {
                CveRecord? record = null;
                // Only JsonException is caught. The record then becomes a placeholder with an
                // empty Id, which the writer loop counts as skipped, so Read still counts every
                // document. Records from different parsers can arrive out of archive order.
                try { record = CveRecordParser.Parse(json); } catch (JsonException) { }
                await parsed.Writer.WriteAsync(record ?? new CveRecord { Id = "" }, stop.Token).ConfigureAwait(false);
            }
        }, stop.Token)).ToArray();
        // The parsed channel is completed only when every parser has finished. The first parser
        // exception, if any, is passed on so that the writer loop below throws it.
        var closer = Task.WhenAll(parsers).ContinueWith(
            t => parsed.Writer.Complete(t.Exception?.InnerException),
            TaskScheduler.Default);

        try
        {
            await foreach (var record in parsed.Reader.ReadAllAsync(cancellation).ConfigureAwait(false))
            {
                // Progress is reported at the first record with 0, and then at every 20,000th record,
                // such as 20,000 and 40,000.
                counters.Read++;
                if (counters.Read == 1)
                    _Progress?.Report(new CveDbBuildProgress(CveDbBuildStage.ReadingCveList, 0));
                else if (counters.Read % 20_000 == 0)
                    _Progress?.Report(new CveDbBuildProgress(CveDbBuildStage.ReadingCveList, counters.Read));
                // Placeholders, unpublished records and records outside the vendor filter are counted
                // but produce no rows.
                if (record.Id.Length == 0 || !record.IsPublished || !PassesFilter(record))
                {
                    counters.Skipped++;
                    continue;
                }
                inserter.Insert(record, counters);
            }
        }
        catch
        {
            // Stops the background tasks and waits for them, so the archive and temp files are
            // released before the caller cleans up.
            stop.Cancel();
            try { await Task.WhenAll(reader, closer).ConfigureAwait(false); } catch { }
            throw;
        }
        // Both background tasks are awaited once the parsed channel is drained, so ImportAsync
        // returns only after they have finished.
        await reader.ConfigureAwait(false);
        await closer.ConfigureAwait(false);
    }

    /// <summary>
    /// With no filter every record passes. Otherwise a record passes as soon as one vendor matches
    /// a filter entry. The vendor can be the NameKey of an affected product's vendor, the vendor
    /// part of one of its CPEs, or the vendor part of any CPE match criteria. Unparsable CPEs are
    /// ignored.
    /// </summary>
    bool PassesFilter(CveRecord record)
    {
        var filter = _Options.VendorFilter;
        if (filter is null)
            return true;
        foreach (var product in record.Affected)
        {
            var vendor = NameKey.Of(product.Vendor);
            if (vendor is not null && filter.Contains(vendor))
                return true;
            foreach (var cpe in product.Cpes)
            {
                var parts = NameKey.CpeVendorProduct(cpe);
                if (parts is not null && filter.Contains(parts.Value.Vendor))
                    return true;
            }
        }
        foreach (var match in record.CpeMatches)
        {
            var parts = NameKey.CpeVendorProduct(match.Criteria);
            if (parts is not null && filter.Contains(parts.Value.Vendor))
                return true;
        }
        return false;
    }

    /// <summary>JSON document bytes for every CVE record, including any nested release archives.</summary>
    IEnumerable<byte[]> ReadJsonEntries(string zipPath, List<string> tempFiles, CancellationToken cancellation)
    {
        // Recurses into nested archives, yielding their records in place, in entry order. Entries
        // that are neither .zip files nor files named CVE-*.json are ignored. Name is only the
        // final path segment, so folder depth does not matter.
        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            cancellation.ThrowIfCancellationRequested();
            if (entry.FullName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // The GitHub "bulk download" is a ZIP of per-year release archives, each holding the
                // individual files. Extract the inner archive, read its records, delete it again.
                _Progress?.Report(new CveDbBuildProgress(CveDbBuildStage.Unpacking, 0));
                // A GUID file name keeps extracted archives from colliding. WorkDirectory falls
                // back to the system temp folder.
                var inner = Path.Combine(_Options.WorkDirectory ?? Path.GetTempPath(), "cve-db-" + Guid.NewGuid().ToString("N") + ".zip");
                Directory.CreateDirectory(Path.GetDirectoryName(inner)!);
                tempFiles.Add(inner);
                entry.ExtractToFile(inner);
                foreach (var json in ReadJsonEntries(inner, tempFiles, cancellation))
                    yield return json;
                // Reached only once the consumer has drained this inner archive. If enumeration
                // stops early, the file is left to BuildAsync's finally block.
                TryDelete(inner);
            }
            else if (entry.Name.StartsWith("CVE-", StringComparison.OrdinalIgnoreCase) &&
                     entry.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                // The buffer is sized from the entry's uncompressed length, and ReadExactly fills
                // all of it.
                var buffer = new byte[entry.Length];
                using (var stream = entry.Open())
                    stream.ReadExactly(buffer);
                yield return buffer;
            }
        }
    }

    /// <summary>
    /// Runs inside the import transaction, so the metadata is committed together with the rows it
    /// describes.
    /// </summary>
    void WriteMeta(SqliteConnection db, SqliteTransaction tx, Counters c, KevCatalog? kev, EpssScores? epss)
    {
        // Entries whose value is null, such as the KEV fields when no KEV file was given, are
        // skipped by the loop below. For a filter with no name and 12 vendors, vendor_filter reads
        // "custom (12 vendors)".
        var meta = new Dictionary<string, string?>
        {
            ["schema_version"] = 1.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["created_utc"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
            ["tool"] = "ALRITRA AppBuster cve-db",
            ["tool_version"] = _Options.ToolVersion,
            ["cvelist_release"] = _Options.CveListRelease,
            ["cvelist_file"] = Path.GetFileName(_Options.CveListZip),
            ["kev_catalog_version"] = kev?.CatalogVersion,
            ["kev_date_released"] = kev?.DateReleased,
            ["epss_model_version"] = epss?.ModelVersion,
            ["epss_score_date"] = epss?.ScoreDate,
            ["vendor_filter"] = _Options.VendorFilter is null ? "none" : (_Options.VendorFilterName ?? "custom") + " (" + _Options.VendorFilter.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " vendors)",
            ["count_records_read"] = c.Read.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["count_cve"] = c.Cves.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["count_affected"] = c.Affected.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["count_affected_version"] = c.Versions.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["count_cpe"] = c.Cpes.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["count_kev"] = c.Kev.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["count_epss"] = c.Epss.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["cve_license"] = CveDatabase.LicenseText,
        };
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "INSERT OR REPLACE INTO meta (key, value) VALUES ($k, $v)";
        var key = command.Parameters.Add("$k", SqliteType.Text);
        var value = command.Parameters.Add("$v", SqliteType.Text);
        // One prepared command is reused for every pair. Only the two parameter values change
        // between executions.
        foreach (var pair in meta.Where(static p => p.Value is not null))
        {
            key.Value = pair.Key;
            value.Value = pair.Value!;
            command.ExecuteNonQuery();
        }
    }

    static void Execute(SqliteConnection db, string sql)
    {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes the database together with any SQLite side files that could belong to it.
    /// </summary>
    static void DeleteDatabaseFiles(string path)
    {
        TryDelete(path);
        TryDelete(path + "-journal");
        TryDelete(path + "-wal");
        TryDelete(path + "-shm");
    }

    /// <summary>
    /// IO and access errors are swallowed, so cleanup in a catch or finally block never replaces
    /// the original exception.
    /// </summary>
    static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Updated only from the single writer loop, one record at a time, so the fields need no
    /// synchronization.
    /// </summary>
    sealed class Counters
    {
        public long Read, Skipped, Cves, Affected, Versions, Cpes, Kev, Epss;
    }

    /// <summary>
    /// Owns one prepared command per table, all bound to the import transaction. Dispose releases
    /// them before the transaction commits.
    /// </summary>
    sealed class Inserter : IDisposable
    {
        readonly KevCatalog? _Kev;
        readonly EpssScores? _Epss;
        readonly SqliteCommand _Cve, _Affected, _Version, _AffectedCpe, _CpeMatch;
        /// <summary>
        /// Each affected row's id is assigned here, starting at 1, so its version and CPE rows can
        /// use it without reading it back from SQLite.
        /// </summary>
        long _NextAffectedId = 1;

        public Inserter(SqliteConnection db, SqliteTransaction tx, KevCatalog? kev, EpssScores? epss)
        {
            _Kev = kev;
            _Epss = epss;
            _Cve = Command(db, tx, "INSERT OR REPLACE INTO cve VALUES ($id,$published,$updated,$title,$score,$cvssVersion,$severity,$vector,$cvssSource,$kev,$kevDate,$ransomware,$epss,$percentile)");
            _Affected = Command(db, tx, "INSERT INTO affected VALUES ($id,$cve,$source,$vendor,$product,$vendorKey,$productKey,$vendorLoose,$productLoose,$package,$platforms,$default)");
            _Version = Command(db, tx, "INSERT INTO affected_version VALUES ($aid,$version,$lt,$lte,$type,$status,$changes)");
            _AffectedCpe = Command(db, tx, "INSERT INTO affected_cpe VALUES ($aid,$cpe,$vendorKey,$productKey,$vendorLoose,$productLoose)");
            _CpeMatch = Command(db, tx, "INSERT INTO cpe_match VALUES ($cve,$source,$criteria,$vendorKey,$productKey,$vendorLoose,$productLoose,$vulnerable,$si,$se,$ei,$ee)");
        }

        /// <summary>
        /// Parameters are added in the order their names first appear in the SQL. Run relies on
        /// that order to bind values by position.
        /// </summary>
        static SqliteCommand Command(SqliteConnection db, SqliteTransaction tx, string sql)
        {
            var command = db.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
            foreach (var name in System.Text.RegularExpressions.Regex.Matches(sql, @"\$\w+").Select(static m => m.Value).Distinct())
                command.Parameters.Add(new SqliteParameter(name, null));
            command.Prepare();
            return command;
        }

        /// <summary>
        /// The values must be given in placeholder order. A null becomes DBNull, so missing fields
        /// are stored as SQL NULL.
        /// </summary>
        static void Run(SqliteCommand cmd, params object?[] values)
        {
            for (var i = 0; i < values.Length; i++)
                cmd.Parameters[i].Value = values[i] ?? DBNull.Value;
            cmd.ExecuteNonQuery();
        }

        public void Insert(CveRecord r, Counters c)
        {
            KevEntry? kev = null;
            // Without a KEV file, or without an entry for this CVE, kev stays null. The row then
            // gets kev 0 and empty KEV columns.
            _Kev?.Entries.TryGetValue(r.Id, out kev);
            var epss = default((double Score, double Percentile));
            var hasEpss = _Epss is not null && _Epss.Scores.TryGetValue(r.Id, out epss);
            // EPSS columns are filled only when the CVE has a score, and are otherwise left null.
            Run(_Cve, r.Id, r.Published, r.Updated, r.Title, r.Cvss?.Score, r.Cvss?.Version, r.Cvss?.Severity,
                r.Cvss?.Vector, r.Cvss?.Source, kev is null ? 0 : 1, kev?.DateAdded, kev?.KnownRansomwareCampaignUse,
                hasEpss ? epss.Score : null, hasEpss ? epss.Percentile : null);
            c.Cves++;
            if (kev is not null) c.Kev++;
            if (hasEpss) c.Epss++;

            foreach (var affected in r.Affected)
            {
                // Platforms are stored as one comma-separated string, and the default status is
                // lowercased.
                var id = _NextAffectedId++;
                Run(_Affected, id, r.Id, affected.Source, affected.Vendor, affected.Product,
                    NameKey.Of(affected.Vendor), NameKey.Of(affected.Product),
                    MelsaRa.AppBuster.CveDb.Matching.ProductName.LooseKey(affected.Vendor), MelsaRa.AppBuster.CveDb.Matching.ProductName.LooseKey(affected.Product),
                    affected.PackageName,
                    affected.Platforms.Count == 0 ? null : string.Join(", ", affected.Platforms),
                    affected.DefaultStatus?.ToLowerInvariant());
                c.Affected++;
                // Version changes are stored as a JSON array of objects with At and Status, or as
                // null when there are none.
                foreach (var version in affected.Versions)
                {
                    Run(_Version, id, version.Version, version.LessThan, version.LessThanOrEqual,
                        version.VersionType, version.Status,
                        version.Changes.Count == 0 ? null : JsonSerializer.Serialize(version.Changes.Select(static x => new { x.At, x.Status })));
                    c.Versions++;
                }
                foreach (var cpe in affected.Cpes)
                {
                    var parts = NameKey.CpeVendorProduct(cpe);
                    Run(_AffectedCpe, id, cpe, parts?.Vendor, parts?.Product,
                        MelsaRa.AppBuster.CveDb.Matching.ProductName.LooseKey(parts?.Vendor), MelsaRa.AppBuster.CveDb.Matching.ProductName.LooseKey(parts?.Product));
                    c.Cpes++;
                }
            }
            // Cpes counts both affected CPE rows and CPE match rows, so it can exceed the number
            // of rows in either table.
            foreach (var match in r.CpeMatches)
            {
                var parts = NameKey.CpeVendorProduct(match.Criteria);
                Run(_CpeMatch, r.Id, match.Source, match.Criteria, parts?.Vendor, parts?.Product,
                    MelsaRa.AppBuster.CveDb.Matching.ProductName.LooseKey(parts?.Vendor), MelsaRa.AppBuster.CveDb.Matching.ProductName.LooseKey(parts?.Product), match.Vulnerable ? 1 : 0,
                    match.VersionStartIncluding, match.VersionStartExcluding,
                    match.VersionEndIncluding, match.VersionEndExcluding);
                c.Cpes++;
            }
        }

        public void Dispose()
        {
            _Cve.Dispose();
            _Affected.Dispose();
            _Version.Dispose();
            _AffectedCpe.Dispose();
            _CpeMatch.Dispose();
        }
    }
}
