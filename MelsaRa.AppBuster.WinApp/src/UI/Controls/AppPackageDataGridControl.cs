/*
 * The app list grid: a SortKeepingDataGrid over AppPackageVM rows with a leading check column
 * that mirrors the row selection, the icon column (shown in the Card view), the name column and one
 * column per toggleable AppColumn. Each column sorts by the row property that MainWindow maps back
 * to its AppColumn. The grid's own
 * selection and double click are passed on as GridSelectionChanged and GridMouseDoubleClick.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.AppBuster.WinApp.UI.Controls;

public class AppPackageDataGridControl : UserControl
{
    /// <summary>Every column but the name, which always shows.</summary>
    public static IReadOnlyList<AppColumn> ToggleableColumns { get; } =
        System.Enum.GetValues<AppColumn>().Where(c => c != AppColumn.Name).ToArray();

    private static readonly (AppColumn Column, string Header, string Path)[] ColumnPaths =
    [
        (AppColumn.Name, "Name", "DisplayName"),
        (AppColumn.Version, "Version", "Version"),
        (AppColumn.WingetUpdate, "Update", "IsWingetUpdateAvailable"),
        (AppColumn.Recommendation, "Recommendation", "Recommendation"),
        (AppColumn.Publisher, "Publisher", "Publisher"),
        (AppColumn.InstalledDate, "Installed", "InstalledDate"),
        (AppColumn.Status, "Status", "Status"),
        (AppColumn.InstalledFor, "Installed for", "IsInstalledForCurrentUser"),
        (AppColumn.Size, "Size", "TotalSize"),
        (AppColumn.Type, "Type", "ComponentType"),
    ];

    private readonly Dictionary<AppColumn, DataGridColumn> _Columns = new();
    private readonly DataGridCheckBoxColumn _SelectionColumn;
    private readonly DataGridTemplateColumn _IconColumn;
    private AppListViewMode _ViewMode = AppListViewMode.Details;

    public AppPackageDataGridControl()
    {
        DataGrid = new SortKeepingDataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Extended,
            CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column
        };

        _SelectionColumn = new DataGridCheckBoxColumn
        {
            Binding = new Binding(nameof(DataGridRow.IsSelected))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1),
                Mode = BindingMode.TwoWay
            }
        };
        DataGrid.Columns.Add(_SelectionColumn);

        var icon = new FrameworkElementFactory(typeof(Image));
        icon.SetBinding(Image.SourceProperty, new Binding("Icon"));
        icon.SetValue(Image.WidthProperty, 32.0);
        icon.SetValue(Image.HeightProperty, 32.0);
        _IconColumn = new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = icon }, Visibility = Visibility.Collapsed };
        DataGrid.Columns.Add(_IconColumn);

        foreach ((AppColumn column, string header, string path) in ColumnPaths)
        {
            // The recommendation shows as its text and sorts by its value.
            var gridColumn = new DataGridTextColumn { Header = header, Binding = new Binding(column == AppColumn.Recommendation ? "RecommendationText" : path), SortMemberPath = path };
            _Columns[column] = gridColumn;
            DataGrid.Columns.Add(gridColumn);
        }

        DataGrid.SelectionChanged += (sender, e) => GridSelectionChanged?.Invoke(sender, e);
        DataGrid.MouseDoubleClick += (sender, e) => GridMouseDoubleClick?.Invoke(sender, e);
        Content = DataGrid;
    }

    public SortKeepingDataGrid DataGrid { get; }

    public event SelectionChangedEventHandler GridSelectionChanged;

    public event MouseButtonEventHandler GridMouseDoubleClick;

    /// <summary>Automation id of the check column that mirrors the row selection.</summary>
    public string SelectedColumnName
    {
        get => AutomationProperties.GetAutomationId(_SelectionColumn);
        set => AutomationProperties.SetAutomationId(_SelectionColumn, value);
    }

    /// <summary>Card shows taller rows with the icon column; which other columns show is left to SetColumnVisible.</summary>
    public AppListViewMode ViewMode
    {
        get => _ViewMode;
        set
        {
            _ViewMode = value;
            DataGrid.RowHeight = value == AppListViewMode.Card ? 48 : double.NaN;
            _IconColumn.Visibility = value == AppListViewMode.Card ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public bool IsColumnAvailable(AppColumn column) => _Columns.ContainsKey(column);

    public void SetColumnVisible(AppColumn column, bool visible)
    {
        if (_Columns.TryGetValue(column, out DataGridColumn gridColumn))
            gridColumn.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }
}
