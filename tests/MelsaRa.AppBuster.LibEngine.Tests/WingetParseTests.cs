/*
 * Checks three steps around winget upgrade. Its console output is parsed into WingetPackageInfo
 * rows. Those rows are matched to installed programs by display name and version, with each id
 * handed out at most once. An exit code plus error text becomes a WingetUpgradeResult with a
 * failure kind.
 */
using MelsaRa.AppBuster.LibEngine.Winget;

namespace MelsaRa.AppBuster.LibEngine.Tests;

public sealed class WingetParseTests
{
    /// <summary>
    /// The capture is built to be awkward, and only the three package lines may become rows. It
    /// starts with progress characters joined by carriage returns, then a header and a dashed rule.
    /// One name is cut with an ellipsis, and count and note lines follow the rows.
    /// </summary>
    private const string Output =
        "   - \r   \\ \r" +
        "Name                      Id                       Version      Available    Source\n" +
        "-----------------------------------------------------------------------------------\n" +
        "Mozilla Firefox (x64 de)  Mozilla.Firefox.de       120.0        121.0.1      winget\n" +
        "7-Zip 23.01 (x64)         7zip.7zip                23.01        24.07        winget\n" +
        "Very Long Product Name W… Vendor.LongProduct       Unknown      2.0          winget\n" +
        "3 upgrades available.\n" +
        "\n" +
        "1 package(s) have version numbers that cannot be determined.\n";

    [Fact]
    public void UpgradeTableIsParsedIntoUpgrades()
    {
        // Three rows come out in table order; the header, rule, progress characters and trailing
        // lines yield none.
        List<WingetManager.WingetPackageInfo> upgrades = WingetManager.ParseUpgradeTable(Output);

        Assert.Equal(["Mozilla.Firefox.de", "7zip.7zip", "Vendor.LongProduct"], upgrades.Select(u => u.Id));
        Assert.Equal("Mozilla Firefox (x64 de)", upgrades[0].Name);
        Assert.Equal("120.0", upgrades[0].InstalledVersion);
        Assert.Equal("121.0.1", upgrades[0].AvailableVersion);
        Assert.Equal("winget", upgrades[0].Source);
        // Output with no table gives an empty list, not an exception.
        Assert.Empty(WingetManager.ParseUpgradeTable("No installed package found matching input criteria.\n"));
    }

    [Fact]
    public void UpgradesAreMatchedToAppsOnceEach()
    {
        List<WingetManager.WingetPackageInfo> upgrades = WingetManager.ParseUpgradeTable(Output);
        // claimed holds ids already taken, compared case-insensitively; FindMatchingUpgrade skips
        // them.
        HashSet<string> claimed = new(StringComparer.OrdinalIgnoreCase);

        Assert.Equal("7zip.7zip", WingetManager.FindMatchingUpgrade("7-Zip 23.01 (x64)", "23.01", upgrades, claimed)?.Id);
        // The full display name matches the row whose name was cut with an ellipsis, even though
        // that row's installed version is Unknown.
        Assert.Equal("Vendor.LongProduct", WingetManager.FindMatchingUpgrade("Very Long Product Name With Edition", "1.5", upgrades, claimed)?.Id);
        claimed.Add("Mozilla.Firefox.de");
        // Once an id is in claimed, even an exact name and version match returns null.
        Assert.Null(WingetManager.FindMatchingUpgrade("Mozilla Firefox (x64 de)", "120.0", upgrades, claimed));
        Assert.Null(WingetManager.FindMatchingUpgrade("Unrelated", "1.0", upgrades, claimed));
    }

    [Fact]
    public void ExitCodesGiveTheFailureKind()
    {
        Assert.True(WingetUpgradeResult.FromExit(0, "ok", "").Success);
        // The code is above int.MaxValue, so the cast needs unchecked; the error text comes back
        // trimmed.
        WingetUpgradeResult inUse = WingetUpgradeResult.FromExit(unchecked((int)0x8A150101), "out", " busy ");
        Assert.False(inUse.Success);
        Assert.Equal(WingetUpgradeFailure.AppInUse, inUse.Failure);
        Assert.Equal("busy", inUse.Error);
        // Classify works from code and message alone, and an unknown code with no message gives
        // Other.
        Assert.Equal(WingetUpgradeFailure.TechnologyMismatch,
            WingetUpgradeResult.Classify(unchecked((int)0x8A15002B), "the install technology is different"));
        Assert.Equal(WingetUpgradeFailure.Other, WingetUpgradeResult.Classify(1, null));
    }
}
