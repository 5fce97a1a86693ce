/*
 * Three ways to handle closing the window: two fixed and one that defers the choice.
 */
namespace MelsaRa.AppBuster.Premium.Lib.KeepRemoved
{
    /// <summary>What closing the window does. <see cref="Ask"/> asks on the next close; the rest are
    /// permanent.</summary>
    internal enum CloseAction
    {
        Close,
        KeepRunning,
        Ask
    }
}
