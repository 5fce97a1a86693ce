/*
 * Win32 calls of the setup UI: per-monitor DPI awareness before the first window exists.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaRa.Setup
{
    internal static class NativeMethods
    {
        private static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        /// Returns the awareness that was set, for the log.
        public static string EnableDpiAwareness()
        {
            return SetProcessDpiAwarenessContext(PerMonitorAwareV2) ? "per monitor v2" : "unchanged (error " + Marshal.GetLastWin32Error() + ")";
        }
    }
}
