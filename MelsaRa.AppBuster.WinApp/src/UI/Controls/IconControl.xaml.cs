/*
 * Defines IconBoxSize, a double dependency property defaulting to 32.0, and gives the control the
 * same DecorativeAutomationPeer that DecorativeElement uses.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using MelsaRa.AppBuster.WinApp.UI.Support;

namespace MelsaRa.AppBuster.WinApp.UI.Controls;

/// <summary>
/// Interaktionslogik für IconControl.xaml
/// </summary>
public partial class IconControl : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty IconBoxSizeProperty =
        DependencyProperty.Register("IconBoxSize", typeof(double), typeof(IconControl), new PropertyMetadata(32.0));

    public IconControl()
    {
        this.InitializeComponent();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new DecorativeAutomationPeer(this);

    public double IconBoxSize
    {
        get => (double)GetValue(IconBoxSizeProperty);
        set => SetValue(IconBoxSizeProperty, value);
    }
}
