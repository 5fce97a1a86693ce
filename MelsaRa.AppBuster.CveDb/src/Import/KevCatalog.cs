/*
 * Loads the known-exploited list from a JSON stream into a map from normalized vulnerability id to
 * entry, plus the catalog's version and release strings.
 */
using System.Text.Json;

namespace MelsaRa.AppBuster.CveDb.Import;

/// <summary>One Known-Exploited-Vulnerabilities catalog entry, keyed by CVE id.</summary>
public sealed record KevEntry(
    string CveId,
    string? VendorProject,
    string? Product,
    string? DateAdded,
    string? KnownRansomwareCampaignUse);

/// <summary>
/// The CISA Known Exploited Vulnerabilities catalog with its <c>vulnerabilities[]</c>.
/// </summary>
public sealed record KevCatalog(string? CatalogVersion, string? DateReleased, IReadOnlyDictionary<string, KevEntry> Entries)
{
    /// <summary>
    /// Reads a KEV catalog. Entries are keyed on the trimmed, upper-cased cveID with case-insensitive
    /// lookup (<see cref="KevEntry.CveId"/> holds the same normalized id); rows missing the id are skipped.
    /// </summary>
    public static KevCatalog Read(Stream json)
    {
        // Default parsing rejects comments and trailing commas, and malformed input throws
        // JsonException.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var entries = new Dictionary<string, KevEntry>(StringComparer.OrdinalIgnoreCase);
        // Without a vulnerabilities array the catalog comes back empty rather than failing.
        if (root.TryGetProperty("vulnerabilities", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                var id = Get(item, "cveID");
                if (id is null) continue;
                // Indexer assignment means a repeated id keeps the last row, even when the copies
                // differ only in case or surrounding spaces.
                entries[id.Trim().ToUpperInvariant()] = new KevEntry(id.Trim().ToUpperInvariant(),
                    Get(item, "vendorProject"), Get(item, "product"), Get(item, "dateAdded"),
                    Get(item, "knownRansomwareCampaignUse"));
            }
        }
        return new KevCatalog(Get(root, "catalogVersion"), Get(root, "dateReleased"), entries);
    }

    /// <summary>
    /// Only non-blank strings count, and they are kept untrimmed; unlike the record parser's Str,
    /// numbers read as absent.
    /// </summary>
    private static string? Get(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString())
            ? v.GetString() : null;
}
