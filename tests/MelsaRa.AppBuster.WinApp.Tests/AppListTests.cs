/*
 * Builds package rows from three scanned sources (a registry uninstall entry, an entry whose
 * presence check fails, and a package full name), fills them into one list and wraps each in an
 * AppPackageVM keyed by display name. It then checks the text that the columns and the details
 * dialog show. A second test checks that the shipped recommendation and its reason reach each row,
 * and that a package with no recommendation has neither.
 */
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.WinApp.Logic;
using MelsaRa.AppBuster.WinApp.ViewModel;
using Microsoft.Win32;
using Resources = MelsaRa.AppBuster.WinApp.Properties.Resources;

namespace MelsaRa.AppBuster.WinApp.Tests;

public class AppListTests
{
    [Fact]
    public void RowsOfScannedPackagesShowVersionDateStatusAndDetails()
    {
        // The same code is the entry key and the tail of the MsiExec uninstall string, and the row
        // is expected to show it as the product code with the MSI installer type.
        const string code = "{12345678-1234-1234-1234-123456789ABC}";
        var values = new Dictionary<string, object?>
        {
            ["DisplayName"] = "Acme Tool", ["DisplayVersion"] = "2.1", ["InstallDate"] = "20240315", ["EstimatedSize"] = 2048,
            ["UninstallString"] = "MsiExec.exe /I" + code, ["URLInfoAbout"] = "https://acme.example",
        };
        // The lambda stands in for reading registry values and yields null for any name the
        // dictionary lacks. The last argument is the presence check: returning true makes the row
        // count as installed.
        AppPackage program = AppPackageList.FromUninstallEntry(code, v => values.GetValueOrDefault(v), RegistryHive.LocalMachine, RegistryView.Registry64, _ => true)!;
        var leftoverValues = new Dictionary<string, object?> { ["DisplayName"] = "Adobe Acrobat Reader DC", ["InstallLocation"] = @"C:\Gone", ["UninstallString"] = "x.exe" };
        // The presence check returns false, so the row is expected as not available. Its display
        // name matches a known orphan, so its friendly name and description come from resources.
        AppPackage leftover = AppPackageList.FromUninstallEntry("Reader", v => leftoverValues.GetValueOrDefault(v), RegistryHive.LocalMachine, RegistryView.Registry32, _ => false)!;
        // The folder check fails for this package full name, so the row is expected as a staged
        // remnant.
        AppPackage remnant = AppPackageList.FromPackageFullName("Acme.Paint_1.2.3.0_x64__8wekyb3d8bbwe", "Paint", @"C:\Apps\Paint", _ => false)!;
        // ToDictionary throws on a repeated key, so the three display names must stay distinct.
        Dictionary<string, AppPackageVM> rows = AppPackageList.Fill([program, leftover, remnant], null).ToDictionary(p => p.DisplayName, p => new AppPackageVM(p));

        AppPackageVM tool = rows["Acme Tool"];
        Assert.Equal("2.1", tool.Version);
        // InstallDate "20240315" is read as year, month and day, giving 15 March 2024.
        Assert.Equal(new DateTime(2024, 3, 15), tool.InstalledDate);
        Assert.Equal(Resources.AppPackage_Status_Installed, tool.Status);
        // The expected text uses the current culture's short date pattern, so the assertion holds
        // under any culture.
        Assert.Equal(new DateTime(2024, 3, 15).ToString("d"), tool.InstalledDateText);
        Assert.Equal(code, tool.ProductCodeText);
        Assert.Equal(Resources.Details_InstallerType_Msi, tool.InstallerTypeText);
        // The entry was read from the 64-bit registry view, which is expected to show as x64.
        Assert.Equal(Resources.Platform_x64, tool.PlatformText);
        Assert.Equal("https://acme.example", tool.WebsiteText);
        // Only presence is checked, so the exact size wording for 2048 stays free to change.
        Assert.False(string.IsNullOrEmpty(tool.FileSizeAppText));
        Assert.Null(tool.OrphanedFriendlyName);

        Assert.Equal(Resources.AppPackage_Status_NotAvailable, rows["Adobe Acrobat Reader DC"].Status);
        Assert.Equal(Resources.Orphaned_AdobeAcrobatReaderDC_FriendlyName, rows["Adobe Acrobat Reader DC"].OrphanedFriendlyName);
        Assert.Equal(Resources.Orphaned_AdobeAcrobatReaderDC_Description, rows["Adobe Acrobat Reader DC"].OrphanedDescription);

        Assert.Equal(Resources.AppPackage_Status_StagedRemnant, rows["Paint"].Status);
        Assert.Equal("Acme.Paint_1.2.3.0_x64__8wekyb3d8bbwe", rows["Paint"].PackageFullNameText);

        // The details dialog finds every row it lists as a member of the row.
        Assert.All(new ProfileItems(Resources.ResourceManager).Where(i => i.Name != null), i => Assert.NotNull(typeof(AppPackageVM).GetProperty(i.Name!)));
    }

    [Fact]
    public void ScannedPackagesGetTheShippedRecommendationAndItsReason()
    {
        // Every program built here has the same uninstall string and counts as installed, so the
        // rows differ only by name. That makes the name decide the recommendation.
        AppPackage Program(string name) => AppPackageList.FromUninstallEntry(name, v => v == "DisplayName" ? name : v == "UninstallString" ? "u.exe" : null,
            RegistryHive.LocalMachine, RegistryView.Registry64, _ => true)!;
        AppPackage news = AppPackageList.FromPackageFullName("Microsoft.BingNews_4.1.0.0_x64__8wekyb3d8bbwe", "News", @"C:\Apps\News", _ => true)!;
        Dictionary<string, AppPackageVM> rows = AppPackageList.Fill([news, Program("Microsoft Visual C++ 2015-2022 Redistributable (x64)"), Program("Acme Tool")], null)
            .ToDictionary(p => p.DisplayName, p => new AppPackageVM(p));

        Assert.Equal(RecommendationType.RecommendedToRemove, rows["News"].Recommendation);
        Assert.Equal(Resources.DataGrid_RecommendationType_Remove, rows["News"].RecommendationText);
        Assert.Equal(Resources.RecommendationReason_OnlineService, rows["News"].RecommendationReasonText);
        Assert.Equal(Resources.RecommendationReason_SharedComponent, rows["Microsoft Visual C++ 2015-2022 Redistributable (x64)"].RecommendationReasonText);
        // A name with no shipped recommendation leaves the row flagged as having none, and its
        // reason text null.
        Assert.True(rows["Acme Tool"].HasNoRecommendation);
        Assert.Null(rows["Acme Tool"].RecommendationReasonText);
    }
}
