// Stand-in for the maker's MelsaRa.Shared.Lib.Base: the row of dialog buttons at a dialog's foot.
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.Base.Dialogs;

/// <summary>Which end of the button row a button stands at.</summary>
public enum DialogButtonPlacement
{
    Left,
    Right
}

public class DialogButtonPanel : StackPanel
{
    public DialogButtonPanel()
    {
        Orientation = Orientation.Horizontal;
        HorizontalAlignment = HorizontalAlignment.Right;
    }

    public static readonly DependencyProperty PlacementProperty = DependencyProperty.RegisterAttached(
        "Placement", typeof(DialogButtonPlacement), typeof(DialogButtonPanel), new PropertyMetadata(DialogButtonPlacement.Right));

    public static void SetPlacement(UIElement element, DialogButtonPlacement placement) => element.SetValue(PlacementProperty, placement);
}
