/*
 * Turns one CVE 5 JSON record into a CveRecord. The byte overload parses leniently and passes the
 * root to the element overload, which reads the metadata and, when IsPublished is true, walks the
 * cna container and then each adp container in array order. Every container appends its affected
 * products and CPE matches to the record, tagged with its source name, while only the cna
 * container supplies the title. Each container offers its best CVSS block with a rank, and a later
 * container replaces the pick only with a strictly newer CVSS version, so ties keep the earlier
 * one.
 */
using System.Text.Json;

namespace MelsaRa.AppBuster.CveDb.Import;

/// <summary>
/// Parses CVE 5 JSON records.
/// </summary>
/// <remarks>
/// <para>
/// Record shape: <c>cveMetadata</c> (CVE id, publication state, dates) plus <c>containers</c>:
/// the CNA container's <c>affected[]</c> lists vendor/product/versions/CPEs, and ADP containers
/// repeat a provider <c>affected[]</c> and add CVSS scores.
/// </para>
/// <para>
/// Root-level keys other than <c>cveMetadata</c> and <c>containers</c> are ignored.
/// Records without <c>cveMetadata</c> or a <c>cveId</c> yield <c>null</c>.
/// </para>
/// </remarks>
public static class CveRecordParser
{
    /// <summary>Cap on stored titles.</summary>
    private const int MaxTitleLength = 200;

    /// <summary>CVSS structures, newest first — the first scoring block found per container wins.</summary>
    private static readonly (string Property, string Version)[] CvssKeys =
        { ("cvssV4_0", "4.0"), ("cvssV3_1", "3.1"), ("cvssV3_0", "3.0"), ("cvssV2_0", "2.0") };

    /// <summary>Parses raw UTF-8 JSON.</summary>
    public static CveRecord? Parse(ReadOnlySpan<byte> json)
    {
        // Comments and trailing commas are accepted here, where default JsonDocument parsing would
        // throw on either.
        var reader = new Utf8JsonReader(json, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });
        // Malformed JSON throws JsonException rather than returning null. Disposing the document
        // on return is fine because the element overload copies every value out as strings and
        // numbers before then.
        using var document = JsonDocument.ParseValue(ref reader);
        return Parse(document.RootElement);
    }

    /// <summary>Parses an already-parsed document root.</summary>
    public static CveRecord? Parse(JsonElement root)
    {
        // Only shape mismatches give null here: a root that is not an object, or one with no
        // cveMetadata.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("cveMetadata", out var meta))
            return null; // not a CVE 5 record

        var id = Str(meta, "cveId");
        // Str turns a blank id into null, so missing, blank, and non-string non-number ids all
        // stop here.
        if (string.IsNullOrEmpty(id)) return null;

        // The id is normalized to trimmed upper case, e.g. " cve-abc " becomes "CVE-ABC"; title
        // and score are filled in only at the end through a with-copy.
        var record = new CveRecord
        {
            Id = id.Trim().ToUpperInvariant(),
            State = Str(meta, "state"),
            Published = Str(meta, "datePublished"),
            Updated = Str(meta, "dateUpdated"),
        };
        // When IsPublished is false or containers is absent, the record returns with metadata
        // only: no products, matches, title or score.
        if (!record.IsPublished || !root.TryGetProperty("containers", out var containers))
            return record;

        // CNA container first, then each ADP container under its provider shortName.
        var order = new List<(JsonElement Container, string Source)>();
        // A cna value that is not an object is skipped without error.
        if (containers.TryGetProperty("cna", out var cna) && cna.ValueKind == JsonValueKind.Object)
            order.Add((cna, "cna"));
        if (containers.TryGetProperty("adp", out var adp) && adp.ValueKind == JsonValueKind.Array)
        {
            foreach (var provider in adp.EnumerateArray())
            {
                // The source tag falls back to "adp" when providerMetadata or its shortName is
                // absent or blank, so several providers can share that tag.
                var shortName = provider.TryGetProperty("providerMetadata", out var provMeta)
                    ? Str(provMeta, "shortName") ?? "adp" : "adp";
                order.Add((provider, shortName));
            }
        }

        string? title = null;
        CvssScore? cvss = null;
        // Starting at int.MaxValue lets the first container with any score win, since every real
        // rank is 0 to 3.
        var cvssRank = int.MaxValue;

        foreach (var (container, source) in order)
        {
            // The title is taken from the CNA container only.
            if (source == "cna") title = TitleOf(container);

            // Both readers append to the record's lists, so entries keep container order: all cna
            // entries first, then each adp provider's in turn.
            ReadAffected(container, source, record.Affected);
            ReadCpeApplicability(container, source, record.CpeMatches);

            var (score, rank) = CvssOf(container, source);
            // Strict less-than keeps the earlier container on a tie: if cna has cvssV3_1 (rank 1)
            // and an adp also has cvssV3_1, cna stays, but an adp with cvssV4_0 (rank 0) replaces
            // it.
            if (score is not null && rank < cvssRank) { cvss = score; cvssRank = rank; }
        }

        // The with-expression makes a shallow copy, so the lists filled above are the same
        // instances in the returned record.
        return record with { Title = title, Cvss = cvss };
    }

    /// <summary>Container title field, or the first English description <c>value</c>.</summary>
    private static string? TitleOf(JsonElement container)
    {
        // A blank title falls back to the first description whose lang starts with "en" in any
        // case, such as "en" or "en-US"; the search stops at that entry even if its value is
        // blank, which then gives null.
        var title = Str(container, "title");
        if (string.IsNullOrWhiteSpace(title) && container.TryGetProperty("descriptions", out var descriptions)
            && descriptions.ValueKind == JsonValueKind.Array)
        {
            foreach (var description in descriptions.EnumerateArray())
            {
                var lang = Str(description, "lang");
                if (lang is not null && lang.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                {
                    title = Str(description, "value"); break;
                }
            }
        }
        if (string.IsNullOrWhiteSpace(title)) return null;
        // Collapse whitespace — record titles occasionally carry newlines or doubled spaces.
        title = string.Join(' ', title.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Titles over 200 characters keep the first 199 and gain an ellipsis, so a 250-character
        // title becomes exactly 200 characters.
        return title.Length <= MaxTitleLength ? title : title[..(MaxTitleLength - 1)] + "…";
    }

    /// <summary>appends the container's <c>affected[]</c> entries (vendor/product/versions/CPEs) to <paramref name="target"/>.</summary>
    private static void ReadAffected(JsonElement container, string source, List<AffectedProduct> target)
    {
        // A missing or non-array affected member adds nothing.
        if (!container.TryGetProperty("affected", out var affected) || affected.ValueKind != JsonValueKind.Array)
            return;

        foreach (var a in affected.EnumerateArray())
        {
            if (a.ValueKind != JsonValueKind.Object) continue;

            // Every object entry yields a product even when all its fields are absent; platforms
            // and cpes become empty lists rather than null.
            var product = new AffectedProduct
            {
                Source = source,
                Vendor = Str(a, "vendor"),
                Product = Str(a, "product"),
                PackageName = Str(a, "packageName"),
                CollectionUrl = Str(a, "collectionURL"),
                DefaultStatus = Str(a, "defaultStatus"),
                Platforms = Strings(a, "platforms"),
                Cpes = Strings(a, "cpes"),
            };

            if (a.TryGetProperty("versions", out var versions) && versions.ValueKind == JsonValueKind.Array)
            {
                foreach (var v in versions.EnumerateArray())
                {
                    var status = Str(v, "status");
                    // Str returns null for non-object elements, so reading status before the kind
                    // check is harmless; versions with no status are dropped.
                    if (v.ValueKind != JsonValueKind.Object || string.IsNullOrEmpty(status)) continue;

                    var changes = new List<VersionChange>();
                    if (v.TryGetProperty("changes", out var rawChanges) && rawChanges.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var c in rawChanges.EnumerateArray())
                        {
                            var at = Str(c, "at");
                            var to = Str(c, "status");
                            // A change needs both at and status; its status is lowercased like the
                            // version status, while at is kept as trimmed text.
                            if (at is not null && to is not null)
                                changes.Add(new VersionChange(at, to.ToLowerInvariant()));
                        }
                    }

                    product.Versions.Add(new AffectedVersion
                    {
                        Version = Str(v, "version"),
                        LessThan = Str(v, "lessThan"),
                        LessThanOrEqual = Str(v, "lessThanOrEqual"),
                        VersionType = Str(v, "versionType"),
                        Status = status.ToLowerInvariant(),
                        Changes = changes,
                    });
                }
            }

            // The product is added even when it has no usable versions.
            target.Add(product);
        }
    }

    /// <summary>appends the container's <c>cpeApplicability</c> criteria (vulnerable + range bounds) to <paramref name="target"/>.</summary>
    private static void ReadCpeApplicability(JsonElement container, string source, List<CpeMatch> target)
    {
        if (!container.TryGetProperty("cpeApplicability", out var applicability) || applicability.ValueKind != JsonValueKind.Array)
            return;

        foreach (var block in applicability.EnumerateArray())
        {
            // Blocks without a nodes array, and nodes without a cpeMatch array, are skipped.
            if (!block.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
                continue;

            foreach (var node in nodes.EnumerateArray())
            {
                if (!node.TryGetProperty("cpeMatch", out var matches) || matches.ValueKind != JsonValueKind.Array)
                    continue;

                // A negated node's matches mean the inverse, so they are stored as not vulnerable.
                var negate = node.TryGetProperty("negate", out var neg) && neg.ValueKind == JsonValueKind.True;
                foreach (var match in matches.EnumerateArray())
                {
                    var criteria = Str(match, "criteria");
                    // Matches with a blank or missing criteria string are dropped.
                    if (string.IsNullOrEmpty(criteria)) continue;

                    var vulnerable = true;
                    // Only a JSON false clears the flag; a missing value or the string "false"
                    // leaves it true.
                    if (match.TryGetProperty("vulnerable", out var v) && v.ValueKind == JsonValueKind.False)
                        vulnerable = false;

                    // Negation overrides the flag: vulnerable true under a negated node stores
                    // false, and vulnerable false stays false either way.
                    target.Add(new CpeMatch
                    {
                        Source = source,
                        Criteria = criteria,
                        Vulnerable = vulnerable && !negate,
                        VersionStartIncluding = Str(match, "versionStartIncluding"),
                        VersionStartExcluding = Str(match, "versionStartExcluding"),
                        VersionEndIncluding = Str(match, "versionEndIncluding"),
                        VersionEndExcluding = Str(match, "versionEndExcluding"),
                    });
                }
            }
        }
    }

    /// <summary>highest-precedence CVSS structure (<see cref="CvssKeys"/> order); rank lets callers pick the best across containers.</summary>
    private static (CvssScore? Score, int Rank) CvssOf(JsonElement container, string source)
    {
        // Without a metrics array the container reports rank int.MaxValue, which never beats the
        // caller's current pick.
        if (!container.TryGetProperty("metrics", out var metrics) || metrics.ValueKind != JsonValueKind.Array)
            return (null, int.MaxValue);

        CvssScore? best = null;
        var bestRank = int.MaxValue;
        foreach (var m in metrics.EnumerateArray())
        {
            // The i < bestRank bound makes each metrics entry look only for versions newer than
            // the best so far and stop after its first hit. If metrics[0] has only cvssV3_1 (rank
            // 1) and metrics[1] has cvssV3_1 and cvssV4_0, metrics[1] checks only index 0 and its
            // 4.0 block wins; had it only 3.1, metrics[0] would stay.
            for (var i = 0; i < CvssKeys.Length && i < bestRank; i++)
            {
                if (!m.TryGetProperty(CvssKeys[i].Property, out var block) || block.ValueKind != JsonValueKind.Object)
                    continue;

                // A block without a numeric baseScore is passed over and the next, older version key
                // is tried.
                if (!block.TryGetProperty("baseScore", out var score) || score.ValueKind != JsonValueKind.Number || !score.TryGetDouble(out var baseScore))
                    continue;

                // Severity is upper-cased, and the container's source travels with the score.
                best = new CvssScore(
                    baseScore,
                    CvssKeys[i].Version,
                    Str(block, "baseSeverity")?.ToUpperInvariant(),
                    Str(block, "vectorString"),
                    source);
                bestRank = i;
            }
        }
        // The rank is the CvssKeys index of the chosen version, 0 for 4.0 through 3 for 2.0.
        return (best, bestRank);
    }

    /// <summary>
    /// A string member of a JSON object; numbers are returned as their raw JSON text and
    /// anything else (null, objects, arrays, bools) reads as absent.
    /// </summary>
    private static string? Str(JsonElement element, string name)
    {
        // Checking the kind first lets callers pass any element, including array items of unknown
        // type.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
            return null;
        // Numbers keep their JSON spelling, e.g. 1.0 stays "1.0" instead of being reformatted as a
        // double.
        return value.ValueKind switch
        {
            JsonValueKind.String => NullIfEmpty(value.GetString()),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };
    }

    private static List<string> Strings(JsonElement element, string name)
    {
        var list = new List<string>();
        // Non-string and blank items are dropped and the rest trimmed; the result is empty, never
        // null, when the member is absent.
        if (element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String && NullIfEmpty(item.GetString()) is { } s)
                    list.Add(s);
        return list;
    }

    /// <summary>
    /// Whitespace-only input becomes null and anything else is trimmed, so " a " becomes "a".
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
