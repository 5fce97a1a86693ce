/*
 * Shows one of several exclusive panels (off, downloading, waiting, no database, failed or the
 * report), chosen by calling ShowOff, ShowDownload or Show. Show binds the model as the data
 * context, picks the status icon, hides tiles and tabs with nothing to show, rebuilds the severity
 * bar and fits the tab headers to the width. SetCheckState is separate from Show and only touches
 * the recheck button and the as-of text. The three grids share one trimmed filter string through a
 * callback, and applying the filter refreshes each grid. Most user actions raise events for the
 * host; the database dialog, the licence dialog and cancelling the download are handled here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.CveDb.Assessment;
using MelsaRa.AppBuster.CveDb.Updating;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.AppBuster.Security;

/// <summary>
/// Hosts the security overview. A <see cref="UserControl"/> with no chrome, so the application
/// can place it anywhere: highlights on top, tabbed tables and the about notes beneath.
/// </summary>
public partial class SecurityOverview : UserControl
{
    /// <summary>The grids' severity column, which they sort by at first.</summary>
    private const int SeverityColumn = 2;

    /// <summary>
    /// Loaded once for the type and shared by every instance; Show maps the four overall icons to
    /// SecurityStatus and the last two to WindowsOk.
    /// </summary>
    private static readonly ImageSource OkIcon = LoadIcon("overall-ok-56.png");
    private static readonly ImageSource WarningIcon = LoadIcon("overall-warning-56.png");
    private static readonly ImageSource CriticalIcon = LoadIcon("overall-critical-56.png");
    private static readonly ImageSource UnknownIcon = LoadIcon("overall-unknown-56.png");
    private static readonly ImageSource WindowsOkIcon = LoadIcon("status-okay.png");
    private static readonly ImageSource WindowsCriticalIcon = LoadIcon("status-error.png");

    /// <summary>Loads a frozen icon, so reports share one copy per name.</summary>
    private static ImageSource LoadIcon(string file)
    {
        // The shared status icons, loaded the same way as the premium overview's.
        var icon = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(
            "pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/status/" + file));
        // A frozen image is read-only and usable from any thread, which lets one static copy serve
        // every instance.
        icon.Freeze();
        return icon;
    }

    /// <summary>
    /// Empty means every row passes; only TableFilter_ApplyFilter sets it, always trimmed.
    /// </summary>
    private string _Filter = string.Empty;

    public SecurityOverview()
    {
        InitializeComponent();
        foreach (var grid in this.Tables)
        {
            // Index 2 is the Severity column in each grid's column list, so every table starts
            // ordered by severity; Show later keeps whichever column is sorted.
            grid.Sort(SecurityOverview.SeverityColumn, System.ComponentModel.ListSortDirection.Ascending);
            // The grids ask this callback per row, so all three share the one filter string.
            grid.FilterItemCallback = this.MatchesFilter;
        }

        // Tab headers have no ActualHeight until layout has run, so placing the filter waits for
        // Loaded; DetailTabs_SizeChanged places it again on later resizes.
        Loaded += (_, _) => PlaceFilter();
    }

    /// <summary>Every data grid, for applying and clearing the filter.</summary>
    private SortKeepingDataGrid[] Tables =>
    [
        ProgramGrid,
        LibraryGrid,
        UncertainGrid
    ];

    /// <summary>Raised when the user asks to review the applications to be handled.</summary>
    public event EventHandler? ShowListRequested;

    /// <summary>Raised when the user asks for an application, for viewing or updating.</summary>
    public event EventHandler<AppPackage>? ShowAppRequested;

    /// <summary>Raised when the user asks to update the named applications.</summary>
    public event EventHandler<IReadOnlyCollection<AppPackage>>? UpdateRequested;

    /// <summary>Raised when the user asks to check again.</summary>
    public event EventHandler? RecheckRequested;

    /// <summary>Raised when the user asks to turn the feature on.</summary>
    public event EventHandler? ActivateRequested;

#region Panels

    /// <summary>Shows the page that explains the feature is off.</summary>
    public void ShowOff()
    {
        HidePanels();
        OffPanel.Visibility = Visibility.Visible;
    }

    /// <summary>Shows the database being fetched, by stage and percentage.</summary>
    public void ShowDownload(CveDatabaseUpdateProgress progress)
    {
        HidePanels();
        DownloadPanel.Visibility = Visibility.Visible;
        // A null progress leaves the text empty and falls through to the indeterminate bar below.
        DownloadText.Text = progress is null ? string.Empty : CveDatabaseDialog.StageText(progress);

        if (progress is not null && progress.TotalBytes > 0)
        {
            DownloadProgress.IsIndeterminate = false;
            // Example: 3,000 of 12,000 bytes gives 25; Min caps the bar at 100 if Bytes overruns
            // TotalBytes, and a total of zero never reaches the division.
            DownloadProgress.Value = System.Math.Min(100.0, 100.0 * progress.Bytes / progress.TotalBytes);
        }
        else
            DownloadProgress.IsIndeterminate = true;
    }

    /// <summary>Hides the panels, between shows.</summary>
    private void HidePanels()
    {
        // Every panel in the grid must be listed here, or one shown earlier would stay visible
        // beside the next.
        foreach (var panel in new UIElement[] { WaitingPanel, NoDatabasePanel, FailedPanel, ReportPanel, OffPanel, DownloadPanel })
            panel.Visibility = Visibility.Collapsed;
    }

#endregion

    /// <summary>The current report, null before showing one.</summary>
    public SecurityOverviewModel? Model { get; private set; }

    /// <summary>Shows whether a check is running, or when the last one ran.</summary>
    public void SetCheckState(bool checking, DateTime? checkedAt)
    {
        // While a check runs the button is disabled, so another check can't be requested from
        // here.
        RecheckButton.IsEnabled = !checking;
        AsOfText.Text = checking ? Properties.Resources.Overview_Scanning : SecurityOverviewModel.FormatAsOf(checkedAt);
    }

    /// <summary>Shows the breakdown, waiting for the first check, or a failure.</summary>
    public void Show(SecurityOverviewModel model)
    {
        // Every grid re-sorts by the column it is sorted by, so new rows land in order.
        foreach (var grid in this.Tables)
        {
            // A grid with no sorted column is left alone; otherwise the column's own direction is
            // reused, so a sort the user chose survives a new report.
            if (grid.Columns.FirstOrDefault(c => c.SortDirection is not null) is { } sorted)
                grid.Sort(grid.Columns.IndexOf(sorted), sorted.SortDirection!.Value);
        }


        Model = model;
        DataContext = model;
        HidePanels();
        // HidePanels has collapsed every panel, and only the one matching model.View is made
        // visible; OffPanel and DownloadPanel stay collapsed.
        WaitingPanel.Visibility = model.View == OverviewView.Waiting ? Visibility.Visible : Visibility.Collapsed;
        WaitingText.Text = model.WaitingText;
        NoDatabasePanel.Visibility = model.View == OverviewView.NoDatabase ? Visibility.Visible : Visibility.Collapsed;
        FailedPanel.Visibility = model.View == OverviewView.Failed ? Visibility.Visible : Visibility.Collapsed;
        ReportPanel.Visibility = model.View == OverviewView.Report ? Visibility.Visible : Visibility.Collapsed;

        // For the other views the report controls below keep whatever state the last report left
        // them in.
        if (model.View != OverviewView.Report)
            return;

        // Any status not listed, Critical included, falls to the critical icon.
        StatusIcon.Source = model.Status switch
        {
            SecurityStatus.Ok => OkIcon,
            SecurityStatus.Warning => WarningIcon,
            SecurityStatus.Unknown => UnknownIcon,
            _ => CriticalIcon
        };

        InstallUpdatesButton.Visibility = model.UpdatableApps.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        FixableTile.Visibility = model.ShowFixableTile ? Visibility.Visible : Visibility.Collapsed;
        // UniformGrid splits its width equally, so the column count follows the fixable tile to
        // keep the remaining tiles full width.
        KeyFigures.Columns = model.ShowFixableTile ? 4 : 3;

        // The catalogue total is a fact like the rest: zero reads like them, whatever the theme.
        KevValueText.Foreground = model.KevValue == "0"
            ? (Brush)FindResource(SystemColors.WindowTextBrushKey)
            : SeverityPalette.Background(SeverityLevel.Critical);
        // Each card and tab is collapsed when its collection is empty, so no empty table is shown.
        DistributionCard.Visibility = model.Levels.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ProgramsTab.Visibility = model.Programs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UncertainTab.Visibility = model.Uncertain.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        WindowsTab.Visibility = model.HasWindows ? Visibility.Visible : Visibility.Collapsed;
        WindowsUpdatePanel.Visibility = model.WindowsUpdate.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        LibraryCard.Visibility = model.Libraries.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // If no tab is selected or the selected one was just hidden, the first visible tab is
        // chosen; AboutTab is never hidden here, so First always finds one.
        if (DetailTabs.SelectedItem is not TabItem current || current.Visibility != Visibility.Visible)
            DetailTabs.SelectedItem = DetailTabs.Items.OfType<TabItem>().First(t => t.Visibility == Visibility.Visible);

        // Runs after the visibility changes above, because FitTabHeaders measures only the visible
        // tabs.
        FitTabHeaders();
        ShowFilter();

        WindowsIcon.Source = model.WindowsOk ? WindowsOkIcon : WindowsCriticalIcon;
        // The catalogue below is no fresher than its download.
        if (model.DataAging)
            this.DataStateRun.Foreground = SeverityPalette.Partial;
        else
            this.DataStateRun.ClearValue(TextElement.ForegroundProperty);

        // One band split by level, in proportion to the counts.
        SeverityBar.ColumnDefinitions.Clear();
        // Both lists are cleared so the previous report's segments and columns don't remain beside
        // the new ones.
        SeverityBar.Children.Clear();
        for (var i = 0; i < model.Levels.Count; i++)
        {
            var segment = model.Levels[i];
            // Star widths share the bar by count: counts 2, 6 and 12 give 10%, 30% and 60% of its
            // width.
            SeverityBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(segment.Count, GridUnitType.Star) });
            // Every segment after the first gets a 1-pixel left margin as a separator.
            var part = new System.Windows.Shapes.Rectangle
            {
                Fill = segment.BarBrush,
                Margin = new Thickness(i == 0 ? 0 : 1, 0, 0, 0)
            };
            System.Windows.Controls.Grid.SetColumn(part, i);
            SeverityBar.Children.Add(part);
        }
    }

#region Tab headers

    private void DetailTabs_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Header text depends only on width, but the filter's offset follows header height, so it
        // is placed on every size change.
        if (e.WidthChanged)
            FitTabHeaders();

        PlaceFilter();
    }

#endregion

#region Table filter

    /// <summary>Shows the filter on the three list tabs only.</summary>
    private void DetailTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes bubbling up from the grids are not the tab control's to report.
        if (e.OriginalSource != DetailTabs)
            return;

        // Re-evaluated on each tab switch, since only the three list tabs carry the filter.
        ShowFilter();
    }

    /// <summary>Places the filter below the selected tab's header bar.</summary>
    private void ShowFilter()
    {
        var onTable = DetailTabs.SelectedItem == ProgramsTab
            || DetailTabs.SelectedItem == LibrariesTab
            || DetailTabs.SelectedItem == UncertainTab;
        // The Windows and About tabs have no table, so the filter is hidden there.
        TableFilter.Visibility = onTable ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>
    /// Hangs the filter below the header bar, which sits at the top of its tab, measured
    /// rather than assumed from the theme's corner radius and padding.
    /// </summary>
    private void PlaceFilter()
    {
        // Takes the first visible header that has been laid out; if none has, the margin keeps its
        // last value. Example: a 24-pixel header gives a 36-pixel top margin.
        var header = DetailTabs.Items.OfType<TabItem>()
            .FirstOrDefault(t => t.Visibility == Visibility.Visible && t.ActualHeight > 0);
        if (header is not null)
            TableFilter.Margin = new Thickness(0, header.ActualHeight + 12, 0, 0);
    }

    /// <summary>The filter on one row: contains it in the application names and versions.</summary>
    private bool MatchesFilter(object? item)
    {
        // An empty filter passes every item, whatever its type.
        if (this._Filter.Length == 0)
            return true;

        // With a filter set, only SecurityRow items can match, on Name or Version; a library row
        // is also tested against its ProgramName.
        return item is SecurityRow row && (this.Contains(row.Name) || this.Contains(row.Version)
            || item is LibraryRow library && this.Contains(library.ProgramName));
    }

    /// <summary>Tests against the trimmed filter, ignoring case.</summary>
    private bool Contains(string? text) =>
        text is not null && text.Contains(this._Filter, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Applies the filter on every grid.</summary>
    private void TableFilter_ApplyFilter(object sender, RoutedEventArgs e)
    {
        // A null or whitespace-only text becomes empty, which clears the filter.
        this._Filter = TableFilter.FilterText?.Trim() ?? string.Empty;
        // All three grids are refreshed, not just the visible one, so switching tabs shows rows
        // already filtered.
        foreach (var grid in this.Tables)
            grid.RefreshFilter();
    }
#endregion

#region Table scrolling

    /// <summary>
    /// Gives the mouse wheel to the enclosing scroll view (the overview), so the page
    /// scrolls while the pointer is over a grid.
    /// </summary>
    private void Grid_PreviewMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        // Skips wheel events already handled and senders without a UIElement logical parent to
        // pass the event to.
        if (e.Handled || sender is not FrameworkElement { Parent: UIElement parent })
            return;

        // Marking it handled keeps the grid's own scrolling from taking the wheel.
        e.Handled = true;
        // Raised on the parent as a bubbling MouseWheel, so it climbs to ReportPanel's
        // ScrollViewer and scrolls the page.
        parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = sender,
        });
    }

#endregion

    /// <summary>Shortens the tab headers step by step until they fit the width of the tab control.</summary>
    private void FitTabHeaders()
    {
        // Only the report view has headers to fit; this also covers a null Model.
        if (this.Model?.View != OverviewView.Report)
            return;

        // The tab control's width less a fixed 28-pixel allowance is what the headers may take.
        var available = DetailTabs.ActualWidth - 28;

        // Up to three tries, dropped from 0 to 2; headers are set before each check, so the
        // shortest set stays even if it still doesn't fit.
        for (var dropped = 0; dropped <= 2; dropped++)
        {
            var (programs, functional, uncertain) = this.Model.TabHeaders(dropped);
            this.ProgramsTab.Header = programs;
            this.LibrariesTab.Header = functional;
            this.UncertainTab.Header = uncertain;

            // Before layout the width is zero or less, and the fullest headers, from dropped 0,
            // are kept.
            if (available <= 0)
                return;

            var width = 0.0;
            foreach (var tab in DetailTabs.Items.OfType<TabItem>().Where(t => t.Visibility == Visibility.Visible))
            {
                // Measuring with unlimited space gives each tab's natural width with its new
                // header. Example: 450 pixels at dropped 0 against 400 available tries dropped 1;
                // 380 then fits and stops.
                tab.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                width += tab.DesiredSize.Width;
            }

            if (width <= available)
                return;
        }
    }

    /// <summary>Asks for the list of applications.</summary>
    private void ShowList_Click(object sender, RoutedEventArgs e)
    {
        this.ShowListRequested?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Asks for a new check.</summary>
    private void Recheck_Click(object sender, RoutedEventArgs e)
    {
        this.RecheckRequested?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Asks for an update of every application with a release.</summary>
    private void InstallUpdates_Click(object sender, RoutedEventArgs e)
    {
        // A null Model makes the comparison false, and an empty list raises nothing.
        if (this.Model?.UpdatableApps.Count > 0)
            this.UpdateRequested?.Invoke(this, this.Model.UpdatableApps);
    }

    /// <summary>Asks for an update of the application the row is about.</summary>
    private void UpdateApp_Click(object sender, RoutedEventArgs e)
    {
        // Only program rows with an App raise the event, passed as a one-item collection.
        if ((sender as FrameworkElement)?.DataContext is ProgramRow { App: { } app })
            this.UpdateRequested?.Invoke(this, [app]);
    }

    /// <summary>Asks for the application the clicked program is about.</summary>
    private void Program_Click(object sender, RoutedEventArgs e)
    {
        // The name templates and the library program column all use this handler; a row must be a
        // SecurityRow with an App to raise it.
        if ((sender as Hyperlink)?.DataContext is SecurityRow { App: { } app })
            this.ShowAppRequested?.Invoke(this, app);
    }

    /// <summary>Opens the database dialogue.</summary>
    private void Database_Click(object sender, RoutedEventArgs e)
    {
        // Modal, owned by the window that contains this control.
        new CveDatabaseDialog { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>Asks to turn the feature on.</summary>
    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        this.ActivateRequested?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Stops the fetch in progress.</summary>
    private void CancelDownload_Click(object sender, RoutedEventArgs e) => CveDatabaseStore.Cancel();

    /// <summary>Shows the licence of the vulnerability data.</summary>
    private void License_Click(object sender, RoutedEventArgs e) => CveLicenseDialog.ShowFor(this);
}
