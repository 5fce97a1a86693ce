/*
 * Builds a delta SQLite file from two fingerprint sets and a full database, and applies such a
 * file to an installed database in one transaction. Write compares the fingerprints to sort CVEs
 * into changed, rescored and removed. It then attaches the full database and copies only the
 * changed CVEs' rows and the new EPSS values, and records the two versions and the full database's
 * row counts in delta_info. Apply attaches the delta and checks those versions against its
 * arguments and the database's meta before it opens a transaction. It then deletes the rows of the
 * CVEs involved, copies the delta's rows with affected ids shifted, and checks the row counts
 * before it commits. Both use the private helpers below, which run SQL on one connection with an
 * optional transaction.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace MelsaRa.AppBuster.CveDb.Updating;

/// <summary>
/// The delta between the two pinned feed versions.
///
/// It is small SQLite file that uses the same tables as the full database.
/// A pointer to the CVE (<c>removed</c>) whose rows the update has to delete, and the fresh EPSS for every CVE
/// (<c>score</c>): EPSS changes daily so it is not worth a row per CVE. <c>delta_info</c> pins the delta to the two
/// versions it connects; applying anything else fails hard, because a delta written against another database than
/// the one installed would put the rows together wrong - and not fail at that, but in every lookup afterwards.)
/// </summary>
public static class CveDelta
{
    /// <summary>
    /// The delta format: bumped for any change to it. <see cref="Apply"/> refuses a delta of another format.
    /// </summary>
    public const int Format = 1;

    /// <summary>
    /// These three tables exist only in a delta file. Write creates them after the copies of the
    /// full database's tables, and Apply reads delta_info, removed and score from the attached
    /// file.
    /// </summary>
    private const string CreateDeltaTables = """
        CREATE TABLE delta_info (key TEXT PRIMARY KEY, value TEXT NOT NULL) WITHOUT ROWID;
        CREATE TABLE removed (id TEXT PRIMARY KEY) WITHOUT ROWID;
        CREATE TABLE score (cve_id TEXT PRIMARY KEY, epss REAL, epss_percentile REAL) WITHOUT ROWID;
        """;

    /// <summary>The tables whose row counts are written to <c>delta_info</c> and checked after applying a delta.</summary>
    public static readonly IReadOnlyList<string> CountedTables = ["cve", "affected", "affected_version", "affected_cpe", "cpe_match"];

    /// <summary>
    /// The key of a table's row count in <c>delta_info</c>.
    /// </summary>
    public static string RowCountKey(string table) => "rows." + table;

    /// <summary>
    /// The number of rows in <see cref="CountedTables"/> of a database at <paramref name="databasePath"/>.
    /// </summary>
    public static Dictionary<string, long> CountRows(string databasePath)
    {
        // The database is opened read-only and counted in its main schema without a transaction.
        using var db = CveDatabase.OpenReadOnly(databasePath);
        // The private overload below can also count an attached schema inside a transaction, which
        // Write and Apply need.
        return CountRows(db, schema: "main", tx: null);
    }

    /// <summary>
    /// Runs one COUNT(*) per table with the schema and table names pasted into the SQL, so schema
    /// must be a schema name on this connection. Keys are RowCountKey names (cve gives rows.cve),
    /// the same keys Write stores in delta_info and Apply compares.
    /// </summary>
    private static Dictionary<string, long> CountRows(SqliteConnection db, string schema, SqliteTransaction? tx)
    {
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var table in CountedTables)
            counts[RowCountKey(table)] = Scalar(db, tx, $"SELECT COUNT(*) FROM {schema}.{table}");
        return counts;
    }

    /// <summary>
    /// Writes the delta that turns the database at <paramref name="from"/> (wich is at the VERSION <paramref name="fromVersion"/>) into the one at <paramref name="to"/> (wich is at the VERSION <paramref name="toVersion"/>) to a file.
    /// <paramref name="to"/> and the database at <paramref name="databasePath"/> have to be the same, as the delta gets its rows from it.
    /// </summary>
    public static CveDeltaSummary Write(string databasePath, CveFingerprints to, CveFingerprints from, string fromVersion, string toVersion, string deltaPath)
    {
        // changed holds CVEs that are new in to or whose Content differs. scored holds CVEs with
        // the same Content but a different EPSS or percentile, so only their score travels. For
        // example, a CVE whose Content matches but whose Epss went from 0.1 to 0.2 lands only in
        // scored.
        var changed = new List<string>();
        var scored = new List<string>();
        foreach (var (id, fp) in to.Cves)
        {
            if (!from.Cves.TryGetValue(id, out var was) || was.Content != fp.Content) changed.Add(id);
            else if (was.Epss != fp.Epss || was.Percentile != fp.Percentile) scored.Add(id);
        }
        // removed is every CVE in from that to no longer has; these ids are the only way Apply
        // learns to delete such a CVE's rows.
        var removed = from.Cves.Keys.Where(id => !to.Cves.ContainsKey(id)).ToList();

        // Starting from no file keeps the CREATE TABLE statements below from failing on tables
        // left by an earlier delta.
        if (File.Exists(deltaPath)) File.Delete(deltaPath);
        var b = new SqliteConnectionStringBuilder { DataSource = deltaPath, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false };
        using (var db = new SqliteConnection(b.ToString()))
        {
            db.Open();
            // journal/sync are off, page_size only works on an empty file. on the original tables and WITHOUT ROWID, like they are in EVERY database.
            Execute(db, "PRAGMA journal_mode = OFF; PRAGMA synchronous = OFF; PRAGMA page_size = 4096;");
            Execute(db, """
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
                """);
            Execute(db, CreateDeltaTables);
            // changed and scored live in the temp schema, so they steer the copies below but never
            // end up in the delta file.
            Execute(db, "CREATE TEMP TABLE changed (id TEXT PRIMARY KEY) WITHOUT ROWID; CREATE TEMP TABLE scored (id TEXT PRIMARY KEY) WITHOUT ROWID;");

            // The full database is read through the src name, so it has to be the database that to
            // describes.
            Attach(db, databasePath, "src");
            // All inserts and the delta_info rows run in one transaction and are committed
            // together.
            using var tx = db.BeginTransaction();
            InsertIds(db, tx, "temp.changed", changed);
            InsertIds(db, tx, "temp.scored", scored);
            InsertIds(db, tx, "main.removed", removed);
            // Here main is the delta file. affected_version and affected_cpe are picked by the
            // affected ids just copied into main.affected, so the affected insert has to come
            // first. score takes only the EPSS columns of rescored CVEs, and meta is copied whole
            // so that Apply can replace the installed database's meta with it.
            Execute(db, tx, """
                INSERT INTO main.cve SELECT * FROM src.cve WHERE id IN (SELECT id FROM temp.changed);
                INSERT INTO main.affected SELECT * FROM src.affected WHERE cve_id IN (SELECT id FROM temp.changed);
                INSERT INTO main.affected_version SELECT * FROM src.affected_version WHERE affected_id IN (SELECT id FROM main.affected);
                INSERT INTO main.affected_cpe SELECT * FROM src.affected_cpe WHERE affected_id IN (SELECT id FROM main.affected);
                INSERT INTO main.cpe_match SELECT * FROM src.cpe_match WHERE cve_id IN (SELECT id FROM temp.changed);
                INSERT INTO main.score SELECT id, epss, epss_percentile FROM src.cve WHERE id IN (SELECT id FROM temp.scored);
                INSERT INTO main.meta SELECT * FROM src.meta;
                """);

            // Apply's Expect calls check these keys. from_created_utc pins the delta to the exact
            // build of the from database, not only to its version string.
            var info = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["format"] = Format.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["schema_version"] = 1.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["from_version"] = fromVersion,
                ["to_version"] = toVersion,
                ["from_created_utc"] = from.CreatedUtc,
            };
            // The counts are taken from the full database, not from the delta, because Apply
            // compares them with the database after it has been patched.
            foreach (var (name, count) in CountRows(db, schema: "src", tx))
                info[name] = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            foreach (var (key, value) in info)
            {
                using var insert = db.CreateCommand();
                insert.Transaction = tx;
                insert.CommandText = "INSERT INTO main.delta_info (key, value) VALUES ($k, $v)";
                insert.Parameters.AddWithValue("$k", key);
                insert.Parameters.AddWithValue("$v", value);
                insert.ExecuteNonQuery();
            }
            tx.Commit();
            // Detaching comes after the commit because SQLite does not detach a database while a
            // transaction is open.
            Execute(db, "DETACH DATABASE src;");
        }
        SqliteConnection.ClearAllPools();
        // The counts come from the in-memory lists, so the file does not have to be read back.
        return new CveDeltaSummary(Changed: changed.Count, Removed: removed.Count, ScoresOnly: scored.Count);
    }

    /// <summary>
    /// Applies a delta file to the database at <paramref name="databasePath"/>: rows of a changed or removed CVE are deleted, the new rows are inserted,
    /// with the delta's <c>id</c>s shifted past the database's own. <paramref name="fromVersion"/> and <paramref name="toVersion"/> are compared to the
    /// versions the delta says, and if one doesn’t fit, an <see cref="InvalidDataException"/> is thrown and nothing is changed.
    /// </summary>
    public static void Apply(string databasePath, string deltaPath, string fromVersion, string toVersion)
    {
        // ReadWrite without Create means that a missing database file fails to open instead of
        // being created empty.
        var b = new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadWrite, Pooling = false };
        using var db = new SqliteConnection(b.ToString());
        db.Open();
        Attach(db, deltaPath, "d");
        // Every check runs before the transaction starts, so a mismatch throws while the database
        // is untouched.
        var info = ReadPairs(db, "SELECT key, value FROM d.delta_info");
        var meta = ReadPairs(db, "SELECT key, value FROM main.meta");
        Expect(info, "format", Format.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Expect(info, "schema_version", 1.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Expect(info, "from_version", fromVersion);
        Expect(info, "to_version", toVersion);
        // When the database's meta has no created_utc, it is compared as an empty string.
        Expect(info, "from_created_utc", meta.GetValueOrDefault("created_utc") ?? "");

        // If anything below throws, the transaction is disposed without a commit and rolls back,
        // so a failed count or score check leaves the database as it was.
        using var tx = db.BeginTransaction();
        // gone joins the changed CVEs (every cve row in the delta) with the removed ones.
        // gone_affected is built before affected rows are deleted, because the child tables can
        // only be found through those ids. Children go first, then affected, cpe_match and cve.
        // Deleting the changed CVEs also keeps the plain cve insert below from clashing on its
        // primary key.
        Execute(db, tx, """
            CREATE TEMP TABLE gone AS SELECT id FROM d.cve UNION SELECT id FROM d.removed;
            CREATE TEMP TABLE gone_affected AS SELECT id FROM main.affected WHERE cve_id IN (SELECT id FROM temp.gone);
            DELETE FROM main.affected_version WHERE affected_id IN (SELECT id FROM temp.gone_affected);
            DELETE FROM main.affected_cpe WHERE affected_id IN (SELECT id FROM temp.gone_affected);
            DELETE FROM main.affected WHERE id IN (SELECT id FROM temp.gone_affected);
            DELETE FROM main.cpe_match WHERE cve_id IN (SELECT id FROM temp.gone);
            DELETE FROM main.cve WHERE id IN (SELECT id FROM temp.gone);
            DROP TABLE temp.gone_affected;
            DROP TABLE temp.gone;
            """);
        // the ids of the two databases overlap, so the delta's rows are copied shifted past the database's highest id.
        var offset = Math.Max(0, Scalar(db, tx, "SELECT COALESCE(MAX(id), 0) - COALESCE((SELECT MIN(id) FROM d.affected), 1) + 1 FROM main.affected"));
        Execute(db, tx, "INSERT INTO main.cve SELECT * FROM d.cve;");
        // With the offset above, a highest remaining id of 500 and a lowest delta id of 120 give
        // 500 - 120 + 1 = 381, so delta id 120 becomes 501. An empty database gives -119, which is
        // clamped to 0, so the ids stay as they are. affected_version and affected_cpe get the
        // same offset so that their affected_id still points at the moved row.
        Execute(db, tx, CopyShifted(db, tx, "affected", shifted: "id", offset));
        Execute(db, tx, CopyShifted(db, tx, "affected_version", shifted: "affected_id", offset));
        Execute(db, tx, CopyShifted(db, tx, "affected_cpe", shifted: "affected_id", offset));
        // cpe_match is tied to its CVE only by cve_id, so its rows need no shift.
        Execute(db, tx, "INSERT INTO main.cpe_match SELECT * FROM d.cpe_match;");
        // scored and applied are compared below. For example, 40 score rows of which only 39 match
        // a cve row make the method throw.
        var scored = Scalar(db, tx, "SELECT COUNT(*) FROM d.score");
        var applied = ExecuteCount(db, tx, "UPDATE main.cve SET epss = s.epss, epss_percentile = s.epss_percentile\r\nFROM d.score AS s WHERE cve.id = s.cve_id;");
        // a score for a CVE that is not in the database would otherwise be lost silently.
        if (applied != scored) throw new InvalidDataException($"The delta has EPSS values for {scored} CVEs, {applied} of them are in the database.");

        // the delta's meta replaces the database's, then the row counts have to match the ones the delta says.
        Execute(db, tx, "DELETE FROM main.meta; INSERT INTO main.meta SELECT * FROM d.meta;");
        // Keys come from CountRows, such as rows.cve, and a key missing from the delta is reported
        // as nothing. The commit runs only once every count matches.
        foreach (var (table, count) in CountRows(db, "main", tx))
            if (!info.TryGetValue(table, out var expected) || expected != count.ToString(System.Globalization.CultureInfo.InvariantCulture))
                throw new InvalidDataException($"After the delta the database has {count} {table}, the delta says {expected ?? "nothing"}.");
        tx.Commit();
        Execute(db, "DETACH DATABASE d;");
    }

    /// <summary>
    /// Names the columns of main's table in declared order and reads the same names from d, so the
    /// delta's column order does not have to match. For affected with offset 381 it yields INSERT
    /// INTO main.affected ("id", "cve_id", ...) SELECT "id" + 381, "cve_id", ... FROM d.affected. A
    /// table without the shifted column throws before anything is copied.
    /// </summary>
    private static string CopyShifted(SqliteConnection db, SqliteTransaction tx, string table, string shifted, long offset)
    {
        var columns = new List<string>();
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = $"SELECT name FROM pragma_table_info('{table}', 'main') ORDER BY cid";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) columns.Add(reader.GetString(0));
        }
        if (!columns.Contains(shifted)) throw new InvalidDataException($"Table {table} has no column {shifted}.");
        var list = string.Join(", ", columns.Select(c => "\"" + c + "\""));
        var select = string.Join(", ", columns.Select(c => c == shifted ? "\"" + c + "\" + " + offset.ToString(System.Globalization.CultureInfo.InvariantCulture) : "\"" + c + "\""));
        return $"INSERT INTO main.{table} ({list}) SELECT {select} FROM d.{table};";
    }

    /// <summary>
    /// A missing key leaves value null, which shows as empty quotes in the message. Values are
    /// compared as ordinal strings, so "1" and "01" differ.
    /// </summary>
    private static void Expect(Dictionary<string, string> info, string key, string expected)
    {
        if (!info.TryGetValue(key, out var value) || value != expected)
            throw new InvalidDataException($"The delta is for {key} '{value}', the database needs '{expected}'.");
    }

    // the path as a parameter: a path may contain a quote.
    private static void Attach(SqliteConnection db, string path, string name)
    {
        using var cmd = db.CreateCommand();
        // SQLite cannot take the schema name as a parameter, so it is pasted in; the callers pass
        // only fixed names.
        cmd.CommandText = "ATTACH DATABASE $path AS " + name;
        cmd.Parameters.AddWithValue("$path", path);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// One command is reused, and only its parameter value changes per id. table is pasted into the
    /// SQL, and the callers pass fixed temp or main names. The ids come from dictionary keys, so
    /// the PRIMARY KEY never sees a duplicate.
    /// </summary>
    private static void InsertIds(SqliteConnection db, SqliteTransaction tx, string table, IEnumerable<string> ids)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"INSERT INTO {table} (id) VALUES ($id)";
        var id = cmd.Parameters.Add("$id", SqliteType.Text);
        foreach (var value in ids)
        {
            id.Value = value;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads a two-column result into a dictionary, and a repeated key keeps the last value.
    /// </summary>
    private static Dictionary<string, string> ReadPairs(SqliteConnection db, string sql)
    {
        var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) pairs[reader.GetString(0)] = reader.GetString(1);
        return pairs;
    }

    private static void Execute(SqliteConnection db, string sql) => Execute(db, tx: null, sql);

    private static void Execute(SqliteConnection db, SqliteTransaction? tx, string sql) => ExecuteCount(db, tx, sql);

    /// <summary>
    /// Returns the change count that ExecuteNonQuery reports. Apply uses it to learn how many rows
    /// the EPSS UPDATE touched, and the Execute overloads discard it.
    /// </summary>
    private static int ExecuteCount(SqliteConnection db, SqliteTransaction? tx, string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        return cmd.ExecuteNonQuery();
    }

    private static long Scalar(SqliteConnection db, string sql) => Scalar(db, tx: null, sql);

    /// <summary>
    /// Converts the first column of the first row to long, since COUNT(*) and the offset query each
    /// return one integer.
    /// </summary>
    private static long Scalar(SqliteConnection db, SqliteTransaction? tx, string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }
}
