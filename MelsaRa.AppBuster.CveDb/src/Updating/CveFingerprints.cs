/*
 * Fingerprints every CVE in a SQLite vulnerability database by hashing row content bottom-up, and
 * round-trips the result as a gzip-compressed, tab-separated text file. Rows of affected_version
 * and affected_cpe are reduced to 64-bit hashes grouped by affected id. Each affected row folds
 * its sorted child hashes into its own hash, which joins the cpe_match hashes under its CVE id.
 * Each cve row is then hashed with SHA-256 together with its sorted row hashes. The EPSS scores
 * stay out of that hash and are kept beside it.
 */
using System.Buffers.Binary;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace MelsaRa.AppBuster.CveDb.Updating;

/// <summary>
/// A fingerprint of a CVE database: the meaning of every row, hashed.
/// </summary>
/// <remarks>
/// It hashes <i>content</i>, not representation: child rows are sorted by their own hashes
/// before they are combined, so the order in which the database returns them does not matter.
/// </remarks>
public sealed class CveFingerprints
{
    /// <summary>
    /// Must be the first line of the text, or FromBytes rejects the data.
    /// </summary>
    private const string Header = "#cve-fingerprints 1";

    /// <summary>
    /// The <c>created_utc</c> of the database described.
    /// </summary>
    public required string CreatedUtc { get; init; }

    /// <summary>
    /// One fingerprint per CVE, keyed by id.
    /// </summary>
    public required IReadOnlyDictionary<string, CveFingerprint> Cves { get; init; }

    /// <summary>
    /// Fingerprints a readable CVE database.
    /// </summary>
    public static CveFingerprints Compute(string databasePath)
    {
        using SqliteConnection db = CveDatabase.OpenReadOnly(databasePath);
        // A database without created_utc cannot be fingerprinted at all; it throws rather than
        // yielding an empty time.
        string created = CveDatabase.ReadMeta(db).GetValueOrDefault("created_utc")
            ?? throw new InvalidDataException(databasePath + " has no created_utc.");

        // Children accumulate by parent id before the parents are read, so each
        // table is read once and no per-CVE scan is needed.
        Dictionary<long, List<ulong>> children = [];
        // The one-letter tags keep rows from different tables with identical columns from hashing
        // alike. The cast requires affected_id to read back as an integer.
        ReadRows(db, "affected_version", "affected_id", "v", (key, hash) => Add(children, (long)key, hash));
        ReadRows(db, "affected_cpe", "affected_id", "p", (key, hash) => Add(children, (long)key, hash));
        Dictionary<string, List<ulong>> rows = new(StringComparer.Ordinal);
        // cpe_match hashes go straight into the per-CVE lists, which the affected loop below also
        // fills, so one CVE's list mixes both kinds.
        ReadRows(db, "cpe_match", "cve_id", "m", (key, hash) => Add(rows, (string)key, hash));

        using (SqliteCommand select = db.CreateCommand())
        {
            select.CommandText = "SELECT * FROM affected";
            using SqliteDataReader reader = select.ExecuteReader();
            int id = reader.GetOrdinal("id");
            int cve = reader.GetOrdinal("cve_id");
            while (reader.Read())
            {
                StringBuilder text = Row(reader, "a", id);
                if (children.TryGetValue(reader.GetInt64(id), out List<ulong>? kids))
                {
                    // Sorting makes the text independent of read order: children hashed as [b, a]
                    // or [a, b] both append a then b.
                    kids.Sort();
                    foreach (ulong kid in kids)
                        text.Append(kid.ToString("x16", CultureInfo.InvariantCulture)).Append('\u001E');
                }
                // An affected row whose cve_id has no cve row is hashed here but never reaches a
                // fingerprint.
                Add(rows, reader.GetString(cve), Hash64(text));
            }
        }

        Dictionary<string, CveFingerprint> fingerprints = new(StringComparer.Ordinal);
        using (SqliteCommand select = db.CreateCommand())
        {
            select.CommandText = "SELECT * FROM cve";
            using SqliteDataReader reader = select.ExecuteReader();
            int id = reader.GetOrdinal("id");
            int epss = reader.GetOrdinal("epss");
            int percentile = reader.GetOrdinal("epss_percentile");
            // One 8-byte buffer is reused for every child hash; big-endian writing fixes the byte
            // order fed to SHA-256.
            Span<byte> big = stackalloc byte[8];
            while (reader.Read())
            {
                string cveId = reader.GetString(id);
                using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // The epss and epss_percentile columns are left out of the content, so a
                // score-only change keeps Content unchanged and shows only in the score fields.
                sha.AppendData(Encoding.UTF8.GetBytes(Row(reader, "c", epss, percentile).ToString()));
                if (rows.TryGetValue(cveId, out List<ulong>? kids))
                {
                    kids.Sort();
                    foreach (ulong kid in kids)
                    {
                        BinaryPrimitives.WriteUInt64BigEndian(big, kid);
                        sha.AppendData(big);
                    }
                }
                // Content is the first 16 bytes of the SHA-256, as 32 lowercase hex characters; a
                // repeated cve id keeps the last row read.
                fingerprints[cveId] = new CveFingerprint(
                    Convert.ToHexStringLower(sha.GetHashAndReset())[..32],
                    reader.IsDBNull(epss) ? null : reader.GetDouble(epss),
                    reader.IsDBNull(percentile) ? null : reader.GetDouble(percentile));
            }
        }
        return new CveFingerprints { CreatedUtc = created, Cves = fingerprints };
    }

    /// <summary>Writes the gzip of the document, one tab-separated fingerprint per line, in id order.</summary>
    public byte[] ToBytes()
    {
        using MemoryStream bytes = new();
        // leaveOpen is true and the block closes before ToArray, so the gzip trailer is flushed
        // into the still-open MemoryStream.
        using (GZipStream gzip = new(bytes, CompressionLevel.Optimal, true))
        using (StreamWriter writer = new(gzip, new UTF8Encoding(false)) { NewLine = "\n" })
        {
            writer.WriteLine(Header);
            writer.WriteLine("#created_utc\t" + CreatedUtc);
            // Ordinal ordering makes the bytes identical for identical content, whatever the
            // dictionary's enumeration order.
            foreach (KeyValuePair<string, CveFingerprint> pair in Cves.OrderBy(c => c.Key, StringComparer.Ordinal))
                writer.WriteLine($"{pair.Key}\t{pair.Value.Content}\t{Number(pair.Value.Epss)}\t{Number(pair.Value.Percentile)}");
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// Reverses ToBytes: header check, creation line, then one four-field line per CVE; empty score
    /// fields become null.
    /// </summary>
    public static CveFingerprints FromBytes(byte[] data)
    {
        using GZipStream gzip = new(new MemoryStream(data), CompressionMode.Decompress);
        using StreamReader reader = new(gzip, Encoding.UTF8);
        if (reader.ReadLine() != Header)
            throw new InvalidDataException("Not a fingerprint file of format 1.");
        string? created = reader.ReadLine();
        if (created is null || !created.StartsWith("#created_utc\t", StringComparison.Ordinal))
            throw new InvalidDataException("The fingerprint file has no creation time.");

        Dictionary<string, CveFingerprint> cves = new(StringComparer.Ordinal);
        string? line;
        // The writer's final newline does not yield an empty last line, because ReadLine returns
        // null at the end of the stream.
        while ((line = reader.ReadLine()) is not null)
        {
            string[] bits = line.Split('\t');
            // Exactly four fields are required, so an empty score must still appear as an empty
            // field between tabs.
            if (bits.Length != 4) throw new InvalidDataException("Malformed fingerprint line: " + line);
            // A repeated id keeps the last line.
            cves[bits[0]] = new CveFingerprint(bits[1], Parse(bits[2]), Parse(bits[3]));
        }
        return new CveFingerprints { CreatedUtc = created["#created_utc\t".Length..], Cves = cves };
    }

    /// <summary>
    /// "R" formatting lets Parse recover the same double; null is written as an empty field.
    /// </summary>
    private static string Number(double? value) => value?.ToString("R", CultureInfo.InvariantCulture) ?? "";
    private static double? Parse(string text) => text.Length == 0 ? null : double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    private static void Add<TKey>(Dictionary<TKey, List<ulong>> map, TKey key, ulong hash)
    {
        // The list is created on the first hash for a key and appended to afterwards.
        if (!map.TryGetValue(key, out List<ulong>? list)) map[key] = list = [];
        list.Add(hash);
    }

    /// <summary>Reads every row of a content table once, calling <paramref name="add"/> with the key and the row's hash.</summary>
    private static void ReadRows(SqliteConnection db, string table, string keyColumn, string tag, Action<object, ulong> add)
    {
        using SqliteCommand select = db.CreateCommand();
        select.CommandText = "SELECT * FROM " + table;
        using SqliteDataReader reader = select.ExecuteReader();
        int key = reader.GetOrdinal(keyColumn);
        while (reader.Read())
            add(reader.GetValue(key), Hash64(Row(reader, tag, key)));
    }

    /// <summary>One row's content: every column but the skipped ones, tagged with the tag and column name.</summary>
    private static StringBuilder Row(SqliteDataReader r, string tag, params int[] skip)
    {
        StringBuilder text = new(tag);
        for (int i = 0; i < r.FieldCount; i++)
        {
            if (Array.IndexOf(skip, i) >= 0)
                continue;
            text.Append('\u001F').Append(r.GetName(i)).Append('=');
            object value = r.GetValue(i);
            // The type letter separates equal-looking values: integer 1 gives I1, text "1" gives
            // T1, and NULL gives N.
            switch (value)
            {
                case DBNull: text.Append('N'); break;
                case long n: text.Append('I').Append(n.ToString(CultureInfo.InvariantCulture)); break;
                case double d: text.Append('R').Append(d.ToString("R", CultureInfo.InvariantCulture)); break;
                case string s: text.Append('T').Append(s); break;
                case byte[] b: text.Append('B').Append(Convert.ToHexString(b)); break;
                default: text.Append('?').Append(Convert.ToString(value, CultureInfo.InvariantCulture)); break;
            }
        }
        return text;
    }

    /// <summary>
    /// Takes the first 8 bytes of the row text's SHA-256, read big-endian, as the row's 64-bit
    /// hash.
    /// </summary>
    private static ulong Hash64(StringBuilder text) => BinaryPrimitives.ReadUInt64BigEndian(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
}

/// <summary>How much of a dump is genuinely new.</summary>
public sealed record CveDeltaSummary(int Changed, int Removed, int ScoresOnly)
{
    /// <summary>
    /// True only when all three counts are zero.
    /// </summary>
    public bool IsEmpty => Changed == 0 && Removed == 0 && ScoresOnly == 0;
}
