using System.Globalization;
using System.Windows.Media;

using MelsaRa.AppBuster.CveDb.Assessment;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.Security.Properties;

namespace MelsaRa.AppBuster.Security;

/// <summary>
/// One host item on the overview's list, already reduced to everything a row shows - a program or a bundled library.
/// One shape for both, because the two differ only in a few extra cells.
/// </summary>
public abstract record SecurityRow
{
    /// <summary>The host's name for the program or library.</summary>
    public required string Name { get; init; }

    /// <summary>The installed version, or empty for a host item without one.</summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>How high the worst of its CVEs rates.</summary>
    public SeverityLevel Level { get; init; }

    /// <summary>The display text of <see cref="Level"/>.</summary>
    public string LevelText => SecurityOverviewModel.LevelText(Level);

    /// <summary>The solid level pill background.</summary>
    public Brush LevelBackground => SeverityPalette.Background(Level);

    /// <summary>The level pill text brush.</summary>
    public Brush LevelForeground => SeverityPalette.Foreground(Level);

    /// <summary>Whether any of its CVEs is on CISA's KEV list.</summary>
    public bool Kev { get; init; }

    /// <summary>How many CVEs stand against it.</summary>
    public int Count { get; init; }

    /// <summary>The CVE count cell's text - the count plus the KEV note when <see cref="Kev"/>.</summary>
    public string CvesText { get; init; } = string.Empty;

    /// <summary>An ordering rank supplied by whoever builds the row.</summary>
    public int RiskRank { get; init; }

    /// <summary>The owning package, or <see langword="null"/> when the item has none.</summary>
    public AppPackage? App { get; init; }

    /// <summary>The row reads as its name.</summary>
    public sealed override string ToString() => Name;

    /// <summary>The count with the KEV note when any of it is on the list - the CVE count cell's text.</summary>
    internal static string Cves(int count, int kev) => kev > 0
        ? string.Format(CultureInfo.CurrentCulture, Resources.Security_CvesWithKev, count, kev)
        : count.ToString("N0", CultureInfo.CurrentCulture);
}
