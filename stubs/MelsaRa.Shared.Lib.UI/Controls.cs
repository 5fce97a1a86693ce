// Stand-in for the maker's MelsaRa.Shared.Lib.UI: plain WPF controls with the members the product's XAML and code set.
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Controls;

public enum InfoPanelStatus { Default, Info, Warning, Error, Success }

public class InfoPanelControl : ContentControl
{
    private InfoPanelStatus _Status;

    public string Text
    {
        get => Content as string;
        set => Content = value;
    }

    public InfoPanelStatus Status
    {
        get => _Status;
        set => _Status = value;
    }
}

public class LabeledProgressBar : ProgressBar
{
    public string Caption { get; set; }
    public string ValueText { get; set; }
}

public class SortKeepingDataGrid : DataGrid
{
}

public class FilterControl : Control
{
    public static readonly RoutedEvent ApplyFilterEvent = EventManager.RegisterRoutedEvent(
        nameof(ApplyFilter), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FilterControl));

    public event RoutedEventHandler ApplyFilter
    {
        add => AddHandler(ApplyFilterEvent, value);
        remove => RemoveHandler(ApplyFilterEvent, value);
    }

    public string FilterText { get; set; }
}
