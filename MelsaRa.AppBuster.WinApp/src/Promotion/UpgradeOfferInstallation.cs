/*
 * Finds the executable of the newly installed edition and starts it. FindExecutable tries the
 * InstallLocation registry value first and the installed-product lookup second, and returns null
 * when neither folder holds the executable. Start routes through UnelevatedProcessLauncher only
 * when this process is elevated.
 */
using System;
using System.Diagnostics;
using System.IO;

using Microsoft.Win32;

using MelsaRa.AppBuster.WinApp.Configuration;

namespace MelsaRa.AppBuster.WinApp.Promotion;

/// <summary>
/// Locates and starts a newly installed edition after an upgrade offer.
/// </summary>
internal static class UpgradeOfferInstallation
{
    public const string ExecutableName = "FennoTo.exe";

    public static string DisplayName
    {
        get { return "ALRITRA AppBuster Premium"; }
    }

    public const string InstallKey = @"SOFTWARE\ALRITRA\ALRITRA AppBuster Premium";
    public const string LogFileName = "FennoTo_Install.log";

    /// <summary>
    /// Resolves the new edition from the InstallLocation under its HKLM install key,
    /// with an Add/Remove Programs discovery as fallback.
    /// </summary>
    public static string FindExecutable()
    {
        // The second lookup runs only when the first yields null; its Item2 is treated as the
        // install folder.
        return
            ExecutableIn(ReadInstallLocation()) ??
            ExecutableIn(AppConfig.GetProductInstalled(DisplayName).Item2);
    }

    internal static string ExecutableIn(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        try
        {
            // Spaces and then quotes around the folder are removed before the executable name is
            // appended; any exception makes the candidate count as absent.
            var candidate = Path.Combine(folder.Trim().Trim('"'), ExecutableName);
            return File.Exists(candidate) ? candidate : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Starts the edition in the logged-on user's desktop session even when this process runs
    /// elevated, falling back to a plain start when the shell path is unavailable.
    /// </summary>
    public static void Start(string executable)
    {
        // A non-elevated process, or a false result from the shell path, falls back to a plain
        // shell start.
        if (UnelevatedProcessLauncher.IsCurrentProcessElevated() &&
            UnelevatedProcessLauncher.LaunchAsDesktopUser(executable, string.Empty))
        {
            return;
        }

        Process.Start(new ProcessStartInfo { FileName = executable, UseShellExecute = true });
    }

    private static string ReadInstallLocation()
    {
        try
        {
            // The 64-bit view is opened explicitly, so the same key is read whatever the process
            // bitness; a missing key or non-string value gives null.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(InstallKey);
            return key?.GetValue("InstallLocation") as string;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
