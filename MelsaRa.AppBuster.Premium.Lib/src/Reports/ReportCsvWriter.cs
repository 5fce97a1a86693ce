/*
 * Writes a report as three UTF-8 CSV files with a byte order mark: software, security findings and
 * actions. All three share one separator taken from the culture by CsvInventoryWriter. The
 * software file goes through the generic inventory writer with an extra update column. The other
 * two are built line by line with fixed English headers and invariant-culture numbers and dates.
 * Every field is escaped by CsvInventoryWriter.Escape against the chosen separator.
 */
using System.Globalization;
using System.IO;
using System.Text;
using MelsaRa.AppBuster.LibEngine.History;
using MelsaRa.AppBuster.Sbom;

namespace MelsaRa.AppBuster.Premium.Lib.Reports;

/// <summary>
/// Writes a report as CSV files, one per table, to open in a spreadsheet.
/// </summary>
public static class ReportCsvWriter
{
    /// <summary>
    /// Writes the files next to <paramref name="basePath"/> and returns
    /// their names. Each file is the path without its extension plus a
    /// suffix and .csv.
    /// </summary>
    /// <param name="culture">
    /// The culture whose list separator is used, current culture when omitted.
    /// </param>
    public static IReadOnlyList<string> Write(ReportData report, string basePath, CultureInfo? culture = null)
    {
        char separator = CsvInventoryWriter.SeparatorFor(culture ?? CultureInfo.CurrentCulture);
        string directory = Path.GetDirectoryName(basePath) ?? string.Empty;
        // The extension is dropped and the suffix added. For example, C:\r\report.html becomes
        // C:\r\report-software.csv. A bare name such as report.html has an empty directory, so the
        // files land relative to the current directory.
        string stem = Path.Combine(directory, Path.GetFileNameWithoutExtension(basePath));

        string software = stem + "-software.csv";
        string security = stem + "-security.csv";
        string actions = stem + "-actions.csv";

        // The UTF8Encoding(true) argument writes a byte order mark so spreadsheets detect UTF-8.
        // Existing files with these names are overwritten.
        File.WriteAllText(software, SoftwareCsv(report, separator), new UTF8Encoding(true));
        // The security and action lines are produced lazily while the file is being written.
        WriteFile(security, SecurityLines(report, separator));
        WriteFile(actions, ActionLines(report, separator));
        return [software, security, actions];
    }

    public static string SoftwareCsv(ReportData report, char separator)
    {
        // Keys compare by reference, so two items that compare equal still keep their own update
        // versions. Lookups work because the same instances are passed in Items below.
        Dictionary<InventoryItem, string?> updates = new(ReferenceEqualityComparer.Instance);
        foreach (ReportApp app in report.Apps)
        {
            updates[app.Item] = app.UpdateVersion;
        }

        // The generic writer writes the inventory columns; the report adds
        // the update version.
        var inventory = new SoftwareInventory
        {
            ToolName = report.Product,
            ToolVersion = report.ProductVersion,
            System = new InventorySystemInfo { ComputerName = report.Computer },
            Items = report.Apps.Select(a => a.Item).ToList(),
        };
        // The extra column is filled per item through the map, and an app without an update gives
        // null.
        return CsvInventoryWriter.ToCsv(inventory, separator,
        [
            ("UpdateVersion", item => updates.TryGetValue(item, out string? v) ? v : null),
        ]);
    }

    public static IEnumerable<string> SecurityLines(ReportData report, char separator)
    {
        yield return Join(separator, "Program", "Version", "Library", "Cve", "Confirmed",
            "Severity", "Cvss", "Kev", "Epss", "UpdateVersion", "DatabaseDate");
        // Without a security result, the file holds only the header line.
        if (report.Security is null)
        {
            yield break;
        }

        // Every row repeats the same database date in yyyy-MM-dd form, or an empty field when the
        // date is unknown.
        string database = report.Security.DatabaseCreatedUtc?.ToString("yyyy-MM-dd",
            CultureInfo.InvariantCulture) ?? string.Empty;
        foreach (ReportFinding finding in report.Security.Findings)
        {
            // CVSS is written with one decimal, and EPSS with up to five decimals without trailing
            // zeros, so 0.12 stays "0.12". Both use a dot whatever the culture.
            yield return Join(separator,
                finding.Program,
                finding.Version,
                finding.Library,
                finding.CveId,
                Bool(finding.Confirmed),
                finding.Severity,
                finding.Cvss?.ToString("0.0", CultureInfo.InvariantCulture),
                Bool(finding.Kev),
                finding.Epss?.ToString("0.#####", CultureInfo.InvariantCulture),
                finding.UpdateVersion,
                database);
        }
    }

    public static IEnumerable<string> ActionLines(ReportData report, char separator)
    {
        yield return Join(separator, "TimeUtc", "Action", "Outcome", "App", "Version",
            "Publisher", "Scope", "Detail", "User", "Machine", "Source");
        foreach (HistoryEntry entry in report.Actions)
        {
            // The time is written in UTC with a literal Z. Action and outcome are enum names, not
            // the translated texts of the HTML page.
            yield return Join(separator,
                entry.Utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                entry.Action.ToString(),
                entry.Outcome.ToString(),
                entry.App, entry.Version, entry.Publisher, entry.Scope, entry.Detail,
                entry.User, entry.Machine, entry.Source);
        }
    }

    private static string Join(char separator, params string[] values)
        => string.Join(separator, values.Select(v => CsvInventoryWriter.Escape(v, separator)));

    /// <summary>
    /// Gives lower-case true or false, where bool.ToString would give True or False.
    /// </summary>
    private static string Bool(bool value) => value ? "true" : "false";

    /// <summary>
    /// Overwrites the file rather than appending, and ends each line with CRLF.
    /// </summary>
    private static void WriteFile(string path, IEnumerable<string> lines)
    {
        using StreamWriter writer = new(path, false, new UTF8Encoding(true)) { NewLine = "\r\n" };
        foreach (string line in lines)
        {
            writer.WriteLine(line);
        }
    }
}
