/*
 * Drives a banner with two faces. ShowRunning stores the active RecordingSession and shows the
 * heading, the progress and an enabled stop button. ShowResult drops the session and hides those
 * three parts, and Clear drops it and hides the whole banner. A stop click disables the button and
 * finishes the session stored at click time on a thread-pool task.
 */
using System.Threading.Tasks;
using System.Windows;
using MelsaRa.AppBuster.LibEngine.Recording;
using System.Windows.Threading;

namespace MelsaRa.AppBuster.WinApp.UI.Controls;

/// <summary>
/// Interaktionslogik für RecordingBanner.xaml
/// </summary>
public partial class RecordingBanner
{
    /// <summary>
    /// Set by ShowRunning and cleared by ShowResult and Clear.
    /// </summary>
    private RecordingSession? _Session;

    public RecordingBanner()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// The session currently in progress, or null while the banner is showing a result or is hidden.
    /// </summary>
    public RecordingSession? Session => _Session;

    public void ShowRunning(RecordingSession session, string message)
    {
        _Session = session;
        this.Glyph.Text = "\uE7C8";
        this.Glyph.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Win11AccentBrush");
        this.Heading.Visibility = Visibility.Visible;
        MessageText.Text = message;
        this.Progress.Visibility = Visibility.Visible;
        this.StopButton.Visibility = Visibility.Visible;
        // Re-enabled here because StopButton_Click leaves it disabled.
        this.StopButton.IsEnabled = true;
        this.Visibility = Visibility.Visible;
    }

    public void ShowResult(string message)
    {
        _Session = null;
        this.Glyph.Text = "\uE73E";
        this.Glyph.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ActionDoneForegroundBrush");
        this.Heading.Visibility = Visibility.Collapsed;
        MessageText.Text = message;
        this.Progress.Visibility = Visibility.Collapsed;
        this.StopButton.Visibility = Visibility.Collapsed;
        this.Visibility = Visibility.Visible;
    }

    public void Clear()
    {
        _Session = null;
        this.Visibility = Visibility.Collapsed;
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        // A local copy, so the task finishes this session even if ShowResult or Clear clears the
        // field in the meantime.
        var session = _Session;

        if (session == null)
            return;

        this.StopButton.IsEnabled = false;

        // Keep finishing the session off the UI thread.
        try
        {
            await Task.Run(() => session.Finish());
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Properties.Resources.Recording_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
