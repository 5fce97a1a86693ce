// Stand-in for the maker's library MelsaRa.Shared.Lib.UI (window helpers): maximizing a frameless window, bringing the
// single instance forward, online help, opening folders and web pages, system tool paths.
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MelsaRa.Shared.Lib.Core.Window
{
    using Window = System.Windows.Window;

    public static class MaximizeWindow
    {
        /// <summary>Keeps a maximized frameless window inside the work area each time it is maximized.</summary>
        public static void InitMaximizeWindow(Window window)
        {
            MelsaRa.Shared.Lib.UI.Support.WindowPlacement.CompatibilityMaximizedNoneWindow(window);
            window.StateChanged += (_, _) => MelsaRa.Shared.Lib.UI.Support.WindowPlacement.CompatibilityMaximizedNoneWindow(window);
        }
    }

    public static class SingleInstanceEx
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string name);

        /// <summary>
        /// Lets a second start bring this window forward: on the registered message
        /// "SingleInstance_{process name}" the window is restored and activated.
        /// </summary>
        public static void InitSingleInstance(Window window)
        {
            int message = RegisterWindowMessage("SingleInstance_" + Process.GetCurrentProcess().ProcessName);
            (PresentationSource.FromVisual(window) as HwndSource)?.AddHook((IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled) =>
            {
                if (msg == message)
                {
                    if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                    window.Activate();
                    handled = true;
                }
                return IntPtr.Zero;
            });
        }
    }

    public static class SnapLayoutEx
    {
        private const int WM_NCHITTEST = 0x0084, HTMAXBUTTON = 9;

        /// <summary>Shows the Windows 11 snap layouts over the window's own maximize button (a template part named PART_MaximizeButton).</summary>
        public static void InitSnapLayout(Window window)
        {
            (PresentationSource.FromVisual(window) as HwndSource)?.AddHook((IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled) =>
            {
                if (msg != WM_NCHITTEST || window.Template?.FindName("PART_MaximizeButton", window) is not FrameworkElement button || !button.IsVisible)
                    return IntPtr.Zero;
                var screen = new Point((short)(l.ToInt64() & 0xFFFF), (short)((l.ToInt64() >> 16) & 0xFFFF));
                Point local = button.PointFromScreen(screen);
                if (local.X >= 0 && local.Y >= 0 && local.X <= button.ActualWidth && local.Y <= button.ActualHeight)
                {
                    handled = true;
                    return new IntPtr(HTMAXBUTTON);
                }
                return IntPtr.Zero;
            });
        }
    }
}

namespace MelsaRa.Shared.Lib.UI.Support.Help
{
    public static class HelpProviderBase
    {
        /// <summary>Opens the online help of a topic; -1 means the start page.</summary>
        public static Action<int>? ShowOnlineHelpCallback { get; set; }

        /// <summary>Shows the help of a window: no topic is registered per window here, so the start page.</summary>
        public static void ShowOnlineHelpWnd(IntPtr hwnd) => ShowOnlineHelpCallback?.Invoke(-1);
    }
}

namespace MelsaRa.Shared.Lib.UI.Support
{
    public static class BrowseFolder
    {
        /// <summary>Opens a folder in Explorer.</summary>
        public static void Open(string folder) =>
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = false });
    }
}

namespace MelsaRa.Shared.Lib.Base.Online
{
    public static class Browser
    {
        /// <summary>Opens a web address in the default browser.</summary>
        public static void OpenURI(string uri) => Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
    }
}

namespace MelsaRa.Shared.Lib.Base.Support
{
    public static class SystemTools
    {
        /// <summary>The full path of a Windows tool in the system folder (System32, also for a 32-bit process on 64-bit Windows).</summary>
        public static string Path(string exe)
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string folder = !Environment.Is64BitProcess && Environment.Is64BitOperatingSystem
                ? System.IO.Path.Combine(windows, "Sysnative")
                : Environment.SystemDirectory;
            return System.IO.Path.Combine(folder, exe);
        }
    }
}
