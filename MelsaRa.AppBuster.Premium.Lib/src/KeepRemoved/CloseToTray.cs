/*
 * Chooses the close action from three flags. Only a non-Exit close, with the tray running and
 * keep-running on, asks for confirmation; every other combination closes.
 */
namespace MelsaRa.AppBuster.Premium.Lib.KeepRemoved;

/// <summary>
/// Decides what a close of the main window does. Without a running tray icon the window always closes. The Exit menu,
/// or a close while keep-running is off, closes the window as well.
/// </summary>
internal static class CloseToTray
{
    public static CloseAction Decide(bool exitMenu, bool trayRunning, bool keepRunningOnClose)
    {
        if (!trayRunning)
        {
            return CloseAction.Close;
        }
        else
        {
            return (exitMenu || !keepRunningOnClose) ? CloseAction.Close : CloseAction.Ask;
        }
    }
}
