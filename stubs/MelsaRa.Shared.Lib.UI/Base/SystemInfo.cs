// Stand-in for the maker's library MelsaRa.Shared.Lib.Base (system information): the Windows edition and version read from the registry.
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Base.SystemInfo;

public static class SystemInfo
{
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    public static string ProductName => Read("ProductName") as string ?? RuntimeInformation.OSDescription;
    public static string ReleaseId => Read("DisplayVersion") as string ?? Read("ReleaseId") as string ?? string.Empty;
    public static int Major => Environment.OSVersion.Version.Major;
    public static int Minor => Environment.OSVersion.Version.Minor;
    public static int Build => Environment.OSVersion.Version.Build;
    public static int UBR => Read("UBR") is int ubr ? ubr : 0;
    public static string OSBuildText => UBR > 0 ? $"{Build}.{UBR}" : Build.ToString();

    /// <summary>The name Windows gives its release (DisplayVersion), or the build lab when it has none.</summary>
    public static string Codename => Read("DisplayVersion") as string ?? Read("BuildLab") as string ?? string.Empty;

    public static string SystemTypeText =>
        (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + ", " + RuntimeInformation.OSArchitecture;

    private static object? Read(string name)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey);
            return key?.GetValue(name);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
