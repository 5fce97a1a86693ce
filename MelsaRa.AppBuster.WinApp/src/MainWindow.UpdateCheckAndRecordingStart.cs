/*
 * Drives the main window's update checks and installation recording. Update requests go to the
 * premium live update or fall back to the window's own version check, and one shared flag stops a
 * second offer from starting while one is awaited. Recording first enters a named gate shared
 * across processes. It then starts an InstallationRecorder on a worker thread and hands the
 * recorder, the process ids and a message to BeginSession. If any step fails, the recorder is
 * disposed and the gate is released.
 */
using MelsaRa.AppBuster.LibEngine.Recording;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Updates;
using MelsaRa.AppBuster.Security;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Properties;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

namespace MelsaRa.AppBuster.WinApp;

/// <summary>
/// Interaction logic for MainWindow.xaml 
/// </summary>
public partial class MainWindow : Window, IPremiumMainWindow, ISecurityMainWindow
{
    internal class NativeMethods
    {
        /// <summary>
        /// When passed as the window handle, 0xffff makes PostMessage deliver the message to every
        /// top-level window.
        /// </summary>
        public const int HWND_BROADCAST = 0xffff;

        [DllImport("user32", EntryPoint="PostMessage")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);
        /// <summary>
        /// Returns the same message id in every process that registers the same string.
        /// </summary>
        [DllImport("user32", EntryPoint="RegisterWindowMessage", CharSet=CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string message);
    }

    private async void menu_CheckForNewVersion(object sender, RoutedEventArgs e)
    {
        // The handler is async void, so this catch keeps a failed check from reaching the
        // dispatcher; the failure is only logged.
        try
        {
            await CheckForUpdatedVersionAndReportAsync();
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "Help > Check online for new version failed");
        }
    }

    /// <summary>
    /// Start page "Download the new version": offers an update known to the
    /// live update and reports the outcome of the check.
    /// </summary>
    private async Task CheckNowForNewVersionAsync()
    {
        // Shared with OfferLiveUpdateFromTrayAsync: a request made while an offer is awaited is
        // dropped, not queued.
        if (_liveUpdateCheckRunning)
            return;
        _liveUpdateCheckRunning = true;

        PremiumUpdateCheckResult status;
        try
        {
            status = await PremiumLiveUpdate.OfferKnownUpdateAsync();
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "About > download the new version failed");
            // A failed offer is logged but never reported to the user.
            return;
        }
        finally
        {
            // The flag is cleared whether the offer succeeded or threw, so a later request can run
            // again.
            _liveUpdateCheckRunning = false;
        }
        Internals.Log?.Info("About > download the new version (Contoso LiveUpdate): {0}", status);
        ReportLiveUpdateCheck(status, false);
    }

    /// <summary>
    /// Offers an update that was noticed by the tray's background check. When the
    /// live update is not started, the own version check reports instead.
    /// </summary>
    private async Task OfferLiveUpdateFromTrayAsync()
    {
        // This fallback does not touch _liveUpdateCheckRunning, so it is not blocked by a running
        // offer.
        if (!PremiumLiveUpdate.IsStarted)
        {
            await CheckForUpdatedVersionAndReportAsync();
            return;
        }

        if (_liveUpdateCheckRunning)
            return;
        _liveUpdateCheckRunning = true;

        PremiumUpdateCheckResult status;
        try
        {
            status = await PremiumLiveUpdate.OfferNoticedUpdateAsync();
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "Offering the update the tray noticed failed");
            return;
        }
        finally
        {
            _liveUpdateCheckRunning = false;
        }
        Internals.Log?.Info("Update noticed in the tray (Contoso LiveUpdate): {0}", status);
        ReportLiveUpdateCheck(status, PremiumLiveUpdate.AllUpdateNoticesSuppressed);
    }

    /// <summary>
    /// Records a detected setup process: follows it in a running session or
    /// starts a new one, unless another process already records.
    /// </summary>
    private async void RecordDetectedSetup(int processId, string name)
    {
        // A running session simply adds the new process to those it follows.
        if (_Recording is not null)
        {
            _Recording.Follow(processId);
            return;
        }
        // While a session is still starting, further detections are collected here. For example,
        // if setup 100 spawns 101 during startup, the list becomes {100, 101} and both ids go to
        // BeginSession.
        if (_PendingFollow != null)
        {
            _PendingFollow.Add(processId);
            return;
        }

        _RecordingGate = RecordingGate.TryEnter("Local\\IxlaRa.Recording");
        // A null gate means the named gate could not be entered, so the detection is only logged
        // and nothing is recorded here.
        if (_RecordingGate == null)
        {
            Internals.Log?.Info("Detected setup {0}: recorded by the tray process.", name);
            return;
        }

        var recorder = new InstallationRecorder();
        // This is set before the first await so that detections arriving while the recorder starts
        // land in the list instead of starting a second recording.
        _PendingFollow = new List<int> { processId };
        try
        {
            await Task.Run(recorder.Start);
            // Unless consent is already Yes, the setup name is passed as the last argument;
            // otherwise null is passed.
            bool needsConsent = AppConfig.UserSettings.RecordingConsent != RecordingConsent.Yes;
            BeginSession(recorder, name, _PendingFollow.ToArray(),
                string.Format(CultureInfo.CurrentCulture, Properties.Resources.Recording_Detected, name),
                false, needsConsent ? name : null);
        }
        catch (Exception ex)
        {
            Internals.Log?.Info("Recording of the detected setup {0} not started: {1}", name, ex.Message);
            recorder.Dispose();
            ReleaseRecordingGate();
        }
        finally
        {
            // The list is cleared on success and on failure, so later detections either follow
            // _Recording or start a fresh attempt.
            _PendingFollow = null;
        }
    }

    /// <summary>
    /// Starts a recording session and runs the chosen setup within it.
    /// </summary>
    private async void RecordInstallation(string setup)
    {
        MarkFeatureUsed(HintRecordInstall);
        // A setup chosen by the user is refused while a session is active or still starting,
        // whereas detected setups are merged in.
        if (_Recording is not null || _PendingFollow != null)
        {
            MessageBoxEx.Show(Properties.Resources.Recording_AlreadyRunning, Properties.Resources.Recording_Title, MessageBoxButton.OK, MessageBoxImage.Information, false);
            return;
        }

        _RecordingGate = RecordingGate.TryEnter("Local\\IxlaRa.Recording");
        if (_RecordingGate == null)
        {
            MessageBoxEx.Show(Properties.Resources.Recording_AlreadyRunning, Properties.Resources.Recording_Title, MessageBoxButton.OK, MessageBoxImage.Information, false);
            return;
        }

        var recorder = new InstallationRecorder();
        try
        {
            await Task.Run(recorder.Start);

            ProcessStartInfo startInfo;
            // An .msi file is handed to msiexec /i with its path quoted, so C:\x\a b.msi becomes
            // /i "C:\x\a b.msi".
            if (!setup.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            {
                // Other files are shell-executed from their own folder. GetDirectoryName yields
                // null for a root path, hence the empty fallback.
                startInfo = new ProcessStartInfo(setup)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(setup) ?? string.Empty
                };
            }
            else
            {
                startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/i \"" + setup + "\"")
                {
                    UseShellExecute = true
                };
            }

            using Process? process = Process.Start(startInfo);
            Internals.Log?.Info("Installation recording: started {0} (process {1}).", setup, process?.Id);
            // With shell execute, Process.Start can return null, and the session then starts with
            // no process ids.
            BeginSession(recorder, setup, process == null ? Array.Empty<int>() : new[] { process.Id },
                string.Format(CultureInfo.CurrentCulture, Properties.Resources.Recording_Started, Path.GetFileName(setup)),
                true, null);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 is the Win32 cancelled error, raised when the elevation prompt is declined; it
            // is logged without a message box.
            Internals.Log?.Info("Installation recording: the UAC prompt of {0} was declined.", setup);
            recorder.Dispose();
            ReleaseRecordingGate();
        }
        catch (Exception ex)
        {
            // Any other failure, such as a missing setup file, is logged with the full exception
            // and shown to the user.
            Internals.Log?.Error("Installation recording of {0} failed: {1}", setup, ex.ToString());
            recorder.Dispose();
            ReleaseRecordingGate();
            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Recording_StartFailed, ex.Message), Properties.Resources.Recording_Title, MessageBoxButton.OK, MessageBoxImage.Error, false);
        }
    }
}
