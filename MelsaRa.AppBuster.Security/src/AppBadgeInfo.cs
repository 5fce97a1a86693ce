/*
 * Holds a badge's text, brushes and tooltip; each part may be null.
 */
using System.Windows.Media;

namespace MelsaRa.AppBuster.Security;

public sealed record AppBadgeInfo(string? Text, Brush? Background, Brush? Foreground, string? ToolTip);
