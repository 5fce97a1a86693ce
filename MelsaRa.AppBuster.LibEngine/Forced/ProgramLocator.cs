using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Uninstall;

namespace MelsaRa.AppBuster.LibEngine.Forced;

public enum ProgramLocationKind
{
    ///<summary>The file belongs to no app and no program folder.</summary>
    Unknown,
    ///<summary>The file lies in a listed app's folder.</summary>
    App,
    ///<summary>The file is part of Windows.</summary>
    NotApp,
    ///<summary>The file lies in a program folder that no listed app owns: left behind.</summary>
    FolderLeft,
    ///<summary>An installer or a program outside all program folders, such as a downloaded setup.</summary>
    Package,
}

///<summary>An app with the folders its files lie in; Tag is handed back with the result.</summary>
public sealed record LocatableApp(object Tag, IReadOnlyList<string> Locations);

public sealed class ProgramLocation
{
    public ProgramLocationKind Kind { get; init; }
    public LocatableApp? App { get; init; }
    public string? Executable { get; init; }
    public string? Folder { get; init; }
}

///<summary>Tells which app a file belongs to, from where it lies.</summary>
public static class ProgramLocator
{
    ///<summary>The folders of an app: its install folder and the folder of its uninstaller (unless that is Windows').</summary>
    public static IReadOnlyList<string> LocationsOf(AppPackage app)
    {
        var locations = new List<string>();
        if (!string.IsNullOrWhiteSpace(app.InstalledLocation))
            locations.Add(app.InstalledLocation.Trim().Trim('"'));
        if (!string.IsNullOrWhiteSpace(app.UninstallString) && UninstallCommand.Parse(app.UninstallString) is { } command
            && Path.IsPathFullyQualified(command.FileName) && Path.GetDirectoryName(command.FileName) is { Length: > 0 } folder
            && !IsBelowAny(folder, [Environment.GetFolderPath(Environment.SpecialFolder.Windows)])
            && !locations.Any(l => ForcedSafety.IsSameOrBelow(folder, l)))
            locations.Add(folder);
        return locations;
    }

    public static ProgramLocation Locate(string file, IReadOnlyList<LocatableApp> apps)
        => Locate(file, apps, Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            [Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
             Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")]);

    internal static ProgramLocation Locate(string file, IReadOnlyList<LocatableApp> apps, string windowsFolder, IReadOnlyList<string> programRoots)
    {
        // The deepest matching location wins, so an app inside another app's folder is found as itself.
        var owner = apps.SelectMany(app => app.Locations.Where(l => l.Length > 0 && ForcedSafety.IsSameOrBelow(file, l)).Select(l => (app, l)))
            .OrderByDescending(match => match.l.Length).FirstOrDefault();
        if (owner.app is not null)
            return new ProgramLocation { Kind = ProgramLocationKind.App, App = owner.app, Executable = file, Folder = owner.l };
        if (IsBelowAny(file, [windowsFolder]))
            return new ProgramLocation { Kind = ProgramLocationKind.NotApp, Executable = file };
        foreach (string root in programRoots.Where(r => r.Length > 0))
        {
            if (!ForcedSafety.IsSameOrBelow(file, root))
                continue;
            // The program's own folder is the first one below the root.
            string relative = Path.GetRelativePath(root, Path.GetDirectoryName(file)!);
            string first = relative.Split(Path.DirectorySeparatorChar, '\\')[0];
            if (relative == "." || first.Length == 0)
                break;
            return new ProgramLocation { Kind = ProgramLocationKind.FolderLeft, Executable = file, Folder = Path.Combine(root, first) };
        }
        return file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
            ? new ProgramLocation { Kind = ProgramLocationKind.Package, Executable = file }
            : new ProgramLocation { Kind = ProgramLocationKind.Unknown, Executable = file };
    }

    private static bool IsBelowAny(string path, IEnumerable<string> folders) => folders.Any(f => f.Length > 0 && ForcedSafety.IsSameOrBelow(path, f));
}
