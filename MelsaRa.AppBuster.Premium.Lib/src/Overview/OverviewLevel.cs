using System.Windows;
using System.Windows.Media;

namespace MelsaRa.AppBuster.Premium.Lib.Overview;

/// <summary>One severity pill: the level, its count and the colour that makes it recognisable
/// without reading.</summary>
public sealed record OverviewLevel(OverviewSeverity Level, int Count)
{
    /// <summary>The pill text, e.g. 'Medium 1'.</summary>
    public string Text => OverviewModel.LevelText(Level) + " " + Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>The pill background in the severity colours.</summary>
    public Brush Background => OverviewModel.LevelBrush(Level);

    /// <summary>The pill text colour: dark on the light severities, white otherwise.</summary>
    public Brush Foreground => Level is OverviewSeverity.Medium or OverviewSeverity.Low
        ? OverviewModel.DarkText
        : Brushes.White;
}
