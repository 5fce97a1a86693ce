// Stand-in for the maker's MelsaRa.Shared.Lib.Base: attached properties that mark a dialog's primary button and one that needs elevation.
using System.Windows;

namespace MelsaRa.Shared.Lib.Base.Dialogs;

public static class Dialog
{
    public static readonly DependencyProperty IsPrimaryProperty = DependencyProperty.RegisterAttached(
        "IsPrimary", typeof(bool), typeof(Dialog), new PropertyMetadata(false));

    public static readonly DependencyProperty RequiresElevationProperty = DependencyProperty.RegisterAttached(
        "RequiresElevation", typeof(bool), typeof(Dialog), new PropertyMetadata(false));

    public static void SetIsPrimary(DependencyObject element, bool value) => element.SetValue(IsPrimaryProperty, value);

    public static void SetRequiresElevation(DependencyObject element, bool value) => element.SetValue(RequiresElevationProperty, value);
}
