/*
 * Extension methods that save and restore a WPF window's placement as a string by handing the
 * window's Win32 handle to WindowPlacement.
 */
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows;
using System.Windows.Interop;

namespace MelsaRa.AppBuster.WinApp;

public static class MainWindowEx
{
    /// <summary>
    /// Set the <see cref="WindowPlacement"/> data for this window to the placementList for the next showing.
    /// </summary>
    /// <param name="placementList">It is the placement list to keep or restore the state.</param>
    /// <param name="minimizeWindow">If <c>True</c> the show command will be minimized.</param>
    public static void SetPlacement(this Window window, string placementList, bool minimizeWindow)
    {
        // The handle is IntPtr.Zero until the native window exists, so these helpers only work
        // from SourceInitialized onward.
        var handle = new WindowInteropHelper(window).Handle;
        WindowPlacement.SetPlacementList(handle, placementList, minimizeWindow);
    }

    /// <summary>
    /// Returns the placement data of the window to keep or restore the state.
    /// </summary>
    public static string GetPlacement(this Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        return WindowPlacement.GetPlacementList(handle);
    }
}
