/*
 * Adds the history page as a main-window tab and keeps it current. Each recorded action is
 * marshalled to the window's dispatcher, and the page reloads only if it is showing. A hidden page
 * catches up through its own reload when it becomes visible. Attach must run before ShowPage.
 */
using MelsaRa.AppBuster.LibEngine.History;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Properties;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelsaRa.AppBuster.Premium.Lib.History;

///<summary>
///The history area as a page of the main window. It reloads only while
///visible and notices further actions through `ActionHistoryConnector.Recorded`.
///</summary>
internal sealed class HistoryArea(IPremiumMainWindow host)
{
    public void Attach()
    {
        _Tab = _Host.AddAreaPage(
            "MainWindow.AreaTabs.History",
            Resources.History_Tab,
            _Page,
            false);

        ActionHistoryConnector.Recorded += _ => _Host.Window.Dispatcher.BeginInvoke(() =>
        {
            if (_Page.IsVisible)
                _Page.Reload();
        });
    }

    /// <summary>Shows the history page.</summary>
    public void ShowPage()
    {
        // Before Attach the tab does not exist, so the call does nothing.
        if (_Tab != null)
            _Host.ShowAreaPage(_Tab);
    }

    private readonly IPremiumMainWindow _Host = host;
    private readonly HistoryPage _Page = new();
    private TabItem? _Tab;
}
