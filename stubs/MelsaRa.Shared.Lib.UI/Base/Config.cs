// Stand-in for the maker's library MelsaRa.Shared.Lib.Base (config): the running product's version and path.
using System.Diagnostics;
using System.Reflection;

namespace MelsaRa.Shared.Lib.Base.Config;

public static class Product
{
    private static Version Version =>
        (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version ?? new Version(0, 0, 0, 0);

    public static string VersionString => Version.ToString();

    public static string VersionWithoutRevision => new Version(Version.Major, Version.Minor, Math.Max(Version.Build, 0)).ToString();

    public static string ExecutablePath => Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
}
