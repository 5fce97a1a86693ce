using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.AppBuster.WinApp
{
    /// <summary>
    /// The small window shown while a system restore point is created; it holds the progress text
    /// and a running bar, and is closed by its creator when the restore point is done.
    /// </summary>
    public class SRPCreationProgressDialog : Window
    {
        public SRPCreationProgressDialog()
        {
            Title = Properties.Resources.ApplicationName;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Children =
                {
                    new TextBlock { Text = Properties.Resources.SRPCreationProgress_Text, MaxWidth = 360, TextWrapping = TextWrapping.Wrap },
                    new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 12, 0, 0) },
                },
            };
        }
    }
}
