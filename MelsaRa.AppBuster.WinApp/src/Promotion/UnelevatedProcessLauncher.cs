/*
 * Starts a program through the desktop shell window instead of from this process, using late-bound
 * COM calls so no interop types are needed. LaunchAsDesktopUser walks from ShellWindows to the
 * desktop window, then to its Document, that document's Application object and finally its
 * ShellExecute method. It releases each COM object in reverse order through nested finally blocks.
 * IsCurrentProcessElevated lets callers decide whether this detour is needed at all.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace MelsaRa.AppBuster.WinApp.Promotion;

/// <summary>
/// Starts a process in the desktop session of the logged-on user when the current process runs
/// elevated. The technique comes from Microsoft: the process obtains the desktop shell's
/// view via IShellWindows and asks it to start the target process - the new process
/// inherits that shell's token.
/// </summary>
internal static class UnelevatedProcessLauncher
{
    private static readonly Guid ClsidShellWindows = new("9BA05972-F6A8-11CF-A442-00A0C90A8F39");
    private const int SWC_DESKTOP = 0x00000008;
    private const int SWFO_NEEDDISPATCH = 0x00000001;
    private const int SW_SHOWNORMAL = 1;

    internal static bool IsCurrentProcessElevated()
    {
        // Tests the current token for the Administrators role; under UAC a filtered token does not
        // count that group, so this is true only with the full administrator token.
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Returns false when the shell path is unavailable (no desktop shell, missing COM
    /// registration) so the caller can fall back to a plain start.
    /// </summary>
    internal static bool LaunchAsDesktopUser(string executablePath, string arguments)
    {
        try
        {
            var shellWindowsType = Type.GetTypeFromCLSID(ClsidShellWindows);
            if (shellWindowsType is null)
            {
                return false;
            }

            var shellWindows = Activator.CreateInstance(shellWindowsType);
            if (shellWindows is null)
            {
                return false;
            }

            try
            {
                // Asks for the desktop window by class, with SWFO_NEEDDISPATCH so an IDispatch
                // comes back that the following late-bound calls can use; a null result ends the
                // attempt with false.
                var shellWindow = shellWindowsType.InvokeMember(
                    "FindWindowSW",
                    BindingFlags.InvokeMethod,
                    binder: null,
                    target: shellWindows,
                    args: [0, string.Empty, SWC_DESKTOP, 0, SWFO_NEEDDISPATCH]);
                if (shellWindow is null)
                {
                    return false;
                }

                try
                {
                    var document = shellWindow.GetType().InvokeMember(
                        "Document",
                        BindingFlags.GetProperty,
                        binder: null,
                        target: shellWindow,
                        args: null);
                    if (document is null)
                    {
                        return false;
                    }

                    try
                    {
                        var shellDispatch = document.GetType().InvokeMember(
                            "Application",
                            BindingFlags.GetProperty,
                            binder: null,
                            target: document,
                            args: null);
                        if (shellDispatch is null)
                        {
                            return false;
                        }

                        try
                        {
                            // Starts the program with an empty working directory, the open verb
                            // and a normal window; reaching the return only means the call did not
                            // throw, not that the program is running.
                            shellDispatch.GetType().InvokeMember(
                                "ShellExecute",
                                BindingFlags.InvokeMethod,
                                binder: null,
                                target: shellDispatch,
                                args: [executablePath, arguments, string.Empty, "open", SW_SHOWNORMAL]);
                            return true;
                        }
                        finally
                        {
                            Marshal.ReleaseComObject(shellDispatch);
                        }
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(document);
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(shellWindow);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(shellWindows);
            }
        }
        catch (Exception exception) when (exception is
            COMException or InvalidComObjectException or MissingMethodException or TargetInvocationException)
        {
            return false;
        }
    }
}
