// Stand-in for the maker's MelsaRa.Shared.Lib.UI: plain WPF controls with the members the product's XAML and code set.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MelsaRa.Shared.Lib.UI.Controls;

public enum InfoPanelStatus { Default, Info, Information, Warning, Error, Success }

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

/// <summary>
/// A data grid that keeps its sorting when its items change, and hides the rows that its item
/// filters refuse (the items view's own filter stays untouched).
/// </summary>
public class SortKeepingDataGrid : DataGrid
{
    /// <summary>Decides per item whether its row shows; null shows every row.</summary>
    public Func<object, bool>? FilterItemCallback { get; set; }

    /// <summary>The grid's base filter by component; by default it accepts every item.</summary>
    public Func<object, bool> ComponentItemFilter { get; set; } = _ => true;

    /// <summary>Sorts the rows by the column at this index (a negative index leaves the order as it is).</summary>
    public void Sort(int column, ListSortDirection direction) => Sort(column, direction, -1, direction, true);

    /// <summary>Sorts by one column, then by a second one (a negative index for none); with
    /// clearOthers the other columns lose their sort arrow.</summary>
    public void Sort(int column, ListSortDirection direction, int thenColumn, ListSortDirection thenDirection, bool clearOthers)
    {
        if (column < 0 || column >= Columns.Count) return;
        if (clearOthers) foreach (var c in Columns) c.SortDirection = null;
        Items.SortDescriptions.Clear();
        AddSort(column, direction);
        if (thenColumn >= 0 && thenColumn < Columns.Count && thenColumn != column) AddSort(thenColumn, thenDirection);
    }

    private void AddSort(int index, ListSortDirection direction)
    {
        var col = Columns[index];
        col.SortDirection = direction;
        if (!string.IsNullOrEmpty(col.SortMemberPath)) Items.SortDescriptions.Add(new SortDescription(col.SortMemberPath, direction));
    }

    /// <summary>Applies the filters again to every row.</summary>
    public void RefreshFilter() => Items.Refresh();

    protected override void OnLoadingRow(DataGridRowEventArgs e)
    {
        base.OnLoadingRow(e);
        object item = e.Row.Item;
        bool shown = ComponentItemFilter(item) && (FilterItemCallback?.Invoke(item) ?? true);
        e.Row.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override void OnItemsSourceChanged(System.Collections.IEnumerable oldValue, System.Collections.IEnumerable newValue)
    {
        // The new items are sorted as the columns were.
        var sorts = Items.SortDescriptions.ToList();
        base.OnItemsSourceChanged(oldValue, newValue);
        if (newValue == null) return;
        Items.SortDescriptions.Clear();
        foreach (var sort in sorts) Items.SortDescriptions.Add(sort);
    }
}

/// <summary>A search box that raises ApplyFilter when its text is confirmed with Enter.</summary>
public class FilterControl : UserControl
{
    public static readonly RoutedEvent ApplyFilterEvent = EventManager.RegisterRoutedEvent(
        nameof(ApplyFilter), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FilterControl));

    protected readonly TextBox Box = new() { MinWidth = 160 };

    public FilterControl()
    {
        Content = Box;
        Box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) RaiseApplyFilter();
            else if (e.Key == Key.Escape) Box.Clear();
        };
    }

    public event RoutedEventHandler ApplyFilter
    {
        add => AddHandler(ApplyFilterEvent, value);
        remove => RemoveHandler(ApplyFilterEvent, value);
    }

    public string FilterText
    {
        get => Box.Text;
        set => Box.Text = value ?? string.Empty;
    }

    protected void RaiseApplyFilter() => RaiseEvent(new RoutedEventArgs(ApplyFilterEvent, this));
}

/// <summary>The search box in a window's title bar: it also applies the filter a moment after typing stops, and takes Ctrl+F.</summary>
public class TitleBarFilterControl : FilterControl
{
    private readonly DispatcherTimer _Timer = new();

    public TitleBarFilterControl()
    {
        _Timer.Tick += (_, _) =>
        {
            _Timer.Stop();
            RaiseApplyFilter();
        };
        Box.TextChanged += (_, _) =>
        {
            _Timer.Stop();
            if (AutoFireMilliseconds > 0)
            {
                _Timer.Interval = TimeSpan.FromMilliseconds(AutoFireMilliseconds);
                _Timer.Start();
            }
        };
    }

    /// <summary>Milliseconds after the last key before the filter applies by itself; 0 waits for Enter.</summary>
    public int AutoFireMilliseconds { get; set; }

    /// <summary>Lets Ctrl+F in the window move the focus into the search box.</summary>
    public void HookCtrlF(Window window) =>
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Box.Focus();
                Box.SelectAll();
                e.Handled = true;
            }
        };
}
