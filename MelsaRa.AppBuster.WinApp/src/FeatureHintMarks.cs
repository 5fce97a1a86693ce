/*
 * Declares two bool attached properties, each defaulting to false, that XAML can set or bind to
 * show a "New" mark: one for an element itself and one for a group header whose new entries are
 * folded inside it.
 */
using System.Windows;

namespace MelsaRa.AppBuster.WinApp;

/// <summary>
/// Attached properties carrying the "New" mark of an element:
/// <see cref="IsNewProperty"/> the element's own mark and
/// <see cref="HasNewEntriesProperty"/> the mark of a group header with new
/// entries folded inside it.
/// </summary>
public static class FeatureHintMarks
{
    /// <summary>
    /// Binds the element's "New" mark.
    /// </summary>
    public static readonly DependencyProperty IsNewProperty =
        DependencyProperty.RegisterAttached("IsNew", typeof(bool), typeof(FeatureHintMarks),
            new PropertyMetadata(false));

    /// <summary>
    /// Binds a group header's mark of entries folded inside.
    /// </summary>
    public static readonly DependencyProperty HasNewEntriesProperty =
        DependencyProperty.RegisterAttached("HasNewEntries", typeof(bool), typeof(FeatureHintMarks),
            new PropertyMetadata(false));

    /// <summary>
    /// The XAML parser looks for Get/Set pairs with exactly these names to use an attached
    /// property. The cast holds because the property is registered as bool.
    /// </summary>
    public static bool GetIsNew(DependencyObject element) => (bool)element.GetValue(IsNewProperty);
    public static void SetIsNew(DependencyObject element, bool value) => element.SetValue(IsNewProperty, value);

    public static bool GetHasNewEntries(DependencyObject element) => (bool)element.GetValue(HasNewEntriesProperty);
    public static void SetHasNewEntries(DependencyObject element, bool value) => element.SetValue(HasNewEntriesProperty, value);
}
