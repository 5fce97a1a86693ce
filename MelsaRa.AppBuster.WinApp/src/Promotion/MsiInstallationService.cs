/*
 * Runs msiexec silently on a package and turns the run into progress reports and a result.
 * InstallAsync starts the process and elevates it through the shell when the caller is not an
 * administrator. It polls the process every 250 ms and maps the exit code with the two static
 * helpers. CancelInstallation kills that same process through the shared _msiProcess field, so it
 * only acts while an install is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.AppBuster.WinApp.Promotion;

public sealed class MsiInstallationService
{
    private const int MsiExitSuccess = 0;
    private const int MsiExitRebootInitiated = 1641;
    private const int MsiExitRebootRequired = 3010;

    /// <summary>
    /// Set only between a successful start and the finally block of InstallAsync; null means no
    /// install is running.
    /// </summary>
    private Process? _msiProcess;

    /// <summary>
    /// Installs the MSI package silently with msiexec and writes a verbose log next to the package.
    /// Progress is estimated from the elapsed time until msiexec exits.
    /// </summary>
    public async Task<MsiInstallResult> InstallAsync(string msiFilePath, IProgress<MsiInstallProgress> progress, CancellationToken cancellationToken, string logFileName)
    {
        if (!File.Exists(msiFilePath))
        {
            throw new FileNotFoundException("MSI file not found.", msiFilePath);
        }

        cancellationToken.ThrowIfCancellationRequested();

        var logDirectory = Path.GetDirectoryName(msiFilePath);
        // A path without a directory part, such as a bare file name, gives an empty directory, so
        // the log goes to the temp folder instead.
        var logFilePath = Path.Combine(string.IsNullOrEmpty(logDirectory) ? Path.GetTempPath() : logDirectory, logFileName);

        var startInfo = new ProcessStartInfo
        {
            FileName = SystemTools.Path("msiexec.exe"),
            Arguments = $"/i \"{msiFilePath}\" /qn /norestart /l*v \"{logFilePath}\"",
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Without administrator rights, the shell must launch msiexec with the runas verb so the
        // UAC prompt can elevate it; shell execution ignores CreateNoWindow, hence the hidden
        // window style.
        if (!UserRole.IsAdministrator)
        {
            startInfo.UseShellExecute = true;
            startInfo.Verb = "runas";
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
        }

        _msiProcess = Process.Start(startInfo);
        if (_msiProcess is null)
        {
            throw new InvalidOperationException("Failed to start msiexec process.");
        }

        try
        {
            var lastPercent = 0;
            var startTime = DateTime.UtcNow;

            while (!_msiProcess.HasExited)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var elapsedSeconds = (DateTime.UtcNow - startTime).TotalSeconds;
                // Time-based estimate where 30 seconds map to 100 percent, capped at 95 until
                // msiexec exits: 15 s reports 50, and anything past 28.5 s stays at 95. Only rises
                // are reported.
                var percent = Math.Min(95, (int)(elapsedSeconds / 30d * 100d));
                if (percent > lastPercent)
                {
                    lastPercent = percent;
                    progress.Report(new MsiInstallProgress { PercentComplete = percent });
                }

                // A cancellation during the delay throws TaskCanceledException, which the
                // OperationCanceledException handler below also catches.
                await Task.Delay(250, cancellationToken);
            }

            var exitCode = _msiProcess.ExitCode;
            bool success = IsSuccessExitCode(exitCode);
            // The final 100 is reported only on success; a failed run leaves the last estimate as
            // it was.
            if (success)
            {
                progress.Report(new MsiInstallProgress { PercentComplete = 100 });
            }

            return new MsiInstallResult
            {
                Success = success,
                ExitCode = exitCode,
                RebootRequired = IsRebootExitCode(exitCode),
                LogFilePath = logFilePath
            };
        }
        catch (OperationCanceledException)
        {
            CancelInstallation();
            throw;
        }
        finally
        {
            _msiProcess.Dispose();
            _msiProcess = null;
        }
    }

    /// <summary>
    /// Returns true when the given exit code represents a successful installation
    /// (success, reboot initiated by the installer, or reboot required).
    /// </summary>
    internal static bool IsSuccessExitCode(int exitCode)
    {
        return exitCode is MsiExitSuccess
            or MsiExitRebootInitiated
            or MsiExitRebootRequired;
    }

    /// <summary>
    /// Returns true when the given exit code indicates that the system has been restarted
    /// or requires a restart to complete the installation.
    /// </summary>
    internal static bool IsRebootExitCode(int exitCode)
    {
        return exitCode is MsiExitRebootInitiated
            or MsiExitRebootRequired;
    }

    public void CancelInstallation()
    {
        try
        {
            if (_msiProcess is { HasExited: false })
            {
                _msiProcess.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // Best-effort cancellation
        }
    }
}
