// Stand-in for the maker's MelsaRa.Shared.Lib.Products: the status-bar pill that shows a pending app update.
// The update server it stands beside cannot be reached, so it never finds an update and stays inactive.
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Install;

namespace MelsaRa.Shared.Lib.Products.Controls.AppUpdate;

public class AppUpdateStatusControl : ContentControl
{
    private bool _IsActive;
    private AppUpdater? _Updater;

    public event EventHandler IsActiveChanged;

    /// <summary>Raised when the user asks to close the program so that an update can be installed.</summary>
    public event EventHandler ExitRequested;

    public Func<string>? ProductName { get; set; }

    public Func<bool>? CanInstallNow { get; set; }

    public AppUpdateViewModel? ViewModel { get; private set; }

    public AppUpdater? Updater
    {
        get => _Updater;
        set
        {
            _Updater = value;
            if (ViewModel != null) ViewModel.Changed -= OnChanged;
            ViewModel = value != null ? new AppUpdateViewModel(value) : null;
            if (ViewModel != null) ViewModel.Changed += OnChanged;
            OnChanged(this, EventArgs.Empty);
        }
    }

    public bool IsActive
    {
        get => _IsActive;
        set
        {
            if (_IsActive == value) return;
            _IsActive = value;
            IsActiveChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnChanged(object? sender, EventArgs e)
    {
        bool available = _Updater?.State == AppUpdateState.UpdateAvailable;
        Content = available ? (ProductName?.Invoke() + " " + AppUpdateViewModel.FormatVersion(_Updater!.AvailableVersion)).Trim() : null;
        IsActive = available;
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        if (ViewModel != null && IsActive && CanInstallNow?.Invoke() != false)
        {
            _ = ViewModel.ClickAsync();
            ExitRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
