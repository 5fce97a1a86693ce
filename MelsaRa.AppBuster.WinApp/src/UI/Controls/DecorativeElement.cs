/*
 * Gives its single child an automation peer of type DecorativeAutomationPeer, used here around
 * icons that a neighbouring label already describes.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using MelsaRa.AppBuster.WinApp.UI.Support;

namespace MelsaRa.AppBuster.WinApp.UI.Controls;

/// <summary>
/// Hides the elements a related control already names, so the tree does not report their names twice.
/// </summary>
public sealed class DecorativeElement : Decorator
{
    protected override AutomationPeer OnCreateAutomationPeer() => new DecorativeAutomationPeer(this);
}
