// Stand-in for the maker's MelsaRa.License.RegWizardLib: the bar that shows the licence or trial state.
using System.Windows.Controls;

namespace MelsaRa.License.RegWizardLib.UI.Controls;

public class TrialBar2Control : ContentControl
{
}
