/*
 * Turns one matching pass into a single handover file, either as a spreadsheet-style CSV or as
 * indented JSON. MatchSummary carries the counts, and MatchReport holds them together with the
 * inventory, the database details and one row per hit, each row pairing a program and optional
 * component with its hit. WriteCsv writes a header line from CsvHeaders, then one line per row,
 * with numbers formatted in the given culture. WriteJson writes tool and source details, the
 * database keys in a fixed order, system and summary objects, and then the hits array. Both
 * writers leave the caller's stream open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using MelsaRa.AppBuster.CveDb.Matching;
using MelsaRa.AppBuster.Sbom;

namespace MelsaRa.AppBuster.CveDb.Reports;

/// <summary>
/// Summary shown at the end and in the report.
/// </summary>
public sealed record MatchSummary
{
    public int Programs { get; init; }
    public int ProgramsChecked { get; init; }
    public int BuiltInLibraries { get; init; }
    public bool OperatingSystemChecked { get; init; }
    public int ComponentsChecked { get; init; }
    public int ComponentsMapped { get; init; }
    public int Hits { get; init; }
    public int Certain { get; init; }
    public int Uncertain { get; init; }
    public int Kev { get; init; }
    public int DistinctCves { get; init; }
    public int ProgramsWithHits { get; init; }
    /// <summary>
    /// Written to JSON as whole milliseconds, with the fraction cut off.
    /// </summary>
    public TimeSpan Duration { get; init; }
}

/// <summary>
/// One matching pass as a handover document: everything a reader needs from a single file,
/// which program (and which component of it) each hit belongs to, under what confidence and
/// valid-from–to comparison, plus what the match otherwise looked at (system, mapping, scope).
///
/// JSON writing is done by hand on top of <see cref="Utf8JsonWriter"/> so that empty optional
/// fields are left out.
/// </summary>
public sealed record MatchReport
{
    /// <summary>
    /// Only the file name part reaches the JSON output, and any directory is dropped there.
    /// </summary>
    public required string SbomFile { get; init; }
    /// <summary>
    /// Set when the report object is built unless given; WriteJson converts it to UTC before
    /// formatting.
    /// </summary>
    public DateTimeOffset Created { get; init; } = DateTimeOffset.UtcNow;
    public string? ToolVersion { get; init; }

    /// <summary>Preserved as dictionary so the report shows what was there — and only what was there.</summary>
    public required IReadOnlyDictionary<string, string> Database { get; init; }

    public required SoftwareInventory Inventory { get; init; }
    public required MatchSummary Summary { get; init; }
    public required IReadOnlyList<MatchRow> Rows { get; init; }

    /// <summary>
    /// The order here must match the field array in WriteCsv, since headers and values are joined
    /// by position; adding a column means changing both.
    /// </summary>
    public static IReadOnlyList<string> CsvHeaders { get; } =
    [
        "Program", "Component", "Version", "CVE", "CVSS", "KEV", "EPSS", "Confidence",
        "Severity", "CvssVersion", "EpssPercentile", "CveVendor", "CveProduct", "Range",
        "Reason", "IdentifiedBy", "DataSource", "Title",
    ];

    public void WriteCsv(Stream stream, CultureInfo? culture = null)
    {
        // A null culture falls back to the current one. The same culture chooses the separator and
        // formats CVSS, EPSS and percentile, so one setting shapes the whole file.
        culture ??= CultureInfo.CurrentCulture;
        var sep = CsvText.SeparatorFor(culture);

        // The byte-order mark marks the text as UTF-8 for programs that check for it. leaveOpen
        // keeps the caller's stream usable after the writer is disposed and flushed at the end of
        // the method.
        using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true), 64 * 1024, leaveOpen: true);
        // Line ends are fixed to CRLF, so the output is the same on every platform.
        writer.NewLine = "\r\n";
        writer.WriteLine(string.Join(sep, CsvHeaders));
        foreach (var r in Rows)
        {
            var h = r.Hit;
            string?[] fields =
            [
                r.Program,
                r.Component,
                r.Version,
                h.CveId,
                h.Cvss?.ToString("0.0", culture),
                h.Kev ? "yes" : "no",
                h.Epss?.ToString("0.00000", culture),
                h.Confidence == MatchConfidence.Certain ? "certain" : "uncertain",
                h.Severity,
                h.CvssVersion,
                h.EpssPercentile?.ToString("0.00000", culture),
                h.CveVendor,
                h.CveProduct,
                h.Range,
                h.Reason,
                h.IdentifiedBy,
                h.DataSource,
                h.Title,
            ];
            // Each value, null ones included, passes through CsvText.Escape together with the
            // active separator before the join.
            writer.WriteLine(string.Join(sep, fields.Select(v => CsvText.Escape(v, sep))));
        }
    }

    private static readonly JsonWriterOptions JsonOptions = new() { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public void WriteJson(Stream stream)
    {
        // Disposing the writer at the end of the method flushes the buffered JSON to the stream.
        using var j = new Utf8JsonWriter(stream, JsonOptions);
        j.WriteStartObject();

        j.WriteString("tool", "Contoso AppBuster cve-db");
        Opt(j, "toolVersion", ToolVersion);
        // Seconds precision with a literal Z, so 14:30:05.9 at offset +02:00 is written as
        // 12:30:05Z with the fraction dropped.
        j.WriteString("created", Created.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        j.WriteString("sbom", Path.GetFileName(SbomFile));

        j.WriteStartObject("database");
        // Only these keys are written, in this order; a missing key is skipped, and any other key
        // in Database never appears.
        string[] order = ["cvelist_release", "created_utc", "kev_catalog_version", "epss_score_date", "vendor_filter", "count_cve"];
        foreach (var key in order)
        {
            if (Database.TryGetValue(key, out var value))
            {
                j.WriteString(key, value);
            }
        }
        j.WriteEndObject();

        j.WriteStartObject("system");
        Opt(j, "os", Inventory.System.OsName);
        Opt(j, "osVersion", Inventory.System.OsVersion);
        Opt(j, "osDisplayVersion", Inventory.System.OsDisplayVersion);
        j.WriteBoolean("anonymized", Inventory.IsAnonymized);
        j.WriteEndObject();

        var s = Summary;
        j.WriteStartObject("summary");
        j.WriteNumber("programs", s.Programs);
        j.WriteNumber("programsChecked", s.ProgramsChecked);
        j.WriteNumber("builtInLibraries", s.BuiltInLibraries);
        j.WriteBoolean("operatingSystemChecked", s.OperatingSystemChecked);
        j.WriteNumber("componentsChecked", s.ComponentsChecked);
        j.WriteNumber("componentsMapped", s.ComponentsMapped);
        j.WriteNumber("hits", s.Hits);
        j.WriteNumber("certain", s.Certain);
        j.WriteNumber("uncertain", s.Uncertain);
        j.WriteNumber("kev", s.Kev);
        j.WriteNumber("distinctCves", s.DistinctCves);
        j.WriteNumber("programsWithHits", s.ProgramsWithHits);
        // The cast truncates, so 1234.9 ms becomes 1234.
        j.WriteNumber("durationMs", (long)s.Duration.TotalMilliseconds);

        // The component scan block sits inside summary and is left out entirely when the inventory
        // has no scan result.
        if (Inventory.ComponentScan is { } scan)
        {
            j.WriteStartObject("componentScan");
            j.WriteNumber("programsConsidered", scan.ProgramsConsidered);
            j.WriteNumber("programsScanned", scan.ProgramsScanned);
            j.WriteNumber("programsWithoutFolder", scan.ProgramsWithoutFolder);
            j.WriteNumber("programsWithComponents", scan.ProgramsWithComponents);
            j.WriteNumber("componentsFound", scan.ComponentsFound);
            j.WriteNumber("componentsWithoutVersion", scan.ComponentsWithoutVersion);
            j.WriteNumber("durationMs", (long)scan.Duration.TotalMilliseconds);
            j.WriteEndObject();
        }
        // Closes summary, which was opened above the component scan block.
        j.WriteEndObject();

        j.WriteStartArray("hits");
        foreach (var r in Rows)
        {
            var h = r.Hit;
            j.WriteStartObject();
            j.WriteString("program", r.Program);
            Opt(j, "component", r.Component);
            Opt(j, "version", r.Version);
            j.WriteString("cve", h.CveId);
            // Numeric fields without a value are left out rather than written as null, matching
            // what Opt does for text.
            if (h.Cvss is { } cvss)
            {
                j.WriteNumber("cvss", cvss);
            }
            Opt(j, "cvssVersion", h.CvssVersion);
            Opt(j, "severity", h.Severity);
            j.WriteBoolean("kev", h.Kev);
            if (h.Epss is { } epss)
            {
                j.WriteNumber("epss", epss);
            }
            if (h.EpssPercentile is { } pct)
            {
                j.WriteNumber("epssPercentile", pct);
            }
            // Same mapping as in the CSV: anything but Certain is uncertain.
            j.WriteString("confidence", h.Confidence == MatchConfidence.Certain ? "certain" : "uncertain");
            Opt(j, "cveVendor", h.CveVendor);
            Opt(j, "cveProduct", h.CveProduct);
            Opt(j, "range", h.Range);
            // Unlike the optional fields, these three keys are always written.
            j.WriteString("reason", h.Reason);
            j.WriteString("identifiedBy", h.IdentifiedBy);
            j.WriteString("dataSource", h.DataSource);
            Opt(j, "title", h.Title);
            j.WriteEndObject();
        }
        j.WriteEndArray();

        j.WriteEndObject();
    }

    /// <summary>
    /// Null and empty strings both leave the key out, so a reader sees only fields with content.
    /// </summary>
    private static void Opt(Utf8JsonWriter j, string name, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            j.WriteString(name, value);
        }
    }
}
