/*
 * Identifies the tray context menu entries; Separator is a value of the same type as the real
 * entries.
 */
namespace MelsaRa.AppBuster.Premium.Lib.KeepRemoved
{
    /// <summary>A tray context menu entry. <see cref="Separator"/> is a separator line and has no
    /// text of its own.</summary>
    internal enum TrayMenuEntry
    {
        Separator,
        Open,
        Identify,
        CheckRemoved,
        ShowSecurity,
        InstallLogs,
        About,
        OnlineHelp,
        Exit
    }
}
