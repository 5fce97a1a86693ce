/*
 * Manages the lifecycle of keeping removed apps removed. TurnOn copies a reviewed profile to
 * ProfilePath, creates the per-user logon task and restarts the tray process. TurnOff signals the
 * tray to exit, deletes the task unless background recording or CveWatcher still need it, deletes
 * the profile and may restore the consumer features policy. The tray process is detected through a
 * named mutex and steered through named events, so any instance can check and signal it without
 * holding a handle to it. TaskProgram picks the program the task starts, and AlignTask uses
 * TaskDifference to compare the task's XML with the expected run level, autostart flag, command
 * and user access, then re-creates the task when rights allow. Shared state lives in the host
 * Settings, which each changing method saves after its edits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
using MelsaRa.AppBuster.Premium.Lib.Automation;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Licensing;
using MelsaRa.AppBuster.Premium.Lib.Profiles;
using MelsaRa.AppBuster.Premium.Lib.Recording;
using MelsaRa.AppBuster.Premium.Lib.Security;
using MelsaRa.AppBuster.Premium.Lib.Tweaks;
using MelsaRa.AppBuster.Premium.Lib.Updates;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;

namespace MelsaRa.AppBuster.Premium.Lib.KeepRemoved
{
    /// <summary>
    /// "Keep removed apps removed" (Premium): watches for newly installed copies of apps that were
    /// removed before, using a logon task that starts a tray process.
    /// 
    /// The logon task runs AppBuster itself at sign-in with the argument "/tray", because changes to
    /// Windows' provisioning list need administrator rights. The tray process — a background
    /// instance of AppBuster showing the tray icon — always watches while it runs.
    /// 
    /// The profile used for this is stored in the data directory.
    /// </summary>
    public static class Enforcement
    {
        /// <summary>
        /// Exit request of the tray process: "/tray" removes the existing instance through this
        /// signal and then takes over — the mutex itself is no remote control, everyone can read it.
        /// </summary>
        public const string TrayExitEventName = @"Local\IxlaRa.Enforcement.Exit";

        /// <summary>Tray process: exactly one per machine, a second "/tray" start waits for its turn.</summary>
        public const string TrayMutexName = @"Local\IxlaRa.Enforcement.Tray";

        /// <summary>Tray process: "the window was closed" — wakes up the keep-one check before its due time.</summary>
        public const string TrayWindowClosedEventName = @"Local\IxlaRa.Enforcement.WindowClosed";

        /// <summary>Prefix of the logon task name.</summary>
        public const string TaskNamePrefix = "OOAPB Keep Removed Apps (";

        /// <summary>Description of the logon task shown in Task Scheduler.</summary>
        private const string TaskDescription =
            "Starts Northwind AppBuster at sign-in to notice removed apps that came back (Keep removed apps removed), " +
            "to record installations (installation logs) and to check for new vulnerabilities once a day. " +
            "Nothing is removed or installed without confirmation.";

        /// <summary>Environment variable that asks for the tray to be run from this copy.</summary>
        public const string DebugTrayFromThisCopyVariable = "OOAPB_TRAY_FROM_THIS_COPY";

        /// <summary>Settings of the host.</summary>
        private static IPremiumSettings Settings => PremiumIntegration.Host.Settings;

        /// <summary>Full path of the enforced profile (in the data directory).</summary>
        public static string ProfilePath =>
            Path.Combine(PremiumIntegration.Host.DataPath, "enforced-profile.json");

        /// <summary>True while the tray process (another background instance, see EnsureTrayRunning) is running.</summary>
        internal static bool IsTrayRunning
        {
            get
            {
                try
                {
                    // TryOpenExisting only opens a mutex another instance created; the handle is
                    // released at once because only its existence matters, not ownership.
                    if (Mutex.TryOpenExisting(TrayMutexName, out Mutex? mutex))
                    {
                        mutex.Dispose();
                        return true;
                    }
                    return false;
                }
                catch (UnauthorizedAccessException)
                {
                    // A tray process running but elevated — still there.
                    return true;
                }
                catch (Exception ex)
                {
                    Internals.Log?.Info("Looking for the tray process failed: {0}", ex.Message);
                    // Any other failure counts as no tray, so EnsureTrayRunning would then try to
                    // start one.
                    return false;
                }
            }
        }

        /// <summary>
        /// Name of this installation's logon task — per Windows user, because the settings file and the
        /// installation logs belong to that user and a machine-wide "\OOAPB Keep Removed Apps" would
        /// overwrite another user's task with this user's one (and turning it off would delete that one
        /// again).
        /// </summary>
        public static string TaskName => TaskNamePrefix + Sanitize(CurrentUserName) + ")";

        /// <summary>Windows name of this account, e.g. "CONTOSO\\Ada".</summary>
        internal static string CurrentUserName
        {
            get
            {
                try
                {
                    using WindowsIdentity identity = WindowsIdentity.GetCurrent();
                    // The name has the domain or machine and the account, which Sanitize turns
                    // into part of TaskName.
                    return identity.Name;
                }
                catch
                {
                    // The fallback builds the same domain-backslash-user shape from the
                    // environment, so TaskName stays per user even when the identity cannot be
                    // read.
                    return Environment.UserDomainName + "\\" + Environment.UserName;
                }
            }
        }

        /// <summary>Security identifier of this account; null when it cannot be determined.</summary>
        internal static string? CurrentUserSid
        {
            get
            {
                try
                {
                    using WindowsIdentity identity = WindowsIdentity.GetCurrent();
                    // A missing User yields null, which makes TaskDifference skip its user-access
                    // check.
                    return identity.User?.Value;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// True when enforcement is turned on: setting enabled and profile present.
        /// </summary>
        public static bool IsOn =>
            Settings.EnforcementEnabled && File.Exists(ProfilePath);

        /// <summary>Loads the forced profile; null when it is missing or unusable.</summary>
        public static ConfigurationProfile? LoadProfile()
        {
            // A missing file is the ordinary off state, so it returns null without logging.
            if (!File.Exists(ProfilePath))
            {
                return null;
            }
            try
            {
                return ConfigurationProfileSerializer.Load(ProfilePath);
            }
            catch (ProfileFormatException ex)
            {
                // Only format errors are caught here; any other exception from Load reaches the
                // caller.
                Internals.Log?.Info("Enforced profile '{0}' unusable ({1}): {2}", ProfilePath, ex.Error, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Turns enforcement on: copies the reviewed profile into the data directory, creates the
        /// logon task and remembers the current build for the feature-update detection.
        /// </summary>
        /// <exception cref="InvalidOperationException">No Premium license.</exception>
        public static void TurnOn(string sourcePath)
        {
            // The license check comes before anything is copied or created.
            if (!PremiumLicense.IsLicensed)
            {
                throw new InvalidOperationException("Keeping removed apps removed needs the Premium Edition.");
            }

            // TaskProgram is resolved first, so an unknown process path throws before the profile
            // file or the settings change.
            string exe = TaskProgram();
            Directory.CreateDirectory(PremiumIntegration.Host.DataPath);
            // overwrite: true replaces a profile that was enforced before.
            File.Copy(sourcePath, ProfilePath, overwrite: true);

            // The task is created before the settings change, so if CreateTask throws,
            // EnforcementEnabled stays as it was.
            CreateTask(exe);

            Settings.EnforcementEnabled = true;
            // ??= keeps the first recorded build, so turning enforcement on again does not reset
            // the baseline build used for feature-update detection.
            Settings.EnforcementLastWindowsBuild ??= CurrentWindowsBuild();
            Settings.Save();
            Internals.Log?.Info("Keep removed apps removed: turned on with '{0}'.", sourcePath);

            // Watching and notification start with the restarted tray process.
            RestartTrayProcess(exe);
        }

        /// <summary>
        /// Creates (or replaces) this installation's logon task. <paramref name="exe"/> is the
        /// executable the task starts — this installation's own copy, or the installed one, see
        /// <see cref="TaskProgram"/>.
        /// </summary>
        internal static void CreateTask(string exe)
        {
            LogonTaskScheduler task = new(TaskName);

            // Without elevation but as administrator an existing task is removed and re-created.
            if (!TaskRunsElevated && UserRole.IsAdministrator)
            {
                task.Delete();
            }

            // The task runs "/tray" for this user, with its run level from TaskRunsElevated, its
            // autostart flag from Settings.StartAtSignIn and the user's SID, which may be null.
            task.Create(exe, "/tray", CurrentUserName, TaskDescription, TaskRunsElevated,
                Settings.StartAtSignIn, CurrentUserSid);
        }

        /// <summary>True when the task starts the tray instance at logon, i.e. enforcement activates itself (Settings.StartAtSignIn mirrors this).</summary>
        public static bool StartsAtSignIn =>
            new LogonTaskScheduler(TaskName).QueryStartsAtSignIn() ?? false;

        /// <summary>Re-creates the logon task with the current Settings.StartAtSignIn value.</summary>
        public static void ApplyStartAtSignIn()
        {
            if (!new LogonTaskScheduler(TaskName).Exists())
            {
                // No logon task → it is created with the then-current value when it is needed.
                Internals.Log?.Info("Autostart {0}: no logon task, nothing to change.",
                    Settings.StartAtSignIn ? "on" : "off");
                return;
            }
            string exe = TaskProgram();
            // CreateTask rebuilds the whole task, so its command also follows TaskProgram's
            // current choice, not only the autostart flag.
            CreateTask(exe);
            Internals.Log?.Info("Autostart {0}.", Settings.StartAtSignIn ? "on" : "off");
        }

        /// <summary>
        /// Makes sure that the logon task and a tray process exist — unless there is nothing to do:
        /// no Premium Edition, or every watching feature is off. Idempotent.
        /// </summary>
        public static void EnsureTrayRunning()
        {
            // Returns before touching the scheduler when unlicensed or when TrayNeeded is false,
            // so repeated calls do nothing in the off state.
            if (!PremiumLicense.IsLicensed || !TrayNeeded)
            {
                return;
            }
            try
            {
                string exe = TaskProgram();
                // An existing task is left as it is here; correcting its settings is AlignTask's
                // job.
                if (!new LogonTaskScheduler(TaskName).Exists())
                {
                    CreateTask(exe);
                    Internals.Log?.Info("Tray: logon task created.");
                }
                // IsTrayRunning also reports true for an elevated tray that this process cannot
                // open, so no second one is started then.
                if (!IsTrayRunning)
                {
                    Internals.Log?.Info("Tray: starting the tray process.");
                    StartTrayProcess(exe);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so nothing propagates to the caller.
                Internals.Log?.Info("Tray: logon task or tray process could not be set up: {0}", ex.Message);
            }
        }

        /// <summary>
        /// True while any watching feature still wants to run — the logon task and the tray process
        /// are kept for those.
        /// </summary>
        internal static bool TrayNeeded =>
            IsOn || BackgroundRecording.IsOn || CveWatcherOn;

        /// <summary>
        /// TrayNeeded, TurnOff, AlignTask and MonitoringStatus all read CveWatcher's state through
        /// this one property.
        /// </summary>
        internal static bool CveWatcherOn => CveWatcher.IsOn;

        /// <summary>
        /// Stops the tray process and starts it again, so that it works with the newly read settings.
        /// </summary>
        internal static void RestartTrayProcess(string? exe = null)
        {
            // Setting the exit event does not wait for the old tray to end; the new "/tray"
            // instance waits on TrayMutexName until the old one has released it.
            SignalTrayExit();
            // exe may be null; StartTrayProcess then resolves TaskProgram itself.
            StartTrayProcess(exe);
        }

        /// <summary>
        /// Turns enforcement off: stops the tray process, deletes the logon task and the enforced
        /// profile, restores the consumer experiences policy if AppBuster had set it — and persists
        /// the setting. Safe to call when already off. The logon task is removed only when no other
        /// watching feature needs it.
        /// </summary>
        public static void TurnOff(string reason, bool userAction = true)
        {
            Internals.Log?.Info("Keep removed apps removed: turning off ({0}).", reason);

            // The exit signal goes out before anything is deleted; it is a no-op when no tray is
            // running.
            SignalTrayExit();

            // The logon task is removed only when no watching feature needs it any more.
            bool keepTask = BackgroundRecording.IsOn || CveWatcherOn;
            // A task deletion error is held back so that profile deletion, the policy restore and
            // the settings save still run; it is rethrown at the end.
            Exception? taskException = null;
            try
            {
                if (!keepTask)
                {
                    new LogonTaskScheduler(TaskName).Delete();
                }
            }
            catch (Exception ex)
            {
                taskException = ex;
                Internals.Log?.Error("Deleting the logon task failed: {0}", ex.Message);
            }

            try
            {
                if (File.Exists(ProfilePath))
                {
                    // Profile deletion errors are only logged and do not stop the remaining steps.
                    File.Delete(ProfilePath);
                }
            }
            catch (Exception ex)
            {
                Internals.Log?.Info("Deleting the enforced profile failed: {0}", ex.Message);
            }

            // Only AppBuster's own policy value is taken back. Restoring writes to the machine
            // policies, so it runs only for an administrator or after the user's own action.
            try
            {
                ConsumerFeaturesPolicy policy = ConsumerFeaturesPolicy.ForLocalMachine();
                if (policy.GetState() == ConsumerFeaturesPolicyState.SetByAppBuster)
                {
                    // CleanUpWithoutPremium passes userAction false, so that path restores the
                    // policy only when this process runs as administrator.
                    if (userAction || UserRole.IsAdministrator)
                    {
                        MachinePolicies.Apply("consumerFeatures", false);
                        Internals.Log?.Info("Consumer experiences policy restored together with enforcement.");
                    }
                    else
                    {
                        Internals.Log?.Info("Consumer experiences policy left set: restoring it needs administrator rights.");
                    }
                }
            }
            catch (Exception ex)
            {
                Internals.Log?.Info("Restoring the consumer experiences policy failed: {0}", ex.Message);
            }

            // EnforcementEnabled is cleared even when deleting the task or the profile failed, so
            // IsOn reads false afterwards.
            Settings.EnforcementEnabled = false;
            Settings.Save();

            // Another watching feature still needs the tray process: start it again (task errors
            // are surfaced below, only after that and the settings save).
            if (keepTask)
            {
                StartTrayProcess();
            }

            // A caller therefore sees the task error only after enforcement is already saved as
            // off.
            if (taskException != null)
            {
                throw taskException;
            }
        }

        /// <summary>
        /// Without a Premium license: cleans up background recording and turns enforcement off.
        /// </summary>
        public static void CleanUpWithoutPremium()
        {
            // Licensed installations return at once; only the unlicensed path cleans up.
            if (PremiumLicense.IsLicensed)
            {
                return;
            }
            // Background recording is cleaned up even when enforcement was already off.
            BackgroundRecording.CleanUpWithoutPremium();
            if (!Settings.EnforcementEnabled)
            {
                return;
            }
            try
            {
                // With userAction false, TurnOff restores the machine policy only for an
                // administrator; an error rethrown by TurnOff is logged here and goes no further.
                TurnOff("Premium Edition no longer available", userAction: false);
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Turning off enforcement without Premium failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// True when this installation is not started with user rights only — what its logon task
        /// uses as run level.
        /// </summary>
        internal static bool TaskRunsElevated => !PremiumIntegration.Host.StartsWithUserRights;

        /// <summary>
        /// Brings the logon task in line with how this installation is started (command, run level,
        /// "start at sign-in"). When the task runs elevated and this start is not as administrator,
        /// the difference is only logged, and a later start as administrator brings the task in shape.
        /// </summary>
        public static void AlignTask()
        {
            // This uses the raw settings flags, so enforcement counts even when the profile file
            // is missing, unlike TrayNeeded, which uses IsOn.
            if (!(Settings.EnforcementEnabled || Settings.BackgroundRecordingEnabled || CveWatcherOn) || !PremiumLicense.IsLicensed)
            {
                return;
            }
            try
            {
                LogonTaskScheduler task = new(TaskName);
                // Null XML means no task exists; AlignTask never creates one, while TurnOn and
                // EnsureTrayRunning do.
                string? xml = task.QueryXml();
                if (xml == null)
                {
                    return;   // nothing to repair
                }
                string exe = TaskProgram();

                // A copy that is not the installed one leaves the task with the installed copy.
                if (!IsSameProgram(exe, Environment.ProcessPath ?? exe))
                {
                    // TaskProgram differs from the running path when an installed copy exists; the
                    // task keeps pointing at that copy and the difference is only logged.
                    Internals.Log?.Info("Logon task: stays with the installed copy {0}, not this one.", exe);
                }

                // Example: a task running LeastPrivilege while TaskRunsElevated is true, with
                // autostart and command matching, yields "runs as LeastPrivilege instead of
                // HighestAvailable".
                string? difference = TaskDifference(xml, TaskRunsElevated, Settings.StartAtSignIn,
                    exe, CurrentUserSid);
                if (difference == null)
                {
                    return;   // already in shape
                }
                if (TaskRunsElevated && !UserRole.IsAdministrator)
                {
                    Internals.Log?.Info("Logon task: {0}; changing it needs administrator rights.", difference);
                    return;
                }

                // CreateTask rebuilds every field, so all listed differences are corrected at
                // once.
                CreateTask(exe);
                Internals.Log?.Info("Logon task replaced: {0}.", difference);
            }
            catch (Exception ex)
            {
                Internals.Log?.Info("Keep removed apps removed: the logon task could not be updated: {0} (a task the user may not change is repaired by a start as administrator)",
                    ex.Message);
            }
        }

        /// <summary>
        /// How <paramref name="taskXml"/> differs from what this installation expects — null when it
        /// already fits (principal level, "start at sign-in", command — and, for a task that does not
        /// run elevated, whether the user may still change it).
        /// </summary>
        internal static string? TaskDifference(string taskXml, bool elevated, bool atSignIn, string exe,
            string? userSid = null)
        {
            System.Collections.Generic.List<string> differences = new();

            string runLevel = LogonTaskScheduler.ReadRunLevel(taskXml);
            // These are the run level values in Task Scheduler XML; the comparison ignores case.
            string wanted = elevated ? "HighestAvailable" : "LeastPrivilege";
            if (!string.Equals(runLevel, wanted, StringComparison.OrdinalIgnoreCase))
            {
                differences.Add("runs as " + runLevel + " instead of " + wanted);
            }

            bool actualAtSignIn = LogonTaskScheduler.ReadStartsAtSignIn(taskXml);
            if (actualAtSignIn != atSignIn)
            {
                // The text depends on the wanted value: autostart is wanted but missing, or
                // present although it is off.
                differences.Add(atSignIn ? "does not start at sign-in" : "starts at sign-in although autostart is off");
            }

            string? command = LogonTaskScheduler.ReadCommand(taskXml);
            // IsSameProgram is false for a null or blank command, so a task without a command is
            // reported as "starts nothing instead of …".
            if (!IsSameProgram(command, exe))
            {
                differences.Add("starts " + (command ?? "nothing") + " instead of " + exe);
            }

            // A task the user may not change without administrator rights is reported as a difference.
            if (!elevated && !string.IsNullOrEmpty(userSid) && !LogonTaskScheduler.GrantsUserAccess(taskXml, userSid))
            {
                // Only checked for a non-elevated task with a known SID; elevated tasks and an
                // unknown SID skip this check.
                differences.Add("may not be changed by the user without administrator rights");
            }

            // Example: a wrong run level plus a different command gives both texts joined by ", ";
            // no differences gives null, which AlignTask reads as already in shape.
            return differences.Count == 0 ? null : string.Join(", ", differences);
        }

        /// <summary>
        /// Program that the logon task starts — this installation's own copy, or the installed copy
        /// when there is one (a portable copy must not hijack the task of the real installation).
        /// </summary>
        internal static string TaskProgram()
        {
            string ownExe = Environment.ProcessPath
                ?? throw new InvalidOperationException("The path of IxlaRa.exe is unknown.");

            // File.Exists is passed in as the existence check, which ChooseTaskProgram calls only
            // for a non-blank installed path.
            return ChooseTaskProgram(ownExe, PremiumLiveUpdate.InstalledExePath, File.Exists, TrayFromThisCopyRequested);
        }

        /// <summary>
        /// Picks the executable the logon task starts: the installed copy when it exists
        /// and the task is not explicitly run from this copy, otherwise this copy itself.
        /// </summary>
        internal static string ChooseTaskProgram(string ownExe, string? installedExe,
            Func<string, bool> exists, bool thisCopyRequested)
        {
            // Example: thisCopyRequested false and an existing installed path return that path; a
            // blank installed path, or one that exists reports as absent, returns ownExe.
            if (!thisCopyRequested
                && !string.IsNullOrWhiteSpace(installedExe)
                && exists(installedExe!))
            {
                return installedExe!;
            }
            return ownExe;
        }

        private static bool TrayFromThisCopyRequested => false;

        internal static bool IsSameProgram(string? command, string? exe)
        {
            // A blank command never matches, even when exe is blank too.
            if (string.IsNullOrWhiteSpace(command))
            {
                return false;
            }
            try
            {
                // Both sides lose quotes and surrounding spaces, get environment variables
                // expanded and become full paths, then compare case-insensitively, so a quoted
                // "%ProgramFiles%\…\x.exe" matches its expanded full path.
                return string.Equals(NormalizePath(command), NormalizePath(exe!), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Invalid paths, or a null exe, which makes Trim throw, count as different
                // programs instead of failing.
                return false;
            }
        }

        /// <summary>
        /// Starts the tray process — through the logon task when this installation does not run
        /// elevated but the user is an administrator, otherwise directly <paramref name="exe"/> or
        /// the task program with the "/tray" argument.
        /// </summary>
        public static void StartTrayProcess(string? exe = null)
        {
            try
            {
                // On this branch Run starts the existing task, and the exe argument is not used.
                if (!TaskRunsElevated && UserRole.IsAdministrator)
                {
                    // The task starts the process without a consent dialog.
                    new LogonTaskScheduler(TaskName).Run();
                    return;
                }
                // Without an exe the task program is used, so a direct start launches the same
                // copy the task would.
                exe ??= TaskProgram();
                if (exe != null)
                {
                    // UseShellExecute false starts the executable directly with the "/tray"
                    // argument.
                    Process.Start(new ProcessStartInfo(exe, "/tray") { UseShellExecute = false });
                }
            }
            catch (Exception ex)
            {
                // Start errors are only logged, so TurnOn, TurnOff and EnsureTrayRunning carry on.
                Internals.Log?.Info("Starting the tray process failed: {0}", ex.Message);
            }
        }

        /// <summary>Asks the tray process to exit. No-op when no tray process is running.</summary>
        internal static void SignalTrayExit() => SignalTray(TrayExitEventName);

        /// <summary>Wakes the tray's keep-one check before its due time. No-op when no tray process is running.</summary>
        internal static void SignalTrayWindowClosed() => SignalTray(TrayWindowClosedEventName);

        private static void SignalTray(string eventName)
        {
            try
            {
                // TryOpenExisting returns false when no tray has created the event, which makes
                // the signal a no-op.
                if (EventWaitHandle.TryOpenExisting(eventName, out EventWaitHandle? signal))
                {
                    using (signal)
                    {
                        // Set wakes the tray waiting on the event; the handle is disposed right
                        // away because this side only signals.
                        signal.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                // No tray process or no permission — nothing to do.
                Internals.Log?.Info("Signalling the tray process failed: {0}", ex.Message);
            }
        }

        /// <summary>Build number of the running Windows; null when it cannot be read.</summary>
        public static string? CurrentWindowsBuild()
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                // The 64-bit registry view is used even from a 32-bit process; a missing key or a
                // non-string value yields null.
                return key?.GetValue("CurrentBuildNumber") as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Replaces the characters a task name may not contain.</summary>
        private static string Sanitize(string name)
        {
            foreach (char invalid in "\\/:*?\"<>|")
            {
                name = name.Replace(invalid, '-');
            }
            return name;
        }

        /// <summary>Full path of a (possibly quoted, environment-variable containing) path, for comparing programs.</summary>
        internal static string NormalizePath(string path) =>
            Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));
    }
}
