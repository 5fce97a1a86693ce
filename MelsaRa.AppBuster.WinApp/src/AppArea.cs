/*
 * Three members: Apps at 0, Updates at 1, Cleanup at 2.
 */
namespace MelsaRa.AppBuster.WinApp
{
    /// <summary>
    /// The main areas of the window.
    /// </summary>
    internal enum AppArea
    {
        Apps,
        Updates,
        Cleanup
    }
}
