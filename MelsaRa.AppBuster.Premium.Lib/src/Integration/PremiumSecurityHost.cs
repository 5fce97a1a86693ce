/*
 * Passes the host's product version, data path, winget availability and CVE auto-update setting
 * through to the CVE engine. Switching auto-update stores and saves the setting, then reapplies
 * the watcher.
 */
using MelsaRa.AppBuster.Security;

namespace MelsaRa.AppBuster.Premium.Lib.Integration;

///<summary>Premium's bridge to the CVE engine: supplies host data and settings,
///and reapplies the watcher when auto-update is switched. Deliberately knows
///nothing of the license.</summary>
internal sealed class PremiumSecurityHost(IPremiumHost host) : ISecurityHost
{
    public string ProductVersion => _Host.ProductVersion;
    public string DataPath => _Host.DataPath;
    public bool WingetUsable => _Host.WingetUsable;

    public bool CveDatabaseAutoUpdate => _Host.Settings.CveDatabaseAutoUpdate;

    public void SetCveDatabaseAutoUpdate(bool on)
    {
        _Host.Settings.CveDatabaseAutoUpdate = on;
        _Host.Settings.Save();
        // Runs on the thread pool so the caller does not wait, and starts only after the new value
        // is saved.
        Task.Run(Security.CveWatcher.Apply);
    }

    private readonly IPremiumHost _Host = host;
}
