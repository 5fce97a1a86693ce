using System.Globalization;
using MelsaRa.AppBuster.LibEngine.MSI.ProductBuilder;
using Microsoft.Win32;

namespace MelsaRa.AppBuster.LibEngine.App;

///<summary>The installed programs (Uninstall keys of machine and user, 64- and 32-bit view) and Store apps.</summary>
public class AppPackageList : List<AppPackage>
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string RepositoryPath = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    ///<summary>
    /// Scans the machine into this list. knownApps is the baseline of fingerprints: apps not in it
    /// are marked new or changed. stream gets the programs before the Store apps are read; the
    /// caller reports the end of the scan.
    ///</summary>
    public void Init(string? userSid, List<string>? knownApps = null, IProgress<IReadOnlyList<AppPackage>>? stream = null)
    {
        var scanned = new List<AppPackage>();
        if (OperatingSystem.IsWindows())
        {
            foreach ((RegistryHive hive, RegistryView view) in new[] {
                (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32),
                (RegistryHive.CurrentUser, RegistryView.Default) })
                scanned.AddRange(ReadUninstallKeys(hive, view));
            stream?.Report(Fill(scanned, knownApps).ToList());
            scanned.AddRange(ReadStoreApps(userSid));
        }
        Clear();
        AddRange(Fill(scanned, knownApps));
    }

    ///<summary>Drops repeats of one program (the same entry seen in two views), marks apps not in knownApps, gives the shipped recommendations, classifies orphaned entries, sorts by name.</summary>
    public static List<AppPackage> Fill(IEnumerable<AppPackage> scanned, List<string>? knownApps)
    {
        var known = knownApps is null ? null : new HashSet<string>(knownApps, StringComparer.OrdinalIgnoreCase);
        var result = scanned
            .GroupBy(p => p.Fullname, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(p => p.VersionText, StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (AppPackage p in result)
        {
            p.IsNewOrChanged = known is not null && !known.Contains(p.FingerPrint);
            (p.Recommendation, p.RecommendationReason) = PackageRecommendations.Of(p);
            p.OrphanedClassification = p.IsOrphanedApp || p.IsOrphanedDesktopApp ? OrphanedClassification.Of(p.DisplayName, p.Fullname) : null;
        }
        return result;
    }

    public List<string> GetFingerPrintsOfApps() => this.Select(p => p.FingerPrint).ToList();

    ///<summary>A baseline of an older version holds names without versions.</summary>
    public static bool BaselineNeedsUpgrade(List<string> baseline) => baseline.Any(s => !s.Contains('|'));

    ///<summary>Old name-only entries become the fingerprints of the apps they name; apps the old baseline did not know stay new.</summary>
    public List<string> UpgradeBaseline(List<string> baseline)
    {
        var names = new HashSet<string>(baseline.Where(s => !s.Contains('|')), StringComparer.OrdinalIgnoreCase);
        return baseline.Where(s => s.Contains('|'))
            .Concat(this.Where(p => names.Contains(p.Fullname)).Select(p => p.FingerPrint))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public void ResetNewOrChangedApplications()
    {
        foreach (AppPackage p in this)
            p.IsNewOrChanged = false;
    }

    ///<summary>
    /// An Uninstall entry as a package, or null for one that is not shown (no name, a system
    /// component, an update of another entry). No uninstall command makes it defect; an install
    /// folder that is gone makes it orphaned.
    ///</summary>
    public static AppPackage? FromUninstallEntry(string keyName, Func<string, object?> value, RegistryHive hive, RegistryView view, Func<string, bool> folderExists)
    {
        string? name = (value("DisplayName") as string)?.Trim();
        if (string.IsNullOrEmpty(name) || value("SystemComponent") is 1 || value("ParentKeyName") is string)
            return null;

        string? location = (value("InstallLocation") as string)?.Trim().Trim('"');
        string? uninstall = value("UninstallString") as string;
        ComponentType type = ComponentType.DesktopApp;
        if (string.IsNullOrWhiteSpace(uninstall))
            type |= ComponentType.DefectApp | ComponentType.OrphanedRegistry;
        if (!string.IsNullOrEmpty(location) && !folderExists(location))
            type |= ComponentType.OrphanedDesktopApp | ComponentType.OrphanedLocation;

        string keyPath = (hive == RegistryHive.CurrentUser || view != RegistryView.Registry32 ? UninstallPath : UninstallPath.Replace(@"SOFTWARE\", @"SOFTWARE\WOW6432Node\")) + "\\" + keyName;
        string? version = value("DisplayVersion") as string;
        return new AppPackage
        {
            DisplayName = name,
            Publisher = (value("Publisher") as string)?.Trim(),
            VersionText = version ?? string.Empty,
            Fullname = (hive == RegistryHive.CurrentUser ? "HKCU" : "HKLM") + (view == RegistryView.Registry32 ? "32" : "") + "\\" + keyName,
            ComponentType = type,
            InstalledLocation = location,
            InstalledDate = DateTime.TryParseExact(value("InstallDate") as string, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? date : null,
            // EstimatedSize is in KB.
            FileSizeApp = value("EstimatedSize") is int kb ? kb * 1024L : 0,
            IsInstalledForCurrentUser = hive == RegistryHive.CurrentUser,
            UninstallString = uninstall,
            QuietUninstallString = value("QuietUninstallString") as string,
            ModifyPath = value("NoModify") is 1 ? null : value("ModifyPath") as string,
            ProductProperties = [new ProductProperties
            {
                Version = version,
                DisplayIcon = value("DisplayIcon") as string,
                UrlInfoAbout = value("URLInfoAbout") as string,
                SourceHive = hive,
                SourceKeyPath = keyPath,
                ArchitectureType = view == RegistryView.Registry32 ? ArchitectureTypes.X86 : ArchitectureTypes.X64,
            }],
        };
    }

    ///<summary>
    /// A Store package from its full name (Name_Version_Arch_ResourceId_PublisherId) and its
    /// root folder; null for a name not of that form. A missing folder makes it a staged remnant.
    ///</summary>
    public static AppPackage? FromPackageFullName(string fullName, string? displayName, string? rootFolder, Func<string, bool> folderExists)
    {
        string[] parts = fullName.Split('_');
        if (parts.Length != 5)
            return null;
        PackagePlatform platform = Enum.TryParse(parts[2], true, out PackagePlatform p) ? p : PackagePlatform.None;
        ComponentType type = rootFolder is null || !folderExists(rootFolder) ? ComponentType.AppXRemnant
            : rootFolder.Contains(@"\SystemApps\", StringComparison.OrdinalIgnoreCase) ? ComponentType.AppX | ComponentType.System
            : parts[0].StartsWith("Microsoft.VCLibs", StringComparison.OrdinalIgnoreCase) || parts[0].StartsWith("Microsoft.NET.", StringComparison.OrdinalIgnoreCase)
              || parts[0].StartsWith("Microsoft.UI.Xaml", StringComparison.OrdinalIgnoreCase) ? ComponentType.AppX | ComponentType.Framework
            : ComponentType.AppX;
        return new AppPackage
        {
            DisplayName = string.IsNullOrWhiteSpace(displayName) || displayName.StartsWith("@", StringComparison.Ordinal) ? parts[0] : displayName,
            VersionText = parts[1],
            Fullname = fullName,
            FamilyName = parts[0] + "_" + parts[4],
            ComponentType = type,
            InstalledLocation = rootFolder,
            IsInstalledForCurrentUser = true,
            PackagePlatforms = [platform],
        };
    }

    private static List<AppPackage> ReadUninstallKeys(RegistryHive hive, RegistryView view)
    {
        var found = new List<AppPackage>();
        if (!OperatingSystem.IsWindows())
            return found;
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
        using RegistryKey? uninstall = baseKey.OpenSubKey(UninstallPath);
        if (uninstall == null)
            return found;
        foreach (string name in uninstall.GetSubKeyNames())
        {
            try
            {
                using RegistryKey? entry = uninstall.OpenSubKey(name);
                if (entry != null && FromUninstallEntry(name, v => entry.GetValue(v), hive, view, Directory.Exists) is AppPackage package)
                    found.Add(package);
            }
            catch (Exception)
            {
                // An entry we may not read is left out.
            }
        }
        return found;
    }

    private static List<AppPackage> ReadStoreApps(string? userSid)
    {
        var found = new List<AppPackage>();
        if (!OperatingSystem.IsWindows())
            return found;
        using RegistryKey? packages = Registry.CurrentUser.OpenSubKey(RepositoryPath);
        if (packages == null)
            return found;
        foreach (string name in packages.GetSubKeyNames())
        {
            using RegistryKey? entry = packages.OpenSubKey(name);
            if (entry != null && FromPackageFullName(name, entry.GetValue("DisplayName") as string, entry.GetValue("PackageRootFolder") as string, Directory.Exists) is AppPackage package)
            {
                package.PackageUsers = userSid is null ? null : [userSid];
                found.Add(package);
            }
        }
        return found;
    }
}
