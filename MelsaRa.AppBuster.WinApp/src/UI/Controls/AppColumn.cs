namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
    /// <summary>
    /// Columns that can be shown or hidden in the Details view. The order of
    /// this enum also fixes the default column order.
    /// </summary>
    public enum AppColumn
    {
        /// <summary>Display name</summary>
        Name,
        /// <summary>Application version</summary>
        Version,
        /// <summary>Available winget upgrade (shown once the winget tool is usable)</summary>
        WingetUpdate,
        /// <summary>Recommended-to-remove flag</summary>
        Recommendation,
        /// <summary>Publisher</summary>
        Publisher,
        /// <summary>Date installed</summary>
        InstalledDate,
        /// <summary>Servicing status (e.g. Non Serviced)</summary>
        Status,
        /// <summary>"Installed for" - the scope this entry is installed for (e.g. "All users", "Current user"), resolved from the Registry/UserData</summary>
        InstalledFor,
        /// <summary>Total approximated size</summary>
        Size,
        /// <summary>Application type (Desktop or Windows 10 App)</summary>
        Type
    }
}
