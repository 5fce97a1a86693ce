using MelsaRa.AppBuster.LibEngine.App;

namespace MelsaRa.AppBuster.LibEngine.Recording;

///<summary>Finds the installation log of a program: the log that recorded the creation of the program's uninstall entry.</summary>
public static class InstallationLogMatcher
{
    ///<summary>The name of the program's uninstall key (the last part of its full name); empty for a package without one.</summary>
    public static string IdentityOf(AppPackage app)
    {
        if (!app.IsDesktopApp)
            return string.Empty;
        int slash = app.Fullname.LastIndexOf('\\');
        return slash < 0 ? string.Empty : app.Fullname[(slash + 1)..];
    }

    public static bool Matches(InstallationLog log, string identity)
        => identity.Length > 0 && log.Entries.Any(e => e.Kind == LogEntryKind.UninstallEntry && e.Action == LogAction.Created
            && e.Path.EndsWith("\\" + identity, StringComparison.OrdinalIgnoreCase));

    ///<summary>The most recent matching log, or null.</summary>
    public static InstallationLog? NewestFor(IEnumerable<InstallationLog> logs, string identity)
        => logs.Where(l => Matches(l, identity)).OrderByDescending(l => l.StartedUtc).FirstOrDefault();
}
