namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
    /// <summary>
    /// How the installed-apps list is rendered: the original icon cards, a sortable
    /// data grid, or a compact tile view.
    /// </summary>
    public enum AppListViewMode
    {
        /// <summary>Icon cards (original view).</summary>
        Card,

        /// <summary>Sortable, multi-column data grid ("Details").</summary>
        Details,

        /// <summary>Compact tiles showing name, publisher, version and size.</summary>
        List
    }
}
