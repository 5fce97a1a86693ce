/*
 * Maps severity levels and scan statuses to shared, frozen solid brushes for the UI. Background
 * and Bar give the same colour for a level, and Foreground picks the text colour that goes on it.
 */
using System.Windows.Media;
using MelsaRa.AppBuster.CveDb.Assessment;

namespace MelsaRa.AppBuster.Security
{
public static class SeverityPalette
{
    /// <summary>
    /// Freezing makes the brush immutable, so one instance can be held in a static field and reused
    /// on any thread; alpha defaults to fully opaque.
    /// </summary>
    private static Brush Solid(byte r, byte g, byte b, byte a = 255)
    {
        SolidColorBrush brush = new(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    private static readonly Brush CriticalBrush = Solid(0xC4, 0x2B, 0x1C); // Fluent critical-ish red
    private static readonly Brush HighBrush = Solid(0xF7, 0x63, 0x0C); // strong orange
    private static readonly Brush MediumBrush = Solid(0xF2, 0xC2, 0x00); // Fluent caution yellow
    private static readonly Brush LowBrush = Solid(0x4F, 0x6B, 0x8A); // muted slate
    private static readonly Brush UnratedBrush = Solid(0x8A, 0x8A, 0x8A);

    public static readonly Brush White = Solid(0xFF, 0xFF, 0xFF);
    public static readonly Brush Black = Solid(0x1B, 0x1B, 0x1B);

    public static readonly Brush Ok = Solid(0x0F, 0x7B, 0x0F); // Fluent success green
    public static readonly Brush Good = Solid(0x10, 0x89, 0x3E); // fixed, bright green
    public static readonly Brush Partial = Solid(0xCA, 0x5D, 0x00); // update available, amber
    public static readonly Brush Muted = Solid(0x8A, 0x8A, 0x8A); // not checked
    public static readonly Brush Kev = Solid(0x1B, 0x1B, 0x1B);     // actively exploited, emphasised

    /// <summary>
    /// Any level other than the four named ones, including unrated, falls to grey.
    /// </summary>
    public static Brush Background(SeverityLevel level) => level switch
    {
        SeverityLevel.Critical => CriticalBrush,
        SeverityLevel.High => HighBrush,
        SeverityLevel.Medium => MediumBrush,
        SeverityLevel.Low => LowBrush,
        _ => UnratedBrush,
    };

    /// <summary>
    /// Medium and High sit on light yellow and orange backgrounds, so they get the dark text brush;
    /// Critical, Low and grey get white.
    /// </summary>
    public static Brush Foreground(SeverityLevel level) => level is SeverityLevel.Medium or SeverityLevel.High ? Black : White;

    public static Brush Bar(SeverityLevel level) => Background(level);

    /// <summary>
    /// Only Critical, Warning and Ok get their own colour; every other status gets the grey
    /// UnratedBrush, which matches Muted in colour but is a separate instance.
    /// </summary>
    public static Brush ForStatus(SecurityStatus status) => status switch
    {
        SecurityStatus.Critical => CriticalBrush,
        SecurityStatus.Warning => HighBrush,
        SecurityStatus.Ok => Ok,
        _ => UnratedBrush,
    };
}
}
