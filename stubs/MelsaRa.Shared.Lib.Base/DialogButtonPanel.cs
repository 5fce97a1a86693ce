// Stand-in for the maker's MelsaRa.Shared.Lib.Base: the row of dialog buttons at a dialog's foot.
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.Base.Dialogs;

public class DialogButtonPanel : StackPanel
{
    public DialogButtonPanel()
    {
        Orientation = Orientation.Horizontal;
        HorizontalAlignment = HorizontalAlignment.Right;
    }
}
