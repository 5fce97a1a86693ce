/*
 * Turns a database file's meta table into a record of build metadata plus file size, and judges
 * its age against a time the caller passes in. TryRead opens the file with
 * CveDatabase.OpenReadOnly, which checks the schema, then reads the meta table again and passes it
 * with the file length to FromMeta. The listed failure kinds become null instead of exceptions.
 * FromMeta requires created_utc. Other keys are optional: text fields stay null and dates become
 * null when missing or unparsable, and counts become 0.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace MelsaRa.AppBuster.CveDb.Updating;

/// <summary>Build metadata of the offline CVE database, read from its meta table.</summary>
public sealed record CveDatabaseInfo
{
    public required string Path { get; init; }
    public required DateTimeOffset Created { get; init; }
    public string? Release { get; init; }
    public long Cves { get; init; }
    public long KevCves { get; init; }
    public string? VendorFilter { get; init; }
    public long SizeBytes { get; init; }
    public DateTimeOffset? CveListAsOf { get; init; }
    public string? KevCatalogVersion { get; init; }
    public DateTimeOffset? KevReleased { get; init; }
    public DateTimeOffset? EpssScoreDate { get; init; }
    public string? EpssModelVersion { get; init; }

    /// <summary>
    /// Fractional days, negative when Created is later than now; 10.5 days gives IsAging true and
    /// IsOutdated false.
    /// </summary>
    public double AgeDays(DateTimeOffset now) => (now - Created).TotalDays;
    /// <summary>Older than a week.</summary>
    public bool IsAging(DateTimeOffset now) => AgeDays(now) > 7;
    /// <summary>Older than 30 days.</summary>
    public bool IsOutdated(DateTimeOffset now) => AgeDays(now) > 30;

    /// <summary>Null when the file is missing or not a readable database of this schema.</summary>
    public static CveDatabaseInfo? TryRead(string path)
    {
        // Returns null for a missing file without raising and catching an exception.
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            using SqliteConnection conn = CveDatabase.OpenReadOnly(path);
            // OpenReadOnly reads the meta table only for its check and does not return it, so it
            // is read again here.
            Dictionary<string, string> meta = CveDatabase.ReadMeta(conn);
            return FromMeta(path, meta, new FileInfo(path).Length);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static CveDatabaseInfo? FromMeta(string path, IReadOnlyDictionary<string, string> meta, long size)
    {
        // A timestamp without an offset is taken as UTC and the result is normalized to offset
        // zero; a missing or unparsable created_utc makes the whole record null.
        if (!(meta.TryGetValue("created_utc", out string? created) && DateTimeOffset.TryParse(created, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset utc)))
        {
            return null;
        }
        return new CveDatabaseInfo
        {
            Path = path,
            Created = utc,
            Release = meta.GetValueOrDefault("cvelist_release"),
            Cves = Number(meta, "count_cve"),
            KevCves = Number(meta, "count_kev"),
            VendorFilter = meta.GetValueOrDefault("vendor_filter"),
            SizeBytes = size,
            CveListAsOf = ReleaseTime(meta.GetValueOrDefault("cvelist_release")),
            KevCatalogVersion = meta.GetValueOrDefault("kev_catalog_version"),
            KevReleased = Time(meta.GetValueOrDefault("kev_date_released")),
            EpssScoreDate = Time(meta.GetValueOrDefault("epss_score_date")),
            EpssModelVersion = meta.GetValueOrDefault("epss_model_version"),
        };
    }

    /// <summary>cve_2026-05-29_1125Z → the UTC time encoded in the CVE list release name.</summary>
    internal static DateTimeOffset? ReleaseTime(string? release)
    {
        // Matches names of the form cve_YYYY-MM-DD_HHMMZ and rebuilds them as "YYYY-MM-DD HH:mm"
        // for exact parsing; null input is matched as an empty string and fails, and an impossible
        // time such as hour 25 fails the parse and gives null.
        Match match = Regex.Match(release ?? string.Empty, @"^cve_(\d{4}-\d{2}-\d{2})_(\d{2})(\d{2})Z$");
        return match.Success
            && DateTimeOffset.TryParseExact($"{match.Groups[1].Value} {match.Groups[2].Value}:{match.Groups[3].Value}", "yyyy-MM-dd HH:mm",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset utc)
            ? utc
            : null;
    }

    /// <summary>
    /// A null or unparsable value gives null; values without an offset are assumed to be UTC.
    /// </summary>
    private static DateTimeOffset? Time(string? value) => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset time) ? time : null;

    /// <summary>
    /// Allows a sign and surrounding whitespace; a missing key or text such as "1,234" gives 0, so
    /// 0 cannot be told apart from a real zero count.
    /// </summary>
    private static long Number(IReadOnlyDictionary<string, string> meta, string key) =>
        meta.TryGetValue(key, out string? v) && long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : 0;
}
