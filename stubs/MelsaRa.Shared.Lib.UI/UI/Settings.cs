// Stand-in for the maker's library MelsaRa.Shared.Lib.UI (settings dialog): pages of paragraphs and switches, shown in a
// plain WPF window; switches write through their setters only when the dialog is confirmed.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.Shared.Lib.UI.Settings;

public abstract class SettingsItem
{
    public string? Key { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public Func<bool>? EnabledWhen { get; set; }
    public Func<string?>? Explain { get; set; }

    internal abstract FrameworkElement Build(List<Action> onConfirm);
}

public class SettingsToggle : SettingsItem
{
    public Func<bool>? Getter { get; set; }
    public Action<bool>? Setter { get; set; }

    internal override FrameworkElement Build(List<Action> onConfirm)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
        var box = new CheckBox { Content = Title, IsChecked = Getter?.Invoke() ?? false, IsEnabled = EnabledWhen?.Invoke() ?? true };
        panel.Children.Add(box);
        if (!string.IsNullOrEmpty(Description)) panel.Children.Add(new TextBlock { Text = Description, TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
        if (Explain?.Invoke() is { Length: > 0 } why) panel.Children.Add(new TextBlock { Text = why, TextWrapping = TextWrapping.Wrap });
        bool initial = box.IsChecked == true;
        onConfirm.Add(() =>
        {
            if (box.IsChecked == true != initial) Setter?.Invoke(box.IsChecked == true);
        });
        return panel;
    }
}

/// <summary>A choice among values, shown as a list box.</summary>
public class SettingsChoice<T> : SettingsItem
{
    public IReadOnlyList<T> Values { get; set; } = [];
    public Func<T>? Getter { get; set; }
    public Action<T>? Setter { get; set; }

    internal override FrameworkElement Build(List<Action> onConfirm)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
        panel.Children.Add(new TextBlock { Text = Title });
        var list = new ComboBox { ItemsSource = Values, IsEnabled = EnabledWhen?.Invoke() ?? true };
        if (Getter != null) list.SelectedItem = Getter();
        panel.Children.Add(list);
        object? initial = list.SelectedItem;
        onConfirm.Add(() =>
        {
            if (list.SelectedItem is T value && !Equals(list.SelectedItem, initial)) Setter?.Invoke(value);
        });
        return panel;
    }
}

public class SettingsPage(string key, string title, string glyph)
{
    private readonly List<object> _Content = [];

    public string Key { get; } = key;
    public string Title { get; } = title;
    public string Glyph { get; } = glyph;

    public void AddParagraph(string text) => _Content.Add(text);

    public void AddGroup(params SettingsItem[] items) => _Content.Add(items);

    internal FrameworkElement Build(List<Action> onConfirm)
    {
        var panel = new StackPanel { Margin = new Thickness(12) };
        foreach (object part in _Content)
        {
            if (part is string text)
                panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            else if (part is SettingsItem[] items)
                foreach (SettingsItem item in items) panel.Children.Add(item.Build(onConfirm));
        }
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}

public class GeneralSettingsPageOptions
{
    public SharedToolHosting? Hosting { get; set; }
    public IReadOnlyList<SettingsBase.AppViewModeEnum> ViewModes { get; set; } = GeneralSettingsPage.AllViewModes;
}

/// <summary>The general page: language and view mode, and whether the user changed them.</summary>
public class GeneralSettingsPage
{
    public static IReadOnlyList<SettingsBase.AppViewModeEnum> AllViewModes { get; } = Enum.GetValues<SettingsBase.AppViewModeEnum>();

    internal GeneralSettingsPage(BasicUserSettings settings, IReadOnlyList<string> languages, GeneralSettingsPageOptions options)
    {
        Page = new SettingsPage("general", "General", "\uE713");
        bool hosted = options.Hosting?.IsHosted == true;
        Page.AddGroup(
            new SettingsChoice<string>
            {
                Key = "general.language",
                Title = "Language",
                Values = languages,
                Getter = () => settings.Language,
                Setter = value => { settings.Language = value; LanguageChanged = true; },
                EnabledWhen = () => !hosted,
            },
            new SettingsChoice<SettingsBase.AppViewModeEnum>
            {
                Key = "general.viewmode",
                Title = "View mode",
                Values = options.ViewModes,
                Getter = () => settings.AppViewMode,
                Setter = value => { settings.AppViewMode = value; ViewModeChanged = true; },
                EnabledWhen = () => !hosted,
            });
    }

    public SettingsPage Page { get; }
    public bool LanguageChanged { get; private set; }
    public bool ViewModeChanged { get; private set; }
}

/// <summary>The open settings dialog, as the update page's check sees it.</summary>
public interface ISettingsDialog
{
    void Refresh();
}

public class UpdateSettingsPageOptions
{
    public Func<DateTime?>? GetLastCheckUtc { get; set; }
    public Func<Version?>? GetAvailableVersion { get; set; }
    public Func<ISettingsDialog, Task>? CheckNow { get; set; }
}

public class SettingsModel
{
    public string? InitialPageKey { get; set; }
    public string? Title { get; set; }
    public int HelpID { get; set; }
    public List<SettingsPage> Pages { get; } = [];

    public GeneralSettingsPage AddGeneralPage(BasicUserSettings settings, IReadOnlyList<string> languages, GeneralSettingsPageOptions options)
    {
        var general = new GeneralSettingsPage(settings, languages, options);
        Pages.Add(general.Page);
        return general;
    }

    public void AddUpdatePage(IUpdateSettings settings, UpdateSettingsPageOptions options)
    {
        var page = new SettingsPage("update", "Updates", "\uE895");
        DateTime? last = options.GetLastCheckUtc?.Invoke();
        Version? available = options.GetAvailableVersion?.Invoke();
        page.AddParagraph("Last check: " + (last?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "never")
            + (available != null ? ", available: " + available : string.Empty));
        page.AddGroup(new SettingsToggle
        {
            Key = "update.enabled",
            Title = "Check for updates",
            Getter = () => settings.UpdateCheckEnabled,
            Setter = value => settings.UpdateCheckEnabled = value,
        });
        UpdateCheck = options.CheckNow;
        Pages.Add(page);
    }

    public void AddLogPage(ILogSettings settings)
    {
        var page = new SettingsPage("log", "Log", "\uE9F9");
        page.AddGroup(new SettingsToggle
        {
            Key = "log.enabled",
            Title = "Write a log file",
            Getter = () => settings.LogEnabled,
            Setter = value => settings.LogEnabled = value,
        });
        Pages.Add(page);
    }

    internal Func<ISettingsDialog, Task>? UpdateCheck { get; private set; }
}

/// <summary>Shows a settings model in a window with a tab per page.</summary>
public class SettingsDialog : Window, ISettingsDialog
{
    private readonly SettingsModel _Model;
    private readonly TabControl _Tabs = new();
    private List<Action> _OnConfirm = [];

    private SettingsDialog(SettingsModel model)
    {
        _Model = model;
        Title = model.Title ?? string.Empty;
        Width = 640;
        Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80, Margin = new Thickness(4) };
        ok.Click += (_, _) =>
        {
            foreach (Action confirm in _OnConfirm) confirm();
            DialogResult = true;
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80, Margin = new Thickness(4) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        if (model.UpdateCheck is { } check)
        {
            var checkNow = new Button { Content = "Check now", MinWidth = 80, Margin = new Thickness(4) };
            checkNow.Click += async (_, _) => await check(this);
            buttons.Children.Add(checkNow);
        }
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        var root = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(_Tabs);
        Content = root;
        Refresh();
    }

    /// <summary>Builds the pages again from the current values.</summary>
    public void Refresh()
    {
        string? selected = (_Tabs.SelectedItem as TabItem)?.Tag as string ?? _Model.InitialPageKey;
        _OnConfirm = [];
        _Tabs.Items.Clear();
        foreach (SettingsPage page in _Model.Pages)
        {
            var tab = new TabItem { Header = page.Title, Tag = page.Key, Content = page.Build(_OnConfirm) };
            _Tabs.Items.Add(tab);
            if (page.Key == selected) _Tabs.SelectedItem = tab;
        }
        if (_Tabs.SelectedItem == null && _Tabs.Items.Count > 0) _Tabs.SelectedIndex = 0;
    }

    /// <summary>Shows the dialog; true when the user confirmed it.</summary>
    public static bool Show(SettingsModel model, Window? owner)
    {
        var dialog = new SettingsDialog(model) { Owner = owner };
        bool ok = dialog.ShowDialog() == true;
        Internals.Log?.Info("Settings dialog {0}.", ok ? "confirmed" : "cancelled");
        return ok;
    }
}
