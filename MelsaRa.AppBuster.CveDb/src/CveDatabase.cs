/*
 * Opens an offline SQLite CVE database read-only, confirms through its key/value meta table that
 * schema_version equals SchemaVersion, and hands the open connection to the caller, who then owns
 * and must dispose it. ReadMeta loads that meta table into an ordinal dictionary and serves both
 * the schema check and callers reading build metadata afterwards. The type also holds the table
 * and index DDL as SQL text, and loads the embedded license text once during static initialization
 * through ReadResource.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace MelsaRa.AppBuster.CveDb;

/// <summary>Version identity of the offline CVE database format.</summary>
public static class CveDatabase
{
    public const int SchemaVersion = 1;
    public const string LicenseFileName = "CVE-LICENSE.txt";

    /// <summary>
    /// Loaded during static initialization; if the embedded resource is absent, ReadResource throws
    /// there.
    /// </summary>
    public static string LicenseText { get; } = ReadResource("MelsaRa.AppBuster.CveDb.CVE-LICENSE.txt");

    /// <summary>Opens the database read-only (pooling disabled) and verifies its schema version.</summary>
    /// <exception cref="FileNotFoundException">The file does not exist.</exception>
    /// <exception cref="InvalidDataException">The file is not a database of this schema version.</exception>
    public static SqliteConnection OpenReadOnly(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("CVE database not found.", path);
        }
        // With pooling off, disposing the connection closes the file instead of keeping it in a
        // pool.
        SqliteConnection conn = new(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        conn.Open();
        // ReadMeta returns an empty dictionary when there is no meta table, so such a file falls
        // into the rejection below.
        Dictionary<string, string> meta = ReadMeta(conn);
        // Rejects a missing key, a value that is not a plain integer (for example "1.0"), and any
        // other number such as "2".
        if (!(meta.TryGetValue("schema_version", out string? v) && int.TryParse(v, out int sv) && sv == SchemaVersion))
        {
            // The caller never receives this connection, so it is disposed here before throwing.
            conn.Dispose();
            throw new InvalidDataException($"{path} is no CVE database of schema version {SchemaVersion}.");
        }

        return conn;
    }

    /// <summary>
    /// Copies every meta row into an ordinal, case-sensitive dictionary; on a repeated key the
    /// later row wins, and rows read before a SqliteException stay in the result.
    /// </summary>
    public static Dictionary<string, string> ReadMeta(SqliteConnection connection)
    {
        Dictionary<string, string> meta = new(StringComparer.Ordinal);
        try
        {
            using SqliteCommand cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT key, value FROM meta";
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
            {
                meta[r.GetString(0)] = r.GetString(1);
            }
        }
        catch (SqliteException)
        {
            // No meta table — treated as a file that is not a database of this schema.
        }

        return meta;
    }

    /// <summary>
    /// DDL for the schema: affected_version and affected_cpe point at affected.id through
    /// affected_id, while affected and cpe_match point at cve.id through cve_id, with no declared
    /// foreign keys.
    /// </summary>
    internal const string CreateTables = @"CREATE TABLE meta (key TEXT PRIMARY KEY, value TEXT NOT NULL) WITHOUT ROWID;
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
);";

    /// <summary>
    /// Indexes cover the parent-id columns and, for lookup by name, only the product_loose columns.
    /// </summary>
    internal const string CreateIndexes = @"CREATE INDEX ix_affected_cve ON affected (cve_id);
CREATE INDEX ix_affected_product_loose ON affected (product_loose);
CREATE INDEX ix_affected_cpe_product_loose ON affected_cpe (product_loose);
CREATE INDEX ix_cpe_match_product_loose ON cpe_match (product_loose);
CREATE INDEX ix_affected_version ON affected_version (affected_id);
CREATE INDEX ix_affected_cpe_affected ON affected_cpe (affected_id);
CREATE INDEX ix_cpe_match_cve ON cpe_match (cve_id);";

    /// <summary>
    /// Expects a full manifest resource name, namespace prefix included, and throws
    /// InvalidOperationException when the assembly has none by that name.
    /// </summary>
    internal static string ReadResource(string name)
    {
        using Stream stream = typeof(CveDatabase).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Resource {name} is missing.");
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }
}
