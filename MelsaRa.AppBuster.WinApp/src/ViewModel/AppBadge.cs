using System.Windows.Media;

namespace MelsaRa.AppBuster.WinApp.ViewModel {
    /// <summary>A badge on an app row (e.g. the security verdict): its text, colours and tooltip.</summary>
    public sealed record AppBadge(string Text, Brush Background, Brush Foreground, string ToolTip);
}
