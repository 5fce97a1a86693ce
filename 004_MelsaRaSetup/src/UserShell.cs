/*
 * Starts programs, folders and links for SetupController, and tells whether setup runs elevated and
 * whether a shell of the signed-in user is there to start things in. A failure is only logged.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace MelsaRa.Setup
{
    internal static class UserShell
    {
        public static bool IsElevated => new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);

        public static bool CanStartAsUser => Process.GetProcessesByName("explorer").Length > 0;

        public static void Start(string file, string workingDirectory, bool shellExecute, Action<string> log)
        {
            Start(file, null, workingDirectory, shellExecute, log);
        }

        public static void Start(string file, string arguments, string workingDirectory, bool shellExecute, Action<string> log)
        {
            try
            {
                Process.Start(new ProcessStartInfo(file, arguments ?? "") { WorkingDirectory = workingDirectory ?? "", UseShellExecute = shellExecute })?.Dispose();
            }
            catch (Exception e)
            {
                log($"Could not start {file}: {e.Message}");
            }
        }
    }
}
