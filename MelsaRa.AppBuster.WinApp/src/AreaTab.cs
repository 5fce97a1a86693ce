/*
 * Builds a tab item whose header is a horizontal row holding a label, a count pill and an alert
 * dot, each styled through dynamic resource references so theme changes apply while the window is
 * open. SetCount and SetAlert show or hide the pill and dot, and both write the tab's automation
 * item status, so whichever one runs last decides what accessibility tools read.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;

namespace MelsaRa.AppBuster.WinApp;

/// <summary>
/// Main-window tab whose header shows a label, a count badge that is shown only while the
/// count is positive, and a warning dot that only appears while the area needs attention.
/// </summary>
internal sealed class AreaTab
{
    private readonly Border _CountPill;
    private readonly TextBlock _CountText;
    private readonly Ellipse _AlertDot;

    public TabItem Item { get; } = new();

    public AreaTab(string label, string automationId)
    {
        // A resource reference rather than a one-time lookup, so the tab picks up a replaced style
        // without being rebuilt.
        Item.SetResourceReference(FrameworkElement.StyleProperty, "AreaTabItemStyle");
        AutomationProperties.SetAutomationId(Item, automationId);
        AutomationProperties.SetName(Item, label);

        var labelElement = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
            };
        labelElement.SetResourceReference(TextBlock.FontFamilyProperty, "BaseTextFontFamily");
        labelElement.SetResourceReference(TextBlock.FontSizeProperty, "BaseTextFontSize");
        // Binding to the tab's own Foreground lets the label follow whatever colour the tab item's
        // style applies.
        labelElement.SetBinding(TextBlock.ForegroundProperty,
            new Binding(nameof(Control.Foreground)) { Source = Item });

        _CountText = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
        _CountText.SetResourceReference(TextBlock.ForegroundProperty, "ChipBrokenForegroundBrush");
        // The pill starts collapsed, and only a SetCount call with a positive value shows it.
        _CountPill = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 0, 6, 1),
                Margin = new Thickness(7, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                Child = _CountText
            };
        _CountPill.SetResourceReference(Border.BackgroundProperty, "ChipBrokenBackgroundBrush");

        _AlertDot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Margin = new Thickness(7, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
        _AlertDot.SetResourceReference(Shape.FillProperty, "ChipRemoveForegroundBrush");

        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(labelElement);
        header.Children.Add(_CountPill);
        header.Children.Add(_AlertDot);
        Item.Header = header;
    }

    public void SetCount(int count)
    {
        // N0 groups thousands and drops decimals, so 1234 becomes "1,234" under en-US. Zero or
        // negative counts still set the text, but the pill stays hidden and the status is cleared.
        string text = count.ToString("N0", CultureInfo.CurrentCulture);
        _CountText.Text = text;
        _CountPill.Visibility = count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        AutomationProperties.SetItemStatus(Item, count > 0 ? text : string.Empty);
    }

    public void SetAlert(bool alert, string description)
    {
        _AlertDot.Visibility = alert
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Setting the tooltip to null removes it once the alert clears.
        Item.ToolTip = alert
            ? description
            : null;
        // This replaces any status that SetCount wrote. A null description gives an empty status
        // rather than null.
        AutomationProperties.SetItemStatus(Item, alert ? (description ?? string.Empty) : string.Empty);
    }
}
