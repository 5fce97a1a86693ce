using System.Globalization;
using System.Windows.Media;

using MelsaRa.AppBuster.CveDb.Assessment;

namespace MelsaRa.AppBuster.Security;

/// <summary>One coloured slice of the donut - a severity level and how many certain CVEs carry it.</summary>
/// <param name="Level">The severity level of this slice.</param>
/// <param name="Count">How many certain CVEs carry this level.</param>
public sealed record LevelSegment(SeverityLevel Level, int Count)
{
    /// <summary>The display text, e.g. "Critical 12".</summary>
    public string Text => SecurityOverviewModel.LevelText(Level) + " " + Count.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>The solid pill background for the level.</summary>
    public Brush Background => SeverityPalette.Background(Level);

    /// <summary>The pill text brush for the level.</summary>
    public Brush Foreground => SeverityPalette.Foreground(Level);

    /// <summary>The brush for the donut arc itself.</summary>
    public Brush BarBrush => SeverityPalette.Bar(Level);
}
