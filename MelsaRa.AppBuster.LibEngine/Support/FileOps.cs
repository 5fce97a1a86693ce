using MelsaRa.AppBuster.LibEngine.Forced;

namespace MelsaRa.AppBuster.LibEngine.Support;

public static class FileOps
{
    private static readonly Environment.SpecialFolder[] Protected =
    [
        Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.SystemX86,
        Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
        Environment.SpecialFolder.CommonProgramFiles, Environment.SpecialFolder.CommonProgramFilesX86,
        Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.UserProfile,
        Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
        Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.StartMenu,
        Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms,
    ];

    ///<summary>
    /// True when the folder may be deleted as a whole: a full path that is no drive root and holds
    /// none of the system's and the user's own folders (Windows, Program Files, the profile...).
    ///</summary>
    public static bool IsSafeDeletionTarget(string? path)
        => IsSafeDeletionTarget(path, Protected.Select(Environment.GetFolderPath).Where(f => f.Length > 0));

    internal static bool IsSafeDeletionTarget(string? path, IEnumerable<string> protectedFolders)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            return false;
        string full = Path.GetFullPath(path);
        if (Path.GetPathRoot(full)!.TrimEnd('\\', '/').Length >= full.TrimEnd('\\', '/').Length)
            return false;
        return !protectedFolders.Any(folder => ForcedSafety.IsSameOrBelow(folder, full));
    }
}
