/*
 * Lists the four commands Run dispatches on; any value other than the first three goes to the
 * update path.
 */
namespace MelsaRa.AppBuster.Premium.Lib.Automation
{
    /// <summary>The commands that run without a user interface (<c>AppBuster.exe /Inventory,
    /// /Report, /Check, /Update</c>).</summary>
    public enum UnattendedCommand
    {
        Inventory,
        Report,
        Check,
        Update
    }
}
