/*
 * A headed list of apps (icon, name, optional note per line) with an optional note below it. The
 * control stays collapsed until it has lines to show.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.AppBuster.WinApp.UI.Controls;

public partial class AppListControl : UserControl
{
    public AppListControl()
    {
        InitializeComponent();
    }

    public string Header
    {
        get => HeaderText.Text;
        set => HeaderText.Text = value;
    }

    public IEnumerable ItemsSource
    {
        get => Items.ItemsSource;
        set
        {
            Items.ItemsSource = value;
            Visibility = value != null && value.GetEnumerator().MoveNext() ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public string Note
    {
        get => NoteText.Text;
        set
        {
            NoteText.Text = value;
            NoteText.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
