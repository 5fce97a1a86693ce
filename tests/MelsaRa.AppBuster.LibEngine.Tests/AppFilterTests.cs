/*
 * Checks how AppPackageList builds package entries: sorting, dropping duplicates, marking new
 * entries and classifying orphans in Fill. It also checks reading uninstall registry values and
 * store package full names into AppPackage objects.
 */
using MelsaRa.AppBuster.LibEngine.App;
using Microsoft.Win32;

namespace MelsaRa.AppBuster.LibEngine.Tests;

public class AppFilterTests
{
    [Fact]
    public void FillSortsDropsRepeatsAndMarksNewApps()
    {
        AppPackage Make(string name, string full, string version) => new() { DisplayName = name, Fullname = full, VersionText = version, ComponentType = ComponentType.DesktopApp };
        // The duplicate Acme is dropped, and the rest is sorted by display name, Acme before zip.
        // HKLM\a|1 pairs Acme's Fullname with its version, so Acme is known and zip is new.
        var list = AppPackageList.Fill([Make("zip", "HKLM\\z", "2"), Make("Acme", "HKLM\\a", "1"), Make("Acme", "HKLM\\a", "1")], ["HKLM\\a|1"]);
        Assert.Equal(["Acme", "zip"], list.Select(p => p.DisplayName));
        Assert.False(list[0].IsNewOrChanged);
        Assert.True(list[1].IsNewOrChanged);

        AppPackage Orphan(string name, string full) => new() { DisplayName = name, Fullname = full, ComponentType = ComponentType.DesktopApp | ComponentType.OrphanedDesktopApp };
        // No known list is passed here. The list is sorted to Old tool, Sandbox, Viva Insights
        // Add-in.
        var orphans = AppPackageList.Fill([Orphan("Sandbox", "HKLM\\ChromiumSandbox-ODM"), Orphan("Old tool", "HKLM\\old"), Make("Viva Insights Add-in", "HKLM\\v", "1")], null);
        // In that sorted order, Old tool gets the default orphan prefix, the ChromiumSandbox-ODM
        // key gets its own prefix, and the add-in, which is not an orphan, gets null.
        Assert.Equal(["Orphaned_Default", "Orphaned_ChromiumSandboxODM", null], orphans.Select(p => p.OrphanedClassification?.ResourceKeyPrefix));
    }

    [Fact]
    public void UninstallEntryKinds()
    {
        var values = new Dictionary<string, object?> { ["DisplayName"] = "Acme", ["InstallLocation"] = @"C:\Gone" };
        // The values give only a name and an install location, and the final delegate answers
        // false. The entry comes back as a desktop app that is both defect and orphaned.
        AppPackage defect = AppPackageList.FromUninstallEntry("Acme", v => values.GetValueOrDefault(v), RegistryHive.LocalMachine, RegistryView.Registry32, _ => false)!;
        Assert.True(defect.IsDesktopApp && defect.IsDefectApp && defect.IsOrphanedDesktopApp);
        values["SystemComponent"] = 1;
        // Once SystemComponent is 1, no entry is returned.
        Assert.Null(AppPackageList.FromUninstallEntry("Acme", v => values.GetValueOrDefault(v), RegistryHive.LocalMachine, RegistryView.Registry64, _ => true));

        // The full name has the form name_version_arch__publisherId. The family name keeps only
        // name and publisher id, and x64 becomes the single platform.
        AppPackage store = AppPackageList.FromPackageFullName("Acme.Paint_1.2.3.0_x64__8wekyb3d8bbwe", null, @"C:\Apps\Paint", _ => true)!;
        Assert.Equal("Acme.Paint_8wekyb3d8bbwe", store.FamilyName);
        Assert.Equal(ComponentType.AppX, store.ComponentType);
        Assert.Equal([PackagePlatform.X64], store.PackagePlatforms);
    }
}
