using System.Windows;
using System.Windows.Automation.Peers;

namespace MelsaRa.AppBuster.WinApp.UI.Support;

/// <summary>
/// Keeps a purely decorative element out of the control and content views of the automation tree.
/// </summary>
public sealed class DecorativeAutomationPeer(FrameworkElement owner) : FrameworkElementAutomationPeer(owner)
{
    protected override bool IsControlElementCore() => false;

    protected override bool IsContentElementCore() => false;
}
