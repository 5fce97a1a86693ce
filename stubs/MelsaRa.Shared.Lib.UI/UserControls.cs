// Stand-in for the maker's MelsaRa.Shared.Lib.UI: a tab item with an access key and a number.
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.UserControls;

public class BetterTabItem : TabItem
{
    public string AccessKey { get; set; }
    public int TabNumber { get; set; }
}
