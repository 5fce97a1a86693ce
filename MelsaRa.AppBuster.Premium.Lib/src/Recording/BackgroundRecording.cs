/*
 * Keeps a logon task and the tray process in line with the background recording setting. IsOn
 * combines the license with two settings. Apply reads IsOn and takes one of three paths: it
 * creates the task and restarts the tray; it only restarts the tray when enforcement or the CVE
 * watcher still needs it; or it signals the tray to exit and deletes the task.
 * CleanUpWithoutPremium switches the setting off and saves it. It then tears down the tray and
 * task, unless enforcement is enabled. The task name comes from Enforcement, so recording shares
 * its logon task with that feature.
 */
using MelsaRa.AppBuster.Premium.Lib.Automation;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.KeepRemoved;
using MelsaRa.AppBuster.Premium.Lib.Licensing;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.Premium.Lib.Recording;

/// <summary>
/// Turns the install history recording on and off, keeping the logon task and
/// the tray process in step with the setting.
/// </summary>
public static class BackgroundRecording
{
    /// <summary>
    /// Settings are read through the host on each access and are not cached here.
    /// </summary>
    private static IPremiumSettings Settings => PremiumIntegration.Host.Settings;

    /// <summary>
    /// On only when licensed, enabled, and installation logging itself is on.
    /// </summary>
    public static bool IsOn => PremiumLicense.IsLicensed
        && Settings.BackgroundRecordingEnabled
        && Settings.RecordInstallations;

    /// <summary>
    /// Creates or deletes the logon task to match the setting, and starts or
    /// stops the tray process so the change does not wait for the next logon.
    /// </summary>
    public static void Apply()
    {
        // The program path is looked up before the branch because both restart paths need it.
        string program = Enforcement.TaskProgram();

        if (IsOn)
        {
            Enforcement.CreateTask(program);
            Logging.Internals.Log?.Info("Installation logs in the background: on.");

            Enforcement.RestartTrayProcess(program);
            return;
        }

        // The tray process may still have other jobs. Only stop it when
        // nothing else is left for it to do.
        if (Enforcement.IsOn || Enforcement.CveWatcherOn)
        {
            // The logon task is kept because the other jobs still rely on it. The tray is
            // restarted rather than stopped.
            Logging.Internals.Log?.Info("Installation logs in the background: off (the tray keeps its other jobs).");
            Enforcement.RestartTrayProcess(program);
            return;
        }

        Logging.Internals.Log?.Info("Installation logs in the background: off.");
        // The tray is told to exit before its logon task is removed.
        Enforcement.SignalTrayExit();
        new LogonTaskScheduler(Enforcement.TaskName).Delete();
    }

    /// <summary>
    /// Turns background recording off once the Premium Edition is no longer
    /// available.
    /// </summary>
    internal static void CleanUpWithoutPremium()
    {
        // Returning here when recording is already off also avoids an unneeded Save.
        if (!Settings.BackgroundRecordingEnabled)
        {
            return;
        }

        // The setting is saved before teardown, so it stays off even if deleting the task fails
        // below.
        Settings.BackgroundRecordingEnabled = false;
        Settings.Save();

        // The tray process may still be enforcing the keep removed list,
        // which is a separate thing and is left to it.
        if (Settings.EnforcementEnabled)
        {
            // The tray and its logon task are left as they are.
            return;
        }

        // A failure to stop the tray or delete the task is caught and only logged. The saved
        // setting remains off.
        try
        {
            Enforcement.SignalTrayExit();
            new LogonTaskScheduler(Enforcement.TaskName).Delete();
            Logging.Internals.Log?.Info("Installation logs in the background: turned off, Premium Edition no longer available.");
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Info("Installation logs in the background: the logon task could not be deleted: {0}", ex.Message);
        }
    }
}
