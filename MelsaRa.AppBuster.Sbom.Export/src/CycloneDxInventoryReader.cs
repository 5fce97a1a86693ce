/*
 * Parses a CycloneDX JSON document into a SoftwareInventory. The root must be an object whose
 * bomFormat is CycloneDX; metadata supplies the id, timestamp, tool, computer name and operating
 * system. Each top-level component becomes an InventoryItem, and its nested components become
 * EmbeddedComponent entries. Product-specific fields come from CycloneDX properties whose names
 * start with the prefix in P: Properties strips that prefix into a dictionary that Get looks up,
 * and Str and Properties give null or an empty dictionary for anything that is not a JSON object,
 * so missing sections can be passed along as default elements.
 */
using System.Globalization;
using System.Text.Json;

namespace MelsaRa.AppBuster.Sbom;

/// <summary>
/// Reads a CycloneDX BOM back into an inventory. Only the fields this product writes are
/// read back; a BOM written by something else yields whatever of them it happens to carry.
/// </summary>
public static class CycloneDxInventoryReader
{
    private const string P = "ooappbuster:";

    public static SoftwareInventory Read(Stream stream)
    {
        JsonDocument document;
        try
        {
            // Trailing commas and comments are tolerated, so a hand-edited BOM still parses; any
            // other syntax error becomes the nested FormatException carrying the parser's message.
            document = JsonDocument.Parse(stream, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        }
        catch (JsonException ex)
        {
            // Inside this class the name resolves to the nested FormatException declared below,
            // not System.FormatException, so callers must catch
            // CycloneDxInventoryReader.FormatException.
            throw new FormatException("Not a JSON file: " + ex.Message);
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Str(root, "bomFormat") != "CycloneDX")
            {
                throw new FormatException("Not a CycloneDX BOM (bomFormat is missing).");
            }

            // A missing metadata section leaves a default element whose ValueKind is Undefined;
            // Properties, Str and Tool all check ValueKind, so the reads below yield nulls or
            // empty results for it.
            var metadata = root.TryGetProperty("metadata", out var m) ? m : default;
            var metaMetadataProperties = Properties(metadata);
            var device = metadata.ValueKind == JsonValueKind.Object && metadata.TryGetProperty("component", out var c) ? c : default;
            var deviceProperties = Properties(device);
            var (tool, toolVersion) = Tool(metadata);

            var items = new List<InventoryItem>();
            if (root.TryGetProperty("components", out var components) && components.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in components.EnumerateArray())
                {
                    var item = ReadItem(element);
                    if (item is not null)
                    {
                        items.Add(item);
                    }
                }
            }

            return new SoftwareInventory
            {
                Id = Guid.TryParse(Str(root, "serialNumber")?.Replace("urn:uuid:", string.Empty, StringComparison.OrdinalIgnoreCase), out var id) ? id : Guid.Empty,
                Timestamp = DateTimeOffset.TryParse(Str(metadata, "timestamp"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var timestamp) ? timestamp : DateTimeOffset.MinValue,
                ToolName = tool ?? "?",
                ToolVersion = toolVersion,
                IsAnonymized = Get(metaMetadataProperties, "anonymized") == "true",
                System = new InventorySystemInfo
                {
                    ComputerName = Get(metaMetadataProperties, "computerName"),
                    OsName = Str(device, "name"),
                    OsVersion = Str(device, "version"),
                    OsDisplayVersion = Get(deviceProperties, "os:displayVersion"),
                    OsArchitecture = Get(deviceProperties, "os:architecture"),
                },
                Items = items,
                ComponentScan = ScanSummary(metaMetadataProperties),
            };
        }
    }

    public static SoftwareInventory Read(string path)
    {
        using var file = File.OpenRead(path);
        return Read(file);
    }

    private static InventoryItem? ReadItem(JsonElement element)
    {
        // The name can be read before the object check because Str already returns null for
        // non-objects; a blank or whitespace-only name drops the element.
        var name = Str(element, "name");
        if (element.ValueKind != JsonValueKind.Object || string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var props = Properties(element);
        var publisher = Str(element, "publisher");
        // Publisher falls back from publisher to supplier.name and then to author, taking the
        // first that is a non-blank string.
        if (publisher is null)
        {
            publisher = element.TryGetProperty("supplier", out var supplier) ? Str(supplier, "name") : null;
            publisher ??= Str(element, "author");
        }

        List<EmbeddedComponent>? components = null;
        if (element.TryGetProperty("components", out var libraries) && libraries.ValueKind == JsonValueKind.Array)
        {
            // Libraries that ReadLibrary rejects are dropped; with no components array the list
            // stays null rather than empty.
            components = libraries.EnumerateArray().Select(ReadLibrary).Where(l => l is not null).Select(l => l!).ToList();
        }

        var item = new InventoryItem
        {
            Name = name,
            Version = Str(element, "version"),
            Publisher = publisher,
            Kind = Enum.TryParse<InventoryItemKind>(Get(props, "kind"), out var kind) ? kind : InventoryItemKind.DesktopApp,
            Scope = Enum.TryParse<InventoryScope>(Get(props, "scope"), out var scope) ? scope : InventoryScope.Machine,
            IsStoreApp = Get(props, "storeApp") == "true",
            IsSystemApp = Get(props, "systemApp") == "true",
            IsFramework = Get(props, "framework") == "true" || Str(element, "type") == "framework",
            IsHidden = Get(props, "hidden") == "true",
            PackageFullName = Get(props, "packageFullName"),
            PackageFamilyName = Get(props, "packageFamilyName"),
            ProductCode = Get(props, "productCode"),
            UninstallKey = Get(props, "uninstallKey"),
            WingetId = Get(props, "wingetId"),
            Architecture = Get(props, "architecture"),
            InstallLocation = Get(props, "installLocation"),
            InstallDate = DateTime.TryParseExact(Get(props, "installDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var installDate) ? installDate : null,
            SizeBytes = long.TryParse(Get(props, "sizeBytes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sizeBytes) ? sizeBytes : 0,
            InstalledForCurrentUser = Get(props, "installedForCurrentUser") == "true" ? true : null,
            UserCount = int.TryParse(Get(props, "userCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var userCount) ? userCount : null,
            Cpe = Str(element, "cpe"),
            Purl = Str(element, "purl"),
            ComponentScan = Enum.TryParse<ComponentScanStatus>(Get(props, "componentScan"), out var status) ? status : default,
            Components = components,
        };
        return item;
    }

    private static EmbeddedComponent? ReadLibrary(JsonElement element)
    {
        var name = Str(element, "name");
        if (element.ValueKind != JsonValueKind.Object || string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var props = Properties(element);
        var files = new List<string>();
        // A library's files are listed as evidence.occurrences, one location each.
        if (element.TryGetProperty("evidence", out var evidence) && evidence.TryGetProperty("occurrences", out var occurrences)
            && occurrences.ValueKind == JsonValueKind.Array)
        {
            // Occurrences without a non-blank location string are skipped, so Files may be shorter
            // than the occurrences array.
            files.AddRange(occurrences.EnumerateArray().Select(o => Str(o, "location")).Where(l => l is not null).Select(l => l!));
        }

        return new EmbeddedComponent
        {
            RuleId = Get(props, "componentRule") ?? string.Empty,
            Name = name,
            Version = Str(element, "version"),
            Cpe = Str(element, "cpe"),
            Purl = Str(element, "purl"),
            ProductVersion = Get(props, "productVersion"),
            FileVersion = Get(props, "fileVersion"),
            Files = files,
        };
    }

    private static ComponentScanSummary? ScanSummary(Dictionary<string, string> meta)
    {
        // The summary exists only when programsConsidered was written; each other counter then
        // falls back to 0 when missing or not an integer, and Duration comes from durationMs, so
        // 1500 gives 1.5 seconds.
        if (!meta.ContainsKey("componentScan:programsConsidered"))
        {
            return null;
        }

        return new ComponentScanSummary
        {
            ProgramsConsidered = Int("programsConsidered"),
            ProgramsScanned = Int("programsScanned"),
            ProgramsWithoutFolder = Int("programsWithoutFolder"),
            ProgramsSkippedByTimeLimit = Int("programsSkippedByTimeLimit"),
            ProgramsWithComponents = Int("programsWithComponents"),
            ComponentsFound = Int("componentsFound"),
            ComponentsWithoutVersion = Int("componentsWithoutVersion"),
            EntriesVisited = Long("entriesVisited"),
            Duration = TimeSpan.FromMilliseconds(Long("durationMs")),
        };

        int Int(string key) => int.TryParse(Get(meta, "componentScan:" + key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
        long Long(string key) => long.TryParse(Get(meta, "componentScan:" + key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }

    private static (string? Name, string? Version) Tool(JsonElement metadata)
    {
        if (metadata.ValueKind != JsonValueKind.Object || !metadata.TryGetProperty("tools", out var tools))
        {
            return (null, null);
        }

        // The tools are either a plain array or an object holding them under "components".
        var entry = tools.ValueKind == JsonValueKind.Object && tools.TryGetProperty("components", out var list) ? list : tools;
        if (entry.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in entry.EnumerateArray())
            {
                return (Str(element, "name"), Str(element, "version"));
            }
        }

        return (null, null);
    }

    private static Dictionary<string, string> Properties(JsonElement element)
    {
        var props = new Dictionary<string, string>(StringComparer.Ordinal);
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty("properties", out var array) && array.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in array.EnumerateArray())
            {
                var name = Str(p, "name");
                var value = Str(p, "value");
                // A property is kept only when both its name and value are non-blank strings and
                // the name begins with the prefix, matched case-sensitively; it is stored without
                // the prefix, and a repeated name keeps its last value.
                if (name is not null && value is not null && name.StartsWith(P, StringComparison.Ordinal))
                {
                    props[name[P.Length..]] = value;
                }
            }
        }

        return props;
    }

    private static string? Get(Dictionary<string, string> props, string key) => props.TryGetValue(key, out var value) ? value : null;

    private static string? Str(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.GetString())
            ? p.GetString()
            : null;

    /// <summary>Why a JSON file was not a readable CycloneDX BOM.</summary>
    public sealed class FormatException : Exception
    {
        public FormatException(string message) : base(message) { }
    }
}
