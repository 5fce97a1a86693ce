/*
 * Lists the screens and flows the main window can be told to open after it loads, from identify
 * and installer logs to About, security, enforcement review and an update offer.
 */
namespace MelsaRa.AppBuster.WinApp.Configuration;

/// <summary>
/// A one-shot request for what the main window should do once it has loaded (e.g.
/// opened from the Windows Store install handoff). Distinct from the go-flag
/// <c>InitialCommand</c>, which is the scriptable contract for CLI/automation.
/// </summary>
public enum StartRequest
{
    /// <summary>
    /// None is the first member with value 0, so an unset request means the window opens with no
    /// follow-up action.
    /// </summary>
    None,
    /// <summary>Open the window on the "What applies to this app" identify flow with these paths.</summary>
    Identify,
    /// <summary>Open straight to the windows-installer-logs walkthrough for a cooperating installer's .msilog file.</summary>
    InstallLogs,
    /// <summary>Open the About screen.</summary>
    About,
    /// <summary>Open the protection security check immediately (tray action).</summary>
    ShowSecurity,
    /// <summary>Open the enforcement review (offensive findings + allow actions).</summary>
    ReviewEnforced,
    /// <summary>Open the window specifically to offer the just-found update (on-demand update check from the settings area).</summary>
    OfferUpdate
}
