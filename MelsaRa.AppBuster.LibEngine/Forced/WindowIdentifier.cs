using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace MelsaRa.AppBuster.LibEngine.Forced;

///<summary>Names the program behind a window that the user points at.</summary>
public static class WindowIdentifier
{
    ///<summary>True for the desktop and the taskbar, which belong to Windows rather than to a program.</summary>
    public static bool IsShellWindow(IntPtr hwnd)
    {
        IntPtr root = GetAncestor(hwnd, GaRoot);
        if (root == GetShellWindow())
            return true;
        var name = new StringBuilder(256);
        GetClassName(root, name, name.Capacity);
        return name.ToString() is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd";
    }

    public static int ProcessIdOf(IntPtr hwnd)
    {
        GetWindowThreadProcessId(hwnd, out int processId);
        return processId;
    }

    ///<summary>The full path of the window's program; null when it cannot be read.</summary>
    public static string? ExecutableOf(IntPtr hwnd)
    {
        int processId = ProcessIdOf(hwnd);
        if (processId == 0)
            return null;
        try
        {
            using Process process = Process.GetProcessById(processId);
            return process.MainModule?.FileName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    private const uint GaRoot = 2;

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int maxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int processId);
}
