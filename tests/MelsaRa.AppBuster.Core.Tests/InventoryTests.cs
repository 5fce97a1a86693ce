/*
 * Checks the inventory pipeline: scanning a program's install folder for embedded libraries, a
 * CycloneDX write and read round trip, and CSV export. Inventory supplies a desktop app that
 * points at the temporary folder and a framework Windows app.
 */
using System.Text;
using MelsaRa.AppBuster.Sbom;
using MelsaRa.AppBuster.Sbom.Components;

namespace MelsaRa.AppBuster.Core.Tests;

public sealed class InventoryTests : IDisposable
{
    private readonly string _Dir = Directory.CreateTempSubdirectory("sbom-test").FullName;

    public void Dispose() => Directory.Delete(_Dir, recursive: true);

    /// <summary>
    /// Item 0 is installed in the test folder so the scanner has files to look at. Item 1 has no
    /// install location.
    /// </summary>
    private SoftwareInventory Inventory() => new()
    {
        ToolName = "AppBuster",
        System = new InventorySystemInfo { ComputerName = "PC1", OsName = "Windows 11", OsVersion = "10.0.26100" },
        Items =
        [
            new InventoryItem { Name = "Acme Widget", Version = "1.5", Publisher = "Acme", Kind = InventoryItemKind.DesktopApp, InstallLocation = _Dir },
            new InventoryItem { Name = "Store Thing", Version = "2.0", Kind = InventoryItemKind.WindowsApp, IsFramework = true },
        ],
    };

    [Fact]
    public void ScanFindsEmbeddedLibraryAndCycloneDxRoundTripsIt()
    {
        Directory.CreateDirectory(Path.Combine(_Dir, "bin"));
        // Only libcef.dll in the bin subfolder should produce a component. Readme.txt sits beside
        // it and must be ignored.
        File.WriteAllText(Path.Combine(_Dir, "bin", "libcef.dll"), "x");
        File.WriteAllText(Path.Combine(_Dir, "readme.txt"), "x");

        // readVersion answers every file with a fixed pair of version strings, and an empty
        // broadFolders list is passed.
        var scanner = new EmbeddedComponentScanner(readVersion: _ => ("120.0.6099.71", "120.0.6099.71"), broadFolders: []);
        var scanned = scanner.Scan(Inventory());

        var component = Assert.Single(scanned.Items[0].Components!);
        Assert.Equal("Chromium.Cef", component.RuleId);
        Assert.Equal("120.0.6099.71", component.Version);
        Assert.Equal(ComponentScanStatus.Scanned, scanned.Items[0].ComponentScan);
        // The Windows app item is marked NotApplicable and is not scanned.
        Assert.Equal(ComponentScanStatus.NotApplicable, scanned.Items[1].ComponentScan);

        using var stream = new MemoryStream();
        CycloneDxInventoryWriter.Write(scanned, stream);
        // The writer leaves the stream at its end, so it is rewound before reading.
        stream.Position = 0;
        var read = CycloneDxInventoryReader.Read(stream);

        Assert.Equal(["Acme Widget", "Store Thing"], read.Items.Select(i => i.Name));
        Assert.Equal("1.5", read.Items[0].Version);
        Assert.Equal("120.0.6099.71", Assert.Single(read.Items[0].Components!).Version);
    }

    [Fact]
    public void CsvHasHeaderAndOneRowPerProgram()
    {
        var csv = CsvInventoryWriter.ToCsv(Inventory(), ';');
        // Two items and a header give 3 lines. Splitting on \n and trimming \r copes with either
        // line ending.
        var lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, lines.Length);
        Assert.Contains("Acme Widget", lines[1]);
        Assert.Equal(string.Join(';', CsvInventoryWriter.Headers), lines[0].TrimEnd('\r'));
    }
}
