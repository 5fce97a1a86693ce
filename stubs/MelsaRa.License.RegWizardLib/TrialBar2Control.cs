// Stand-in for the maker's MelsaRa.License.RegWizardLib: the bar that shows the licence or trial state.
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.License.RegWizardLib.UI.Controls;

public class TrialBar2Control : ContentControl
{
    private int _DaysLeft;
    private bool _IsTrialOverdue;

    public TrialBar2Control()
    {
        Cursor = Cursors.Hand;
        MouseLeftButtonUp += (_, _) => LaunchRegWizardCallback?.Invoke();
    }

    /// <summary>Opens the registration wizard when the bar is clicked.</summary>
    public Action? LaunchRegWizardCallback { get; set; }

    public bool IsTrialOverdue
    {
        get => _IsTrialOverdue;
        set
        {
            _IsTrialOverdue = value;
            Refresh();
        }
    }

    public void SetDaysLeft(int daysLeft)
    {
        _DaysLeft = daysLeft;
        Refresh();
    }

    private void Refresh()
    {
        Content = _IsTrialOverdue
            ? "The trial has expired."
            : string.Format(CultureInfo.CurrentCulture, "Trial: {0} day(s) left.", _DaysLeft);
        Opacity = _IsTrialOverdue ? 0.6 : 1.0;
    }
}
