/*
 * Removes an installation's own logon tasks and other running copies of the current executable,
 * touching only those whose executable lies directly in the given folder. Run first deletes
 * matching tasks when asked, then ends other processes with the same name, and logs each decision
 * through the supplied callback. IsInFolder is the single test both steps use.
 * IUninstallCleanupSystem supplies the platform operations, with WindowsCleanupSystem as the
 * default. Each item fails on its own, and an outer catch covers enumeration failures, so Run
 * returns 0 in every case.
 */
using MelsaRa.AppBuster.Premium.Lib.Automation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace MelsaRa.AppBuster.Premium.Lib.Setup
{
    /// <summary>
    /// The two elevated setup cleanups - the keep-removed-apps logon tasks (uninstaller) and stray
    /// AppBuster processes (both uninstaller and upgrade installer).
    ///
    /// Everything is exact and scoped to names and folders this installation owns - the task's
    /// actual start command and the stray process's actual executable path must be inside the
    /// installation folder - so a machine without those fragments is untouched by construction.
    /// Never throws; always returns 0.
    /// </summary>
    public static class UninstallCleanup
    {
        /// <summary>The uninstaller's parameter that runs the cleanup.</summary>
        public const string UninstallParameter = "/uninstallcleanup";

        /// <summary>The upgrade installer's parameter that runs the same cleanup after upgrading.</summary>
        public const string UpgradeParameter = "/upgradecleanup";

        /// <param name="installFolder">The installation folder being removed/upgraded.</param>
        /// <param name="removeTasks">Uninstall only: delete the logon tasks too.</param>
        /// <param name="system">The platform operations (null for the real Windows adapter; injected in tests).</param>
        public static int Run(string installFolder, bool removeTasks, Action<string> log, IUninstallCleanupSystem? system = null)
        {
            // A null system selects the real Windows adapter.
            system ??= new WindowsCleanupSystem();
            try
            {
                if (removeTasks)
                {
                    foreach (var taskName in system.LogonTasks())
                    {
                        var command = system.TaskCommand(taskName);
                        // A task whose command cannot be read or points elsewhere is logged and
                        // kept.
                        if (!IsInFolder(command, installFolder))
                        {
                            log($"Task '{taskName}' starts '{command}', not this installation - kept.");
                            continue;
                        }
                        // Catching per task lets the remaining tasks and the process step still
                        // run after one delete fails.
                        try
                        {
                            system.DeleteTask(taskName);
                            log($"Task '{taskName}' deleted.");
                        }
                        catch (Exception ex)
                        {
                            log($"Task '{taskName}' could not be deleted: {ex.Message}");
                        }
                    }
                }

                // Processes are matched by this executable's file name without extension; the
                // literal name is used only when the process path is unknown.
                var selfName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "IxlaRaPE.exe");
                foreach (var (id, exePath) in system.OtherProcesses(selfName))
                {
                    // A null path, from a process whose module could not be read, fails this test
                    // and the process is skipped.
                    if (!IsInFolder(exePath, installFolder))
                        continue; // another installation - never touch
                    try
                    {
                        system.Kill(id);
                        log($"Process {id} ({exePath}) ended.");
                    }
                    catch (Exception ex)
                    {
                        log($"Process {id} could not be ended: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                log("Cleanup failed: " + ex.Message);
            }
            // The exit code is 0 whether anything was removed or something failed.
            return 0;
        }

        /// <summary>
        /// Is <paramref name="file"/> (executable of a task command or of a running process) inside
        /// <paramref name="folder"/>? Compared as full paths, ignoring case.
        /// </summary>
        internal static bool IsInFolder(string? file, string folder)
        {
            // Only the file's immediate directory is compared, so a file in a subfolder of the
            // install folder does not match.
            if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(folder))
                return false;
            try
            {
                // Example: a quoted "%ProgramFiles%\X\run.exe" is trimmed of spaces and quotes,
                // expanded and reduced to its directory. That directory matches a folder given as
                // the same expanded path, with or without a trailing separator.
                var expanded = Environment.ExpandEnvironmentVariables(file.Trim().Trim('"'));
                var directory = Path.GetDirectoryName(Path.GetFullPath(expanded));
                return directory is not null
                       && string.Equals(
                           Path.TrimEndingDirectorySeparator(directory),
                           Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)),
                           StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false; // an unparseable path is never ours
            }
        }

        /// <summary>The real Windows operations: logon tasks via <see cref="LogonTaskScheduler"/>, processes via <see cref="Process"/>.</summary>
        private sealed class WindowsCleanupSystem : IUninstallCleanupSystem
        {
            /// <summary>
            /// Only tasks whose names start with this prefix are listed.
            /// </summary>
            public IReadOnlyList<string> LogonTasks() => LogonTaskScheduler.ListTaskNames("OOAPB Keep Removed Apps (");
            public string? TaskCommand(string taskName) => new LogonTaskScheduler(taskName).QueryCommand();
            public void DeleteTask(string taskName) => new LogonTaskScheduler(taskName).Delete();

            public IReadOnlyList<(int ProcessId, string? ExePath)> OtherProcesses(string exeName)
            {
                var self = Environment.ProcessId;
                var others = new List<(int, string?)>();
                foreach (var process in Process.GetProcessesByName(exeName))
                {
                    // Each Process object is disposed once its ID and path have been copied out.
                    using (process)
                    {
                        // The current process is excluded, so the cleanup never ends itself.
                        if (process.Id == self)
                            continue;
                        string? path = null;
                        try { path = process.MainModule?.FileName; } catch (Exception) { /* unreadable - skipped by the caller */ }
                        others.Add((process.Id, path));
                    }
                }
                return others;
            }

            public void Kill(int processId)
            {
                using var process = Process.GetProcessById(processId);
                process.Kill();
                // Waits up to five seconds for the process to exit before returning.
                process.WaitForExit(5000);
            }
        }
    }
}
