/*
 * Lists what activating an overview status card can trigger: nothing, showing an area, installing
 * security updates, or a recheck.
 */
namespace MelsaRa.AppBuster.Premium.Lib.Overview
{
    /// <summary>What activating the status card does. None = the status that needs no action stays
    /// informational.</summary>
    public enum OverviewAction
    {
        None,
        InstallSecurityUpdates,
        ShowApps,
        ShowUpdates,
        ShowSecurity,
        ShowCleanup,
        Recheck,
    }
}
