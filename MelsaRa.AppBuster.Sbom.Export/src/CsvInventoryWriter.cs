/*
 * Turns a SoftwareInventory into CSV text with one header row and one row per item, either into a
 * caller's stream with a UTF-8 byte-order mark and a separator chosen from the culture, or into a
 * string with a separator the caller gives. Both paths feed the single WriteTo routine, which
 * walks the fixed Columns table, followed by any caller-supplied extra columns, and sends every
 * cell through Escape. Lines end in CRLF on every path, and numbers and dates are formatted with
 * the invariant culture, so the cell text does not depend on the machine's regional settings.
 */
using System.Globalization;
using System.Text;

namespace MelsaRa.AppBuster.Sbom;

/// <summary>
/// Writes an inventory to CSV — the format that opens directly in Excel for an auditor's pivot
/// table, and pastes into a report as a table. One row per item; the columns are a fixed set of
/// fields, so a CSV exported today still lines up with one exported six months ago.
/// </summary>
public static class CsvInventoryWriter
{
    public const string FileExtension = ".csv";

    /// <summary>
    /// Excel in several European cultures uses ';' as the CSV separator, because its own decimal
    /// separator is ','. Choosing by culture is what opens a downloaded file in columns rather
    /// than as one unbroken line of text; ',' would do nothing useful there.
    /// </summary>
    public static char SeparatorFor(CultureInfo culture) => CsvText.SeparatorFor(culture);

    /// <summary>
    /// Written with a UTF-8 byte-order mark, because Excel defaults to the system code page and
    /// turns non-ASCII publisher and application names into mojibake without one.
    /// </summary>
    public static void Write(SoftwareInventory inventory, Stream stream, CultureInfo? culture = null)
    {
        // leaveOpen keeps the caller's stream usable after the writer is disposed at the end of
        // the method, and that disposal flushes the buffered text into it.
        using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true), bufferSize: 4096, leaveOpen: true) { NewLine = "\r\n" };
        // With no culture given, the separator follows CurrentCulture, so the same inventory can
        // come out with ',' on one machine and ';' on another.
        WriteTo(inventory, writer, SeparatorFor(culture ?? CultureInfo.CurrentCulture));
    }

    public static string ToCsv(SoftwareInventory inventory, char separator)
    {
        // A string carries no byte-order mark, so only the Stream overload writes one.
        using var text = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\r\n" };
        WriteTo(inventory, text, separator);
        return text.ToString();
    }

    /// <summary>Extra columns, written after the inventory's own.</summary>
    public static string ToCsv(SoftwareInventory inventory, char separator,
        IReadOnlyList<(string Header, Func<InventoryItem, string> Value)> extraColumns)
    {
        using var text = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\r\n" };
        WriteTo(inventory, text, separator, extraColumns);
        return text.ToString();
    }

    /// <summary>
    /// Null values and a SizeBytes of zero or less become empty cells; booleans are lowercase
    /// true/false rather than bool.ToString's "True"; InstallDate is written as yyyy-MM-dd; and an
    /// unknown InstalledForCurrentUser stays empty rather than false.
    /// </summary>
    private static readonly (string Header, Func<InventoryItem, string?> Value)[] Columns =
    {
        ("Name", i => i.Name),
        ("Version", i => i.Version),
        ("Publisher", i => i.Publisher),
        ("Kind", i => i.Kind.ToString()),
        ("Scope", i => i.Scope.ToString()),
        ("StoreApp", i => Bool(i.IsStoreApp)),
        ("SystemApp", i => Bool(i.IsSystemApp)),
        ("Framework", i => Bool(i.IsFramework)),
        ("Hidden", i => Bool(i.IsHidden)),
        ("Architecture", i => i.Architecture),
        ("InstallDate", i => i.InstallDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
        ("SizeBytes", i => i.SizeBytes > 0 ? i.SizeBytes.ToString(CultureInfo.InvariantCulture) : null),
        ("InstallLocation", i => i.InstallLocation),
        ("PackageFullName", i => i.PackageFullName),
        ("PackageFamilyName", i => i.PackageFamilyName),
        ("ProductCode", i => i.ProductCode),
        ("UninstallKey", i => i.UninstallKey),
        ("WingetId", i => i.WingetId),
        ("InstalledForCurrentUser", i => i.InstalledForCurrentUser is null ? null : Bool(i.InstalledForCurrentUser.Value)),
        ("UserCount", i => i.UserCount?.ToString(CultureInfo.InvariantCulture)),
    };

    /// <summary>An inventory's column headers, in the order they are written.</summary>
    public static IReadOnlyList<string> Headers { get; } = Array.ConvertAll(Columns, c => c.Header);

    private static void WriteTo(SoftwareInventory inventory, TextWriter writer, char separator,
        IReadOnlyList<(string Header, Func<InventoryItem, string> Value)>? extraColumns = null)
    {
        // Extra columns are appended only when at least one is given; otherwise the shared static
        // array is used as it is, and Headers never lists the extras.
        var columns = extraColumns is { Count: > 0 }
            ? Columns.Concat(extraColumns).ToArray()
            : Columns;
        writer.WriteLine(string.Join(separator, columns.Select(c => c.Header)));
        foreach (var item in inventory.Items)
        {
            var fields = new StringBuilder();
            for (var i = 0; i < columns.Length; i++)
            {
                // A separator goes before every field but the first, so the 20 fixed columns give
                // 19 separators per row and none trailing.
                if (i > 0)
                {
                    fields.Append(separator);
                }

                fields.Append(Escape(columns[i].Value(item), separator));
            }

            writer.WriteLine(fields.ToString());
        }
    }

    public static string Escape(string? value, char separator) => CsvText.Escape(value, separator);

    private static string Bool(bool value) => value ? "true" : "false";
}
