// Stand-in for the maker's library MelsaRa.Shared.Lib.UI: keeps a WPF popup just above its owner window instead of
// above every window on the desktop.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace MelsaRa.Shared.Lib.UI.Dialogs;

public static class PopupZOrder
{
    private static readonly IntPtr HWND_NOTOPMOST = new(-2);
    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

    /// <summary>Applies the owner's z-order each time the popup opens.</summary>
    public static void KeepWithOwner(Popup popup) => popup.Opened += (_, _) => Apply(popup);

    /// <summary>Takes the popup's window out of the topmost band, so other windows may cover it like its owner.</summary>
    public static void Apply(Popup popup)
    {
        if (popup.Child == null || PresentationSource.FromVisual(popup.Child) is not HwndSource source) return;
        SetWindowPos(source.Handle, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }
}
