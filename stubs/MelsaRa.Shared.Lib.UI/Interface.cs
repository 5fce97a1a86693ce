// Stand-in for the maker's MelsaRa.Shared.Lib.UI: markup extensions for localized text and shared resources.
// Localization here returns the text it is given: the default when one is set, else the id or key.
using System.Windows;
using System.Windows.Markup;

namespace MelsaRa.Shared.Lib.UI.Interface;

public class Localized : MarkupExtension
{
    public Localized() { }
    public Localized(object type) => Type = type;

    public object Type { get; set; }
    public string key { get; set; }
    public string @default { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => @default ?? key;
}

public class LocalizedResource : MarkupExtension
{
    public LocalizedResource() { }
    public LocalizedResource(string id) => this.id = id;

    public string id { get; set; }
    public string Default { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => Default ?? id;
}

public class ResourceForKey : MarkupExtension
{
    public ResourceForKey() { }
    public ResourceForKey(string key) => Key = key;

    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        Application.Current?.TryFindResource(Key);
}
