/*
 * Turns a software inventory into a CycloneDX JSON bill of materials and can first strip personal
 * traces from it. The writer emits metadata (tool, operating system, scan totals), then one
 * component per inventory item with its bundled libraries nested inside, and omits every empty
 * value. The anonymizer returns a modified copy of the inventory: the computer name is cleared,
 * profile folders in paths become placeholders, and account SIDs in paths and uninstall keys
 * become placeholders. Run the anonymizer before writing, because the writer only reports the
 * inventory's anonymized flag and does no redaction itself.
 */
using System.Linq;

namespace MelsaRa.AppBuster.Sbom;

public static class CycloneDxInventoryWriter {
  public const string SpecVersion = "1.6";
  public const string SchemaUrl = "http://cyclonedx.org/schema/bom-1.6.schema.json";
  public const string PropertyPrefix = "ooappbuster:";
  public const string FileExtension = ".cdx.json";
  private const string OsBomRef = "os";
  private const string ToolSupplier = "Contoso Tools Ltd";
  private static readonly System.Text.Json.JsonWriterOptions WriterOptions = new System.Text.Json.JsonWriterOptions {
    Indented = true,
    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
  };
  /// <summary>
  /// Flush pushes the buffered JSON into the stream before the writer is disposed. The stream stays
  /// open for the caller.
  /// </summary>
  public static void Write(SoftwareInventory inventory, System.IO.Stream stream) {
    using var json = new System.Text.Json.Utf8JsonWriter(stream, WriterOptions);
    WriteBom(json, inventory);
    json.Flush();
  }
  /// <summary>
  /// Utf8JsonWriter writes no byte-order mark, so the decoded string starts directly with '{'.
  /// </summary>
  public static string ToJson(SoftwareInventory inventory) {
    using var ms = new System.IO.MemoryStream();
    Write(inventory, ms);
    return System.Text.Encoding.UTF8.GetString(ms.ToArray());
  }
  private static void WriteBom(System.Text.Json.Utf8JsonWriter json, SoftwareInventory inventory) {
    json.WriteStartObject();
    json.WriteString("$schema", SchemaUrl);
    json.WriteString("bomFormat", "CycloneDX");
    json.WriteString("specVersion", SpecVersion);
    // The serial number comes from the inventory's own Id, so exporting the same inventory twice
    // gives the same serial.
    json.WriteString("serialNumber", "urn:uuid:" + inventory.Id.ToString("D"));
    json.WriteNumber("version", 1);
    WriteMetadata(json, inventory);
    json.WriteStartArray("components");
    // Pre-increment makes references 1-based: the first item becomes "app-0001". References follow
    // list position, so reordering Items changes them. D4 is a minimum width, so item 10000 still
    // gets the unique "app-10000".
    var index = 0;
    foreach (var item in inventory.Items)
      WriteComponent(json, item, ++index);
    json.WriteEndArray();
    json.WriteEndObject();
  }
  private static void WriteMetadata(System.Text.Json.Utf8JsonWriter json, SoftwareInventory inventory) {
    json.WriteStartObject("metadata");
    // The timestamp is converted to UTC and given a literal Z, to whole seconds. For example,
    // 14:30:05 local at UTC+2 becomes 12:30:05Z.
    json.WriteString("timestamp", inventory.Timestamp.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
    // This is the object form of tools, with a components array holding a single entry for this
    // program. The supplier and publisher are the same constant.
    json.WriteStartObject("tools");
    json.WriteStartArray("components");
    json.WriteStartObject();
    json.WriteString("type", "application");
    json.WriteStartObject("supplier");
    json.WriteString("name", ToolSupplier);
    json.WriteEndObject();
    json.WriteString("publisher", ToolSupplier);
    json.WriteString("name", inventory.ToolName);
    WriteIfSet(json, "version", inventory.ToolVersion);
    json.WriteEndObject();
    json.WriteEndArray();
    json.WriteEndObject();
    var system = inventory.System;
    json.WriteStartObject("component");
    json.WriteString("type", "operating-system");
    json.WriteString("bom-ref", OsBomRef);
    // The "Windows" fallback applies only when OsName is null. An empty name is written as "".
    json.WriteString("name", system.OsName ?? "Windows");
    WriteIfSet(json, "version", system.OsVersion);
    WriteProperties(json, new (string name, string value)[] {
      (PropertyPrefix + "os:displayVersion", system.OsDisplayVersion),
      (PropertyPrefix + "os:architecture", system.OsArchitecture)
    });
    json.WriteEndObject();
    // After anonymization ComputerName is null, so WriteProperties drops that entry.
    // componentCount counts top-level items only, not their nested libraries.
    var properties = new System.Collections.Generic.List<(string name, string value)> {
      (PropertyPrefix + "computerName", system.ComputerName),
      (PropertyPrefix + "anonymized", inventory.IsAnonymized ? "true" : "false"),
      (PropertyPrefix + "componentCount", inventory.Items.Count.ToString(System.Globalization.CultureInfo.InvariantCulture))
    };
    var scan = inventory.ComponentScan;
    if (scan != null) {
      properties.Add((PropertyPrefix + "componentScan:programsConsidered", FormatNumber(scan.ProgramsConsidered)));
      properties.Add((PropertyPrefix + "componentScan:programsScanned", FormatNumber(scan.ProgramsScanned)));
      properties.Add((PropertyPrefix + "componentScan:programsWithoutFolder", FormatNumber(scan.ProgramsWithoutFolder)));
      properties.Add((PropertyPrefix + "componentScan:programsSkippedByTimeLimit", FormatNumber(scan.ProgramsSkippedByTimeLimit)));
      properties.Add((PropertyPrefix + "componentScan:programsWithComponents", FormatNumber(scan.ProgramsWithComponents)));
      properties.Add((PropertyPrefix + "componentScan:componentsFound", FormatNumber(scan.ComponentsFound)));
      properties.Add((PropertyPrefix + "componentScan:componentsWithoutVersion", FormatNumber(scan.ComponentsWithoutVersion)));
      properties.Add((PropertyPrefix + "componentScan:entriesVisited", FormatNumber(scan.EntriesVisited)));
      // The cast truncates fractional milliseconds, so 1234.9 ms is reported as "1234".
      properties.Add((PropertyPrefix + "componentScan:durationMs", FormatNumber((long)scan.Duration.TotalMilliseconds)));
    }
    WriteProperties(json, properties);
    json.WriteEndObject();
  }
  private static void WriteComponent(System.Text.Json.Utf8JsonWriter json, InventoryItem item, int index) {
    json.WriteStartObject();
    json.WriteString("type", item.IsFramework ? "framework" : "application");
    json.WriteString("bom-ref", "app-" + index.ToString("D4", System.Globalization.CultureInfo.InvariantCulture));
    // A publisher fills both supplier.name and publisher. Without one, neither key is written.
    if (!string.IsNullOrEmpty(item.Publisher)) {
      json.WriteStartObject("supplier");
      json.WriteString("name", item.Publisher);
      json.WriteEndObject();
      json.WriteString("publisher", item.Publisher);
    }
    json.WriteString("name", item.Name);
    WriteIfSet(json, "version", item.Version);
    WriteIfSet(json, "cpe", item.Cpe);
    WriteIfSet(json, "purl", item.Purl);
    // Flag turns false into null, so only true flags survive. A size of zero or less, a missing
    // date and the default scan status are also omitted. The install date keeps only the day.
    WriteProperties(json, new (string name, string value)[] {
      (PropertyPrefix + "kind", item.Kind.ToString()),
      (PropertyPrefix + "scope", item.Scope.ToString()),
      (PropertyPrefix + "storeApp", Flag(item.IsStoreApp)),
      (PropertyPrefix + "systemApp", Flag(item.IsSystemApp)),
      (PropertyPrefix + "framework", Flag(item.IsFramework)),
      (PropertyPrefix + "hidden", Flag(item.IsHidden)),
      (PropertyPrefix + "packageFullName", item.PackageFullName),
      (PropertyPrefix + "packageFamilyName", item.PackageFamilyName),
      (PropertyPrefix + "productCode", item.ProductCode),
      (PropertyPrefix + "uninstallKey", item.UninstallKey),
      (PropertyPrefix + "wingetId", item.WingetId),
      (PropertyPrefix + "architecture", item.Architecture),
      (PropertyPrefix + "installLocation", item.InstallLocation),
      (PropertyPrefix + "installDate", item.InstallDate.HasValue ? item.InstallDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null),
      (PropertyPrefix + "sizeBytes", item.SizeBytes > 0L ? item.SizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture) : null),
      (PropertyPrefix + "installedForCurrentUser", item.InstalledForCurrentUser.HasValue ? Flag(item.InstalledForCurrentUser.Value) : null),
      (PropertyPrefix + "userCount", item.UserCount.HasValue ? item.UserCount.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null),
      (PropertyPrefix + "componentScan", item.ComponentScan == default(ComponentScanStatus) ? null : item.ComponentScan.ToString())
    });
    var components = item.Components;
    // The array is written only when there is at least one library. Each library reference embeds
    // the parent's index, so the second library of item 3 becomes "app-0003-lib-02".
    if (components != null && components.Count > 0) {
      json.WriteStartArray("components");
      var componentIndex = 0;
      foreach (var component in item.Components)
        WriteEmbeddedComponent(json, component, index, ++componentIndex);
      json.WriteEndArray();
    }
    json.WriteEndObject();
  }
  private static void WriteEmbeddedComponent(System.Text.Json.Utf8JsonWriter json, EmbeddedComponent component, int appIndex, int index) {
    json.WriteStartObject();
    json.WriteString("type", "library");
    json.WriteString("bom-ref", string.Format(System.Globalization.CultureInfo.InvariantCulture, "app-{0:D4}-lib-{1:D2}", appIndex, index));
    json.WriteString("name", component.Name);
    WriteIfSet(json, "version", component.Version);
    WriteIfSet(json, "cpe", component.Cpe);
    WriteIfSet(json, "purl", component.Purl);
    // Files must be non-null here, because Count is read directly. Each path becomes one evidence
    // occurrence, and the block is skipped when the list is empty.
    if (component.Files.Count > 0) {
      json.WriteStartObject("evidence");
      json.WriteStartArray("occurrences");
      foreach (var file in component.Files) {
        json.WriteStartObject();
        json.WriteString("location", file);
        json.WriteEndObject();
      }
      json.WriteEndArray();
      json.WriteEndObject();
    }
    WriteProperties(json, new (string name, string value)[] {
      (PropertyPrefix + "componentRule", component.RuleId),
      (PropertyPrefix + "productVersion", component.ProductVersion),
      (PropertyPrefix + "fileVersion", component.FileVersion)
    });
    json.WriteEndObject();
  }
  /// <summary>
  /// Returning null for false lets WriteProperties drop false flags instead of writing "false".
  /// </summary>
  private static string Flag(bool value) => value ? "true" : null;
  /// <summary>
  /// The array is opened lazily on the first non-empty value. An entity whose values are all null
  /// or empty therefore gets no "properties" key at all, rather than an empty array.
  /// </summary>
  private static void WriteProperties(System.Text.Json.Utf8JsonWriter json, System.Collections.Generic.IEnumerable<(string name, string value)> properties) {
    var started = false;
    foreach (var (name, value) in properties) {
      if (string.IsNullOrEmpty(value))
        continue;
      if (!started) {
        json.WriteStartArray("properties");
        started = true;
      }
      json.WriteStartObject();
      json.WriteString("name", name);
      json.WriteString("value", value);
      json.WriteEndObject();
    }
    if (started)
      json.WriteEndArray();
  }
  /// <summary>
  /// Both null and empty strings are skipped, so a field is either absent or meaningful, never "".
  /// </summary>
  private static void WriteIfSet(System.Text.Json.Utf8JsonWriter json, string name, string value) {
    if (!string.IsNullOrEmpty(value))
      json.WriteString(name, value);
  }
  /// <summary>
  /// Invariant culture keeps number text independent of the machine's regional settings.
  /// </summary>
  internal static string FormatNumber(long n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

public static class InventoryAnonymizer {
  public const string CurrentUserProfilePlaceholder = "%USERPROFILE%";
  public const string UserNamePlaceholder = "<user>";
  public const string SidPlaceholder = "<SID>";
  /// <summary>
  /// The pattern is anchored at the start and captures the drive plus \Users\ as root and the next
  /// segment as name. For "D:\Users\dev\AppData", root is "D:\Users\" and name is "dev".
  /// </summary>
  private static readonly System.Text.RegularExpressions.Regex UsersFolderRegex = new System.Text.RegularExpressions.Regex(@"^(?<root>[A-Za-z]:\\Users\\)(?<name>[^\\]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
  /// <summary>
  /// The pattern is unanchored and repeats the dash-digit groups greedily, so every SID inside a
  /// longer string is replaced whole, trailing groups included.
  /// </summary>
  private static readonly System.Text.RegularExpressions.Regex UserSidRegex = new System.Text.RegularExpressions.Regex(@"S-1-5-21(-\d+)+", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
  /// <summary>
  /// Shared folders are excluded from the generic fallback, so "C:\Users\Public\Documents" stays
  /// readable.
  /// </summary>
  private static readonly System.Collections.Generic.HashSet<string> SharedUserFolders = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase) {
    "Public",
    "Default",
    "Default User",
    "All Users"
  };
  /// <summary>
  /// Other profiles are normalized, and empties and duplicates of the current profile are dropped.
  /// They are then sorted longest first, so when one listed folder lies inside another, the more
  /// specific one matches first.
  /// </summary>
  public static SoftwareInventory Anonymize(SoftwareInventory inventory, string currentUserProfile, System.Collections.Generic.IEnumerable<string>? otherProfiles = null) {
    var current = NormalizeFolder(currentUserProfile);
    var others = (otherProfiles ?? System.Linq.Enumerable.Empty<string>()).Select(NormalizeFolder).Where(p => p != null && !string.Equals(p, current, System.StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p!.Length).Select(p => p!).ToList();
    // Only InstallLocation, UninstallKey and library file paths are rewritten, and ComputerName is
    // cleared. Names, versions and every other field are copied unchanged.
    return inventory with {
      IsAnonymized = true,
      System = inventory.System with { ComputerName = null },
      Items = inventory.Items.Select(item => {
        var clone = item with {
          InstallLocation = AnonymizePath(item.InstallLocation, current, others),
          UninstallKey = AnonymizeSids(item.UninstallKey),
          // Components is set on the copy, so the original item's list is untouched. A null
          // Components stays null, and each library is copied with a fresh Files list.
          Components = item.Components?.Select(c => c with { Files = c.Files.Select(f => AnonymizePath(f, current, others)).ToList() }).ToList()
        };
        return clone;
      }).ToList()
    };
  }
  public static string? AnonymizePath(string? path, string? currentUserProfile, System.Collections.Generic.IReadOnlyList<string>? otherProfiles = null) {
    // Profile folders are replaced first, then SIDs, so SIDs in the remaining path text are still
    // caught. The otherProfiles entries are used as given: an entry ending in a backslash fails
    // the boundary check in StartsWithFolder, so callers should pass them already trimmed.
    return System.String.IsNullOrEmpty(path) ? path : AnonymizeSids(ReplaceProfileFolder(path, currentUserProfile, otherProfiles));
  }
  /// <summary>
  /// Precedence is: current profile, then listed profiles, then the generic Users-folder pattern.
  /// The first hit returns.
  /// </summary>
  private static string ReplaceProfileFolder(string path, string? currentUserProfile, System.Collections.Generic.IReadOnlyList<string>? otherProfiles) {
    var current = NormalizeFolder(currentUserProfile);
    // With current "C:\Users\dev", the path "C:\Users\dev\AppData\App" becomes
    // "%USERPROFILE%\AppData\App". The match ignores case.
    if (current != null && StartsWithFolder(path, current))
      return CurrentUserProfilePlaceholder + path.Substring(current.Length);
    if (otherProfiles != null)
      foreach (var profile in otherProfiles)
        if (StartsWithFolder(path, profile)) {
          // "C:\Users\Alice" -> "C:\Users\<user>": keep the location, drop only the name.
          var slash = profile.LastIndexOf('\\') + 1;
          return profile.Substring(0, slash) + UserNamePlaceholder + path.Substring(profile.Length);
        }
    // match.Length covers root and name, so the rest of the path is kept: "C:\Users\dev\x" becomes
    // "C:\Users\<user>\x".
    var match = UsersFolderRegex.Match(path);
    if (match.Success && !SharedUserFolders.Contains(match.Groups["name"].Value))
      return match.Groups["root"].Value + UserNamePlaceholder + path.Substring(match.Length);
    return path;
  }
  public static string? AnonymizeSids(string? text) => System.String.IsNullOrEmpty(text) ? text : UserSidRegex.Replace(text, SidPlaceholder);
  /// <summary>
  /// The boundary check stops "C:\Users\dev" from matching "C:\Users\devops\x", because the next
  /// character there is 'o', not a backslash.
  /// </summary>
  private static bool StartsWithFolder(string path, string folder) {
    return path.StartsWith(folder, System.StringComparison.OrdinalIgnoreCase) && (path.Length == folder.Length || path[folder.Length] == '\\');
  }
  /// <summary>
  /// Whitespace and trailing backslashes are trimmed. Results of three characters or fewer are
  /// rejected: "C:\" trims to "C:" and returns null, so a drive root is never treated as a profile
  /// that would swallow every path.
  /// </summary>
  private static string? NormalizeFolder(string? folder) {
    if (System.String.IsNullOrWhiteSpace(folder))
      return null;
    var trimmed = folder!.Trim().TrimEnd('\\');
    return trimmed.Length <= 3 ? null : trimmed;
  }
}
