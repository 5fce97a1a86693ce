/*
 * Turns a set of scan report files into one StatsResult and writes it out as a per-machine CSV, a
 * review-sample CSV and a JSON summary. FindReports resolves folders and files into a sorted,
 * de-duplicated list of full paths. Aggregate parses each report through Read, collecting one
 * MachineStats per file plus all of its hits, and records any file that fails instead of stopping.
 * From the pooled hits it ranks CVEs and components and draws a seeded sample. The writers only
 * read that finished result, so Aggregate has to run before any of them.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using MelsaRa.AppBuster.CveDb.Matching;
using MelsaRa.AppBuster.Sbom;

namespace MelsaRa.AppBuster.CveDb.Reports;

/// <summary>
/// Read-only analysis of report folders: one machine per *.cve-report.json. No new matching — everything is already in the reports.
/// </summary>
public static class StatsAggregator
{
    public const int DefaultSampleSize = 50;
    /// <summary>
    /// Caps both the topCves and the topComponents lists.
    /// </summary>
    const int TopCount = 20;

    public static IReadOnlyList<string> FindReports(IEnumerable<string> paths)
    {
        // Paths that are neither an existing folder nor an existing file are silently ignored.
        var list = new List<string>();
        foreach (var p in paths)
        {
            if (Directory.Exists(p))
                // It keeps going through the whole tree — reportSubFolders writes deeper inside.
                list.AddRange(Directory.GetFiles(p, "*.cve-report.json", SearchOption.AllDirectories));
            else if (File.Exists(p))
                list.Add(p);
        }
        // Full paths are de-duplicated and sorted case-insensitively, so "a.cve-report.json" given
        // both directly and through its folder is read once, and the order is stable from run to
        // run. That stable order is what makes the seeded sample repeatable.
        return list.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The same reports with the same seed always give the same sample; a different seed gives a
    /// different draw over the same hits.
    /// </summary>
    public static StatsResult Aggregate(IReadOnlyList<string> reports, int sampleSize = DefaultSampleSize, int seed = 1)
    {
        var machines = new List<MachineStats>();
        var hits = new List<SampleHit>();
        var skipped = new List<(string, string)>();
        foreach (var file in reports)
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllBytes(file));
                // The machine and its hits are added only after Read returns, so a report that
                // fails midway contributes neither and leaves no partial rows.
                var (m, h) = Read(file, doc.RootElement);
                machines.Add(m);
                hits.AddRange(h);
            }
            // A bad report can't stop all the rest — and it tells you which one it is.
            catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException or IOException)
            {
                skipped.Add((file, ex.Message));
            }
        }
        // Only "certain" hits count here. Machines is the number of distinct report file names,
        // and Report holds the bare name, so equal names in different folders count once. Ties go
        // to CVEs with any KEV hit, then to ordinal CVE order.
        var topCves = hits.Where(h => h.Confidence == "certain").GroupBy(h => h.Cve)
            .Select(g => (Cve: g.Key, Machines: g.Select(h => h.Report).Distinct().Count(), Kev: g.Any(h => h.Kev)))
            .OrderByDescending(t => t.Machines).ThenByDescending(t => t.Kev).ThenBy(t => t.Cve, StringComparer.Ordinal).Take(TopCount).ToList();
        // Unlike topCves, this uses every hit, uncertain ones included. A hit without a component
        // is grouped under its cleaned program name. Ties go to the higher total hit count, then
        // to the name.
        var topComponents = hits.GroupBy(h => h.Component ?? ProgramKey(h.Program))
            .Select(g => (Name: g.Key, Machines: g.Select(h => h.Report).Distinct().Count(), Hits: g.Count()))
            .OrderByDescending(t => t.Machines).ThenByDescending(t => t.Hits).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).Take(TopCount).ToList();
        return new StatsResult
        {
            Machines = machines,
            Sample = DrawSample(hits, sampleSize, seed),
            TopCves = topCves,
            TopComponents = topComponents,
            Skipped = skipped,
        };
    }

    static string ProgramKey(string program) => ProductName.Clean(program);

    /// <summary>Definite findings plus possible ones, in two separate groups sized so that possible ones can actually be shown.</summary>
    internal static List<SampleHit> DrawSample(List<SampleHit> hits, int size, int seed)
    {
        // Both shuffles draw from this one generator in turn, so changing their order or the input
        // order changes the sample.
        var rnd = new Random(seed);
        var definite = hits.Where(h => h.Confidence == "certain").OrderBy(_ => rnd.Next()).ToList();
        // Anything that isn't exactly "certain" lands here, including hits whose confidence Read
        // defaulted.
        var uncertain = hits.Where(h => h.Confidence != "certain").OrderBy(_ => rnd.Next()).ToList();
        // Possible ones are capped at half — there are usually far fewer of them than definite ones, and a head count of 50 would otherwise be 49 to 1.
        var nFalse = Math.Min(uncertain.Count, size / 2);
        // Definite hits fill whatever room the possible ones leave.
        var nTrue = Math.Min(definite.Count, size - nFalse);
        // Recomputing gives unused definite room back to possible hits. With size 50, 3 certain
        // and 100 uncertain: nFalse = 25, nTrue = 3, then nFalse = min(100, 47) = 47, giving 50.
        // With 200 certain and 10 uncertain: 10, 40, 10.
        nFalse = Math.Min(uncertain.Count, size - nTrue);
        // The random order is dropped: the final list is grouped by report, then program, then
        // CVE, which makes manual review easier.
        return definite.Take(nTrue).Concat(uncertain.Take(nFalse))
            .OrderBy(h => h.Report, StringComparer.OrdinalIgnoreCase).ThenBy(h => h.Program, StringComparer.OrdinalIgnoreCase)
            .ThenBy(h => h.Cve, StringComparer.Ordinal).ToList();
    }

    static (MachineStats, List<SampleHit>) Read(string file, JsonElement root)
    {
        var report = Path.GetFileName(file);
        // "summary" and "hits" are required; a missing one throws KeyNotFoundException and
        // Aggregate skips the report. "componentScan" and "system" are optional: the default
        // element has an Undefined kind, so Int, Long and Str give 0 or null for it.
        var summary = root.GetProperty("summary");
        var cs = summary.TryGetProperty("componentScan", out var cs0) ? cs0 : default;
        var system = root.TryGetProperty("system", out var sys) ? sys : default;
        var m = new MachineStats
        {
            Report = report,
            Os = string.Join(' ', new[] { Str(system, "os"), Str(system, "osDisplayVersion") }.Where(x => x != null)),
            Programs = Int(summary, "programs"),
            ProgramsChecked = Int(summary, "programsChecked"),
            BuiltInLibraries = Int(summary, "builtInLibraries"),
            ComponentsMapped = Int(summary, "componentsMapped"),
            ProgramsSearched = Int(cs, "programsScanned"),
            ProgramsWithoutFolder = Int(cs, "programsWithoutFolder"),
            ProgramsWithLibraries = Int(cs, "programsWithComponents"),
            LibrariesWithoutVersion = Int(cs, "componentsWithoutVersion"),
            Hits = Int(summary, "hits"), Certain = Int(summary, "certain"), Uncertain = Int(summary, "uncertain"),
            Kev = Int(summary, "kev"), DistinctCves = Int(summary, "distinctCves"),
            ScanMs = Long(cs, "durationMs"), MatchMs = Long(summary, "durationMs"),
        };
        var sample = new List<SampleHit>();
        // A "hits" value that isn't an array throws InvalidOperationException, which Aggregate
        // catches.
        foreach (var h in root.GetProperty("hits").EnumerateArray())
        {
            // Defaults keep every hit usable: program and CVE become "?", and confidence becomes
            // "uncertain". KEV is true only for a literal JSON true. CVSS is kept only when
            // it is a JSON number that TryGetDouble reads; any other value there becomes null.
            sample.Add(new SampleHit(report, Str(h, "program") ?? "?", Str(h, "component"), Str(h, "version"),
                Str(h, "cve") ?? "?", Str(h, "confidence") ?? "uncertain",
                h.TryGetProperty("kev", out var kev) && kev.ValueKind == JsonValueKind.True,
                h.TryGetProperty("cvss", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetDouble(out var d) ? d : null,
                Str(h, "cveVendor"), Str(h, "cveProduct"), Str(h, "range"), Str(h, "reason")));
        }
        return (m, sample);
    }

    // --- Writers ---

    static readonly string[] MachineHeaders = ["Report", "OS", "Programs", "ProgramsChecked", "BuiltInLibraries", "ComponentsMapped", "ProgramsSearched", "ProgramsWithoutFolder", "ProgramsWithLibraries", "LibrariesWithoutVersion", "Hits", "Certain", "Uncertain", "KEV", "DistinctCVEs", "ScanMs", "MatchMs"];

    public static void WriteMachinesCsv(StatsResult r, Stream stream, CultureInfo culture)
    {
        var sep = CsvText.SeparatorFor(culture);
        // The order must match MachineHeaders from its third entry on: 17 headers, 2 text columns
        // and these 15 numbers.
        double[] Vals(MachineStats m) => [m.Programs, m.ProgramsChecked, m.BuiltInLibraries, m.ComponentsMapped,
            m.ProgramsSearched, m.ProgramsWithoutFolder, m.ProgramsWithLibraries, m.LibrariesWithoutVersion,
            m.Hits, m.Certain, m.Uncertain, m.Kev, m.DistinctCves, m.ScanMs, m.MatchMs];
        // The BOM and CRLF line ends are written, and leaveOpen leaves the stream with the caller.
        // Disposing the writer at the end of the method flushes it.
        using var w = new StreamWriter(stream, new UTF8Encoding(true), 65536, leaveOpen: true) { NewLine = "\r\n" };
        w.WriteLine(string.Join(sep, MachineHeaders));
        foreach (var m in r.Machines)
            w.WriteLine(Line(sep, culture, m.Report, m.Os, Vals(m), "0"));
        // Summary rows are written only when there is at least one machine, because Average and
        // Max throw on an empty sequence.
        if (r.Machines.Count > 0)
        {
            var all = MachineHeaders.Length;
            double[] Cols(Func<double[], double> agg) =>
            [.. Enumerable.Range(2, all - 2).Select(i => agg(r.Machines.Select(m => Vals(m)[i - 2]).ToArray()))];
            w.WriteLine(Line(sep, culture, "TOTAL", null, Cols(c => c.Sum()), "0"));
            w.WriteLine(Line(sep, culture, "AVERAGE", null, Cols(c => c.Average()), "0.0"));
            w.WriteLine(Line(sep, culture, "MEDIAN", null, Cols(Median), "0.0"));
            w.WriteLine(Line(sep, culture, "MAX", null, Cols(c => c.Max()), "0"));
        }
    }

    /// <summary>
    /// The two text cells go through CsvText.Escape with the separator; the numbers are formatted
    /// in the given culture.
    /// </summary>
    static string Line(char sep, CultureInfo culture, string first, string? second, double[] numbers, string format)
    => string.Join(sep, new[] { CsvText.Escape(first, sep), CsvText.Escape(second, sep) }
        .Concat(numbers.Select(n => n.ToString(format, culture))));

    public static double Median(double[] values)
    {
        // Sorts a copy, so the caller's array keeps its order.
        var s = values.OrderBy(v => v).ToArray();
        var n = s.Length;
        // The neutral middle value — the average instead drags with every extreme.
        return n == 0 ? 0 : n % 2 == 1 ? s[n / 2] : (s[(n / 2) - 1] + s[n / 2]) / 2.0;
    }

    /// <summary>Raw values — Verdict and Note are filled in by hand.</summary>
    public static void WriteSampleCsv(StatsResult r, Stream stream, CultureInfo culture)
    {
        var sep = CsvText.SeparatorFor(culture);
        using var w = new StreamWriter(stream, new UTF8Encoding(true), 65536, leaveOpen: true) { NewLine = "\r\n" };
        // The header has 14 columns, but the rows carry 12 values, so the two verdict columns stay
        // empty.
        w.WriteLine(string.Join(sep, "Report", "Program", "Component", "Version", "CVE", "Confidence", "KEV", "CVSS", "CveVendor", "CveProduct", "Range", "Reason", "Verdict (TP/FP/?)", "Note"));
        foreach (var h in r.Sample)
            w.WriteLine(string.Join(sep, new[] { h.Report, h.Program, h.Component, h.Version, h.Cve, h.Confidence, h.Kev ? "yes" : "no", h.Cvss?.ToString("0.0", culture), h.CveVendor, h.CveProduct, h.Range, h.Reason }.Select(v => CsvText.Escape(v, sep))));
    }

    public static void WriteSummaryJson(StatsResult r, Stream stream)
    {
        // The relaxed encoder leaves non-ASCII text unescaped. Disposing the writer flushes it to
        // the caller's stream.
        using var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        w.WriteStartObject();
        w.WriteNumber("machines", r.Machines.Count);
        // Covers 13 of the 15 machine figures; ProgramsSearched and ProgramsWithLibraries appear
        // only in the CSV.
        foreach (var (name, f) in new (string, Func<MachineStats, double>)[] { ("programs", m => m.Programs), ("programsChecked", m => m.ProgramsChecked), ("builtInLibraries", m => m.BuiltInLibraries), ("componentsMapped", m => m.ComponentsMapped), ("programsWithoutFolder", m => m.ProgramsWithoutFolder), ("librariesWithoutVersion", m => m.LibrariesWithoutVersion), ("hits", m => m.Hits), ("certain", m => m.Certain), ("uncertain", m => m.Uncertain), ("kev", m => m.Kev), ("distinctCves", m => m.DistinctCves), ("scanMs", m => m.ScanMs), ("matchMs", m => m.MatchMs) })
        {
            var v = r.Machines.Select(f).ToArray();
            w.WriteStartObject(name);
            // Unlike the CSV writer, an empty machine list still writes this block, with zeros.
            // The average is rounded to one decimal; the median is not.
            w.WriteNumber("total", v.Sum()); w.WriteNumber("average", Math.Round(v.Length == 0 ? 0 : v.Average(), 1));
            w.WriteNumber("median", Median(v));
            w.WriteNumber("max", v.Length == 0 ? 0 : v.Max());
            w.WriteEndObject();
        }
        w.WriteStartArray("topCves");
        foreach (var (cve, machines, kev) in r.TopCves)
        { w.WriteStartObject(); w.WriteString("cve", cve); w.WriteNumber("machines", machines); w.WriteBoolean("kev", kev); w.WriteEndObject(); }
        w.WriteEndArray();
        w.WriteStartArray("topComponents");
        foreach (var (name, machines, hits) in r.TopComponents)
        { w.WriteStartObject(); w.WriteString("name", name); w.WriteNumber("machines", machines); w.WriteNumber("hits", hits); w.WriteEndObject(); }
        w.WriteEndArray();
        // This is the number actually drawn, which can be below the requested size when there are
        // fewer hits.
        w.WriteNumber("sampleSize", r.Sample.Count);
        w.WriteStartArray("skipped");
        foreach (var (file, why) in r.Skipped)
        { w.WriteStartObject(); w.WriteString("file", Path.GetFileName(file)); w.WriteString("error", why); w.WriteEndObject(); }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    // Wrong type or missing → 0 or null, not a crash.
    internal static int Int(JsonElement e, string p) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var v) && v.TryGetInt32(out var n) ? n : 0;
    /// <summary>
    /// Long uses TryGetInt64, so durations beyond the Int32 range still read. A number with a
    /// fractional part fails the integer parse and yields 0, as in Int.
    /// </summary>
    internal static long Long(JsonElement e, string p) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var v) && v.TryGetInt64(out var n) ? n : 0;
    internal static string? Str(JsonElement e, string p) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
