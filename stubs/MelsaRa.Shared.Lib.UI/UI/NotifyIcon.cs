// Stand-in for the maker's library MelsaRa.Shared.Lib.UI (tray icon): a notification-area icon with a WPF context menu,
// built on the Windows notify icon.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.Shared.Lib.UI.Support;

public enum TrayBalloonIcon { None, Info, Warning, Error }

public sealed class NativeNotifyIcon : IDisposable
{
    private readonly System.Windows.Forms.NotifyIcon _Icon = new();

    /// <param name="iconUri">A pack URI of the icon among the application's resources.</param>
    public NativeNotifyIcon(string iconUri, string toolTipText)
    {
        var resource = Application.GetResourceStream(new Uri(iconUri, UriKind.RelativeOrAbsolute));
        if (resource != null)
        {
            using var stream = resource.Stream;
            _Icon.Icon = new System.Drawing.Icon(stream);
        }
        ToolTipText = toolTipText;
        _Icon.MouseClick += OnMouseClick;
        _Icon.BalloonTipClicked += (_, e) => BalloonTipClicked?.Invoke(this, e);
        _Icon.Visible = true;
    }

    public event EventHandler BalloonTipClicked;

    public ContextMenu ContextMenu { get; set; }

    public ICommand LeftClickCommand { get; set; }

    public string ToolTipText
    {
        get => _Icon.Text;
        // The notify icon takes at most 127 characters.
        set => _Icon.Text = value == null || value.Length <= 127 ? value : value.Substring(0, 127);
    }

    public void ShowBalloonTip(int timeout, string title, string text, TrayBalloonIcon icon) =>
        _Icon.ShowBalloonTip(timeout, title, text, icon switch
        {
            TrayBalloonIcon.Info => System.Windows.Forms.ToolTipIcon.Info,
            TrayBalloonIcon.Warning => System.Windows.Forms.ToolTipIcon.Warning,
            TrayBalloonIcon.Error => System.Windows.Forms.ToolTipIcon.Error,
            _ => System.Windows.Forms.ToolTipIcon.None,
        });

    private void OnMouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (e.Button == System.Windows.Forms.MouseButtons.Left)
        {
            if (LeftClickCommand?.CanExecute(null) == true) LeftClickCommand.Execute(null);
        }
        else if (e.Button == System.Windows.Forms.MouseButtons.Right && ContextMenu != null)
        {
            ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            ContextMenu.IsOpen = true;
        }
    }

    public void Dispose()
    {
        _Icon.Visible = false;
        _Icon.Dispose();
    }
}
