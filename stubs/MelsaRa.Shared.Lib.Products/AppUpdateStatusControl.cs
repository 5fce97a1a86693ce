// Stand-in for the maker's MelsaRa.Shared.Lib.Products: the status-bar pill that shows a pending app update.
// The update service it stands beside is a server; this stand-in never finds an update, so it stays inactive.
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.Products.Controls.AppUpdate;

public class AppUpdateStatusControl : ContentControl
{
    private bool _IsActive;

    public event EventHandler IsActiveChanged;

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
}
