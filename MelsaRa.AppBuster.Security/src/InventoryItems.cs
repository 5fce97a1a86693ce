/*
 * Converts an installed-app model into inventory records and gathers operating system facts.
 * ToItem first classifies the component type through KindOf. That kind then decides whether
 * version, architecture and package names come from package fields or from the app's first product
 * property. Scope, uninstall key and product code come from that property's registry hive and key
 * path, through the smaller public helpers. Most text fields go through NullIfEmpty, so blank text
 * becomes null instead of an empty value.
 */
using Microsoft.Win32;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.MSI.ProductBuilder;
using MelsaRa.AppBuster.Sbom;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace MelsaRa.AppBuster.Security;

/// <summary>
/// Maps the LibEngine model to SBOM inventory DTOs.
/// </summary>
public static class InventoryItems
{
    /// <summary>
    /// Returns null when the display name, full name and family name are all blank, so callers must
    /// skip such apps.
    /// </summary>
    public static InventoryItem? ToItem(AppPackage app)
    {
        string? name = FirstNonEmpty(app.DisplayName, app.Fullname, app.FamilyName);
        if (name is null) return null;

        var kind = KindOf(app.ComponentType);
        // Packaged kinds include orphaned Store apps and staged remnants, but only installed Store
        // apps and staged remnants also get a full package name below.
        bool isPackage = kind is InventoryItemKind.WindowsApp or InventoryItemKind.OrphanedWindowsApp or InventoryItemKind.StagedRemnant;
        // Only the first product property feeds version, scope, key and architecture; when there
        // is none, those fields fall back to null or Unknown.
        var product = app.ProductProperties?.FirstOrDefault();

        // Negative sizes are clamped to zero. The user count is set only for Store apps whose
        // user list was loaded, and stays null otherwise.
        return new InventoryItem
        {
            Name = name.Trim(),
            Version = isPackage ? NullIfEmpty(app.VersionText) : FirstNonEmpty(product?.Version, app.VersionText),
            Publisher = NullIfEmpty(app.Publisher?.Trim()),
            Kind = kind,
            Scope = ScopeOf(kind, product?.SourceHive),
            IsStoreApp = app.ComponentType.HasFlag(ComponentType.StoreApp),
            IsSystemApp = app.ComponentType.HasFlag(ComponentType.System),
            IsFramework = app.ComponentType.HasFlag(ComponentType.Framework),
            IsHidden = app.ComponentType.HasFlag(ComponentType.Hidden),

            PackageFullName = kind is InventoryItemKind.WindowsApp or InventoryItemKind.StagedRemnant ? NullIfEmpty(app.Fullname) : null,
            PackageFamilyName = isPackage ? NullIfEmpty(app.FamilyName) : null,
            ProductCode = ProductCodeFromKey(product?.SourceKeyPath),
            UninstallKey = FormatUninstallKey(product?.SourceHive, product?.SourceKeyPath),
            WingetId = NullIfEmpty(app.WingetPackageId),

            Architecture = isPackage ? FormatArchitectures(app.PackagePlatforms) : FormatArchitecture(product),
            InstallLocation = NullIfEmpty(app.InstalledLocation),
            InstallDate = app.InstalledDate,
            SizeBytes = Math.Max(0, app.FileSizeApp),
            InstalledForCurrentUser = app.IsInstalledForCurrentUser,
            UserCount = kind == InventoryItemKind.WindowsApp && app.PackageUsers is not null ? app.InteractiveUserCount : null,
        };
    }

    /// <summary>The folder containing the executable referenced by a <c>DisplayIcon</c> value (which may be "path,index").</summary>
    public static string? FolderOfIcon(string? displayIcon)
    {
        if (string.IsNullOrWhiteSpace(displayIcon)) return null;

        try
        {
            string value = displayIcon.Trim();

            // Only a trailing integer after a comma is an icon index. For example,
            // "C:\App\app.exe,0" becomes "C:\App\app.exe", while a comma followed by other text
            // stays part of the path.
            int comma = value.LastIndexOf(',');
            if (comma > 0 && int.TryParse(value.AsSpan(comma + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                value = value[..comma];

            // Quotes are stripped after trimming, so a quoted path holding environment variables
            // still expands to a plain path.
            value = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));

            // Relative paths and paths to missing files give null, so a folder is returned only
            // for an existing file.
            return Path.IsPathFullyQualified(value) && File.Exists(value) ? Path.GetDirectoryName(value) : null;
        }
        catch
        {
            // Any exception from expansion or the path checks also yields null.
            return null;
        }
    }

    /// <summary>
    /// The order of the checks sets precedence: a type flagged both OrphanedDesktopApp and
    /// DesktopApp maps to OrphanedDesktopApp. A type with none of these flags is treated as a Store app.
    /// </summary>
    public static InventoryItemKind KindOf(ComponentType type) =>
        type.HasFlag(ComponentType.OrphanedDesktopApp) ? InventoryItemKind.OrphanedDesktopApp
            : type.HasFlag(ComponentType.OrphanedApp) ? InventoryItemKind.OrphanedWindowsApp
            : type.HasFlag(ComponentType.DefectApp) ? InventoryItemKind.DefectApp
            : type.HasFlag(ComponentType.AppXRemnant) ? InventoryItemKind.StagedRemnant
            : type.HasFlag(ComponentType.DesktopApp) ? InventoryItemKind.DesktopApp
            : InventoryItemKind.WindowsApp;

    /// <summary>
    /// Store apps always count as per-user. Registry-backed kinds take their scope from the
    /// hive, and the other packaged kinds stay Unknown.
    /// </summary>
    public static InventoryScope ScopeOf(InventoryItemKind kind, RegistryHive? hive) => kind switch
    {
        InventoryItemKind.WindowsApp => InventoryScope.User,
        InventoryItemKind.DesktopApp or InventoryItemKind.OrphanedDesktopApp or InventoryItemKind.DefectApp
            => hive switch
            {
                RegistryHive.LocalMachine => InventoryScope.Machine,
                RegistryHive.CurrentUser or RegistryHive.Users => InventoryScope.User,
                _ => InventoryScope.Unknown,
            },
        _ => InventoryScope.Unknown,
    };

    public static string? FormatUninstallKey(RegistryHive? hive, string? keyPath)
    {
        if (hive is null || string.IsNullOrWhiteSpace(keyPath)) return null;

        // Hives not listed here fall back to the enum name, such as CurrentConfig.
        string prefix = hive switch
        {
            RegistryHive.LocalMachine => "HKLM",
            RegistryHive.CurrentUser => "HKCU",
            RegistryHive.Users => "HKU",
            RegistryHive.ClassesRoot => "HKCR",
            _ => hive.Value.ToString(),
        };

        // For example, LocalMachine with "\Software\X\" gives "HKLM\Software\X".
        return prefix + "\\" + keyPath.Trim('\\');
    }

    /// <summary>The child key name when an uninstall key is named by a MSI product code ("{GUID}").</summary>
    public static string? ProductCodeFromKey(string? keyPath)
    {
        if (string.IsNullOrWhiteSpace(keyPath)) return null;

        string leaf = keyPath.TrimEnd('\\');
        // With no backslash, LastIndexOf returns -1, so the +1 keeps the whole string.
        leaf = leaf[(leaf.LastIndexOf('\\') + 1)..];

        // A braced GUID is 38 characters long. A matching leaf comes back braced and upper-case,
        // and any other key name gives null.
        return leaf.Length == 38 && Guid.TryParseExact(leaf, "B", out var guid) ? guid.ToString("B").ToUpperInvariant() : null;
    }

    public static string? FormatArchitectures(IEnumerable<PackagePlatform>? platforms)
    {
        if (platforms is null) return null;

        // None entries and duplicates are dropped, so [X64, X64, None] gives "x64".
        var names = platforms.Where(p => p != PackagePlatform.None).Distinct().Select(p => p.ToString().ToLowerInvariant()).ToList();
        return names.Count == 0 ? null : string.Join(", ", names);
    }

    private static string? FormatArchitecture(ProductProperties? product)
    {
        if (product is null) return null;
        // Any architecture other than X64 is reported as x86.
        return product.ArchitectureType == ArchitectureTypes.X64 ? "x64" : "x86";
    }

    /// <summary>OS facts of the current machine. Any of the fields may be absent on an unusual install.</summary>
    public static InventorySystemInfo CurrentSystem() => new()
    {
        ComputerName = Environment.MachineName,
        OsName = Safe(() => NullIfEmpty(SystemInfo.ProductName)),
        OsVersion = Safe(() => string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}", SystemInfo.Major, SystemInfo.Minor, SystemInfo.Build, SystemInfo.UBR)),
        OsDisplayVersion = Safe(() => NullIfEmpty(SystemInfo.ReleaseId)),
        OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
    };

    /// <summary>
    /// CurrentSystem uses this so a failing lookup becomes a null field rather than an exception.
    /// OsVersion is null if reading any of its four parts throws.
    /// </summary>
    private static string? Safe(Func<string?> get) { try { return get(); } catch { return null; } }

    /// <summary>
    /// Returns the first value that is not null or whitespace, left untrimmed.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) => values.Select(NullIfEmpty).FirstOrDefault(v => v is not null);

    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
