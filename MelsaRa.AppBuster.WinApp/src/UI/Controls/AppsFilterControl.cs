/*
 * Builds a toolbar button in code that shows the selected smart view's label and count. On click
 * or on a context-menu request, it rebuilds and opens a drop-down of the offered views and any
 * registered toggles. Callers feed it state through SetCount, SetViewAvailable, SetExtensionView
 * and AddToggle. These store values in fields, and the menu reads those fields afresh each time it
 * opens. Picking an entry goes through Select, which updates the button and raises
 * SmartViewChanged. SetSelectedViewSilent changes the selection without the event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MelsaRa.AppBuster.WinApp.Properties;

namespace MelsaRa.AppBuster.WinApp.UI.Controls;

/// <summary>
/// The toolbar button behind the smart views: it shows the current view's name and count and on click
/// opens a menu listing the views — every view with its count — plus the section's display toggles.
/// </summary>
public sealed class AppsFilterControl : UserControl
{
    /// <summary>
    /// Smart views in menu order; null marks a separator.
    /// </summary>
    private static readonly SmartView?[] Layout =
    [
        SmartView.All,
        SmartView.RecentlyInstalled,
        SmartView.NewlyDiscovered,
        SmartView.Hidden,
        SmartView.Extension,
        null,
        SmartView.Desktop,
        SmartView.Windows
    ];

    private readonly Button _Button = new();
    private readonly TextBlock _Label = new();
    private readonly TextBlock _Count = new();
    private readonly ContextMenu _Menu = new();
    /// <summary>
    /// Counts as last reported through SetCount; a view with no entry counts as zero.
    /// </summary>
    private readonly Dictionary<SmartView, int> _Counts = [];
    /// <summary>
    /// Views switched off through SetViewAvailable; only read when the menu opens, so a change
    /// shows on the next open.
    /// </summary>
    private readonly HashSet<SmartView> _Hidden = [];
    /// <summary>
    /// Extra checkable entries placed after the views; IsChecked is called on every open, and
    /// Toggle receives the entry's new checked state.
    /// </summary>
    private readonly List<(string Header, string AutomationId, Func<bool> IsChecked, Action<bool> Toggle)> _Toggles = [];
    /// <summary>
    /// Null until SetExtensionView runs; while null the extension view is left out of the menu.
    /// </summary>
    private string? _ExtensionLabel;
    private SmartView _Selected;

    public AppsFilterControl()
    {
        Focusable = false;

        var icon = new TextBlock
        {
            Text = "\uE71C", // filter
            FontSize = 14,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "SelectionBarIconFont");

        _Label.VerticalAlignment = VerticalAlignment.Center;
        _Count.VerticalAlignment = VerticalAlignment.Center;
        _Count.Margin = new Thickness(8, 0, 0, 0);
        _Count.SetResourceReference(TextBlock.ForegroundProperty, SystemColors.GrayTextBrushKey);

        var chevron = new TextBlock
        {
            Text = "\uE70D", // chevron down
            FontSize = 10,
            Margin = new Thickness(10, 1, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        chevron.SetResourceReference(TextBlock.FontFamilyProperty, "SelectionBarIconFont");

        var content = new StackPanel { Orientation = Orientation.Horizontal };
        // Icon and chevron are wrapped as decorative so accessibility tools hear only the label
        // and count, which UpdateButton also sets as the button's name and status.
        content.Children.Add(new DecorativeElement { Child = icon });
        content.Children.Add(_Label);
        content.Children.Add(_Count);
        content.Children.Add(new DecorativeElement { Child = chevron });

        _Button.Content = content;
        _Button.Height = 34;
        _Button.Padding = new Thickness(12, 0, 12, 0);
        _Button.VerticalAlignment = VerticalAlignment.Center;
        _Button.HorizontalAlignment = HorizontalAlignment.Left;
        _Button.VerticalContentAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(_Button, "MainWindow.AppsFilter.Button");
        _Button.SetValue(AutomationProperties.HelpTextProperty, Properties.Resources.Menu_View_Filter);
        _Button.Click += (_, _) => OpenMenu();

        // Anchoring below the button gives the menu the same position whether it opens by left
        // click or by context-menu request.
        _Menu.PlacementTarget = _Button;
        _Menu.Placement = PlacementMode.Bottom;
        _Button.ContextMenu = _Menu;
        _Button.ContextMenuOpening += (_, e) =>
        {
            // Handling the request stops WPF from opening the attached menu with its previous
            // items; OpenMenu rebuilds them first and then opens it itself.
            e.Handled = true;
            OpenMenu();
        };

        Content = _Button;
        UpdateButton();
    }

    public SmartView SelectedView => _Selected;

    public event EventHandler<SmartViewChangedEventArgs>? SmartViewChanged;

    /// <summary>
    /// Sets the selected view without raising SmartViewChanged.
    /// </summary>
    public void SetSelectedViewSilent(SmartView view)
    {
        _Selected = view;
        UpdateButton();
    }

    public void SetCount(SmartView view, int count)
    {
        // Stored for any view, but only the selected view's count is on the button; other views
        // show their new count at the next menu open.
        _Counts[view] = count;

        if (view == _Selected)
            UpdateButton();
    }

    public void SetViewAvailable(SmartView view, bool available)
    {
        // Nothing is refreshed here; the next OpenMenu applies the change through IsOffered.
        if (available)
            _Hidden.Remove(view);
        else
            _Hidden.Add(view);
    }

    /// <summary>
    /// The label of the extension view. The menu does not offer the view without one.
    /// </summary>
    public void SetExtensionView(string label)
    {
        // UpdateButton runs in case the extension view is the selected one, since LabelOf reads
        // this label.
        _ExtensionLabel = label;
        UpdateButton();
    }

    public void AddToggle(string header, string automationId, Func<bool> isChecked, Action<bool> toggle)
    {
        _Toggles.Add((header, automationId, isChecked, toggle));
    }

    /// <summary>
    /// The extension view's label is the one set by SetExtensionView rather than a fixed name.
    /// </summary>
    private string LabelOf(SmartView view) => view switch
    {
        SmartView.All => Properties.Resources.SmartView_All,
        SmartView.RecentlyInstalled => Properties.Resources.SmartView_RecentlyInstalled,
        SmartView.NewlyDiscovered => Properties.Resources.SmartView_NewlyDiscovered,
        SmartView.Hidden => Properties.Resources.SmartView_Hidden,
        SmartView.Desktop => Properties.Resources.SmartView_Desktop,
        SmartView.Windows => Properties.Resources.SmartView_Windows,
        SmartView.RecommendedRemoval => Properties.Resources.SmartView_RecommendedRemoval,
        SmartView.Orphaned => Properties.Resources.SmartView_Orphaned,
        SmartView.Defect => Properties.Resources.SmartView_Defect,
        SmartView.Extension => _ExtensionLabel ?? string.Empty,
        SmartView.System => Properties.Resources.SmartView_System,
        SmartView.Framework => Properties.Resources.SmartView_Framework,
        SmartView.UpdatesAvailable => Properties.Resources.SmartView_UpdatesAvailable,
        _ => view.ToString()
    };

    private int CountOf(SmartView view) => _Counts.TryGetValue(view, out var count) ? count : 0;

    /// <summary>
    /// A hidden view is never offered, nor the extension view without a label. All and the current view
    /// are always offered, any other view only with a count above zero.
    /// </summary>
    private bool IsOffered(SmartView view)
    {
        if (_Hidden.Contains(view) || view == SmartView.Extension && _ExtensionLabel == null)
            return false;

        // Example: RecentlyInstalled with count 0 and not selected is left out; once selected, it
        // stays listed at 0, so the checked entry does not vanish, unless it is hidden.
        return
            view == SmartView.All ||
            view == _Selected ||
            CountOf(view) > 0;
    }

    private void UpdateButton()
    {
        var label = LabelOf(_Selected);
        // N0 gives thousands separators and no decimals in the current culture, e.g. 12345 becomes
        // 12,345 under an English culture.
        var count = CountOf(_Selected).ToString("N0", CultureInfo.CurrentCulture);

        _Label.Text = label;
        _Count.Text = count;

        AutomationProperties.SetName(_Button, label);
        AutomationProperties.SetItemStatus(_Button, count);
    }

    /// <summary>
    /// Rebuilt on every open rather than cached, since the counts and the extension view's label change.
    /// </summary>
    private void OpenMenu()
    {
        _Menu.Items.Clear();

        // A null in Layout only marks a separator as pending when a view is already listed, and it
        // is added just before the next offered view, so the view list never starts or ends with
        // one; if neither Desktop nor Windows is offered, no separator appears.
        var separator = false;

        foreach (var item in Layout)
        {
            if (item is not { } view)
            {
                separator = _Menu.Items.Count > 0;
                continue;
            }

            if (!IsOffered(view))
                continue;

            if (separator)
            {
                _Menu.Items.Add(new Separator());
                separator = false;
            }

            // The count goes into InputGestureText, the column menus use for shortcut text;
            // IsChecked marks the current view.
            var entry = new MenuItem
            {
                Header = LabelOf(view),
                InputGestureText = CountOf(view).ToString("N0", CultureInfo.CurrentCulture),
                IsCheckable = true,
                IsChecked = view == _Selected,
            };

            // The id is the fixed prefix plus the enum name, e.g. MainWindow.AppsFilter.Hidden.
            AutomationProperties.SetAutomationId(entry, "MainWindow.AppsFilter." + view);
            AutomationProperties.SetItemStatus(entry, entry.InputGestureText);

            entry.Click += (_, _) => Select(view);

            _Menu.Items.Add(entry);
        }

        if (_Toggles.Count > 0)
        {
            _Menu.Items.Add(new Separator());

            foreach (var toggle in _Toggles)
            {
                var entry = new MenuItem
                {
                    Header = toggle.Header,
                    IsCheckable = true,
                    IsChecked = toggle.IsChecked(),
                };

                AutomationProperties.SetAutomationId(entry, toggle.AutomationId);

                var apply = toggle.Toggle;

                // WPF flips a checkable item's IsChecked before raising Click, so apply gets the
                // state just chosen.
                entry.Click += (_, _) => apply(entry.IsChecked);

                _Menu.Items.Add(entry);
            }
        }

        _Menu.IsOpen = true;
    }

    private void Select(SmartView view)
    {
        // Clicking the already checked view raises nothing; the entry's unchecking is discarded
        // when the menu is rebuilt on the next open.
        if (_Selected == view)
            return;

        _Selected = view;

        UpdateButton();

        // Raised after the button update, so handlers that read SelectedView see the new view.
        SmartViewChanged?.Invoke(this, new SmartViewChangedEventArgs(view));
    }
}
