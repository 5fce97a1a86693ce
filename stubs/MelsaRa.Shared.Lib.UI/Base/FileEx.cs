// Stand-in for the maker's library MelsaRa.Shared.Lib.Base (file helpers): path joining, file name cleaning, files written under a lock.
using System.IO;

namespace MelsaRa.Shared.Lib.Base.FileEx;

public static class FileOps
{
    /// <summary>Joins two path parts with exactly one separator between them, whatever separators the parts carry.</summary>
    public static string PathCombine(string first, string second)
    {
        char[] separators = ['\\', '/'];
        if (string.IsNullOrEmpty(first)) return second;
        if (string.IsNullOrEmpty(second)) return first;
        return first.TrimEnd(separators) + Path.DirectorySeparatorChar + second.TrimStart(separators);
    }
}

public static class PathEx
{
    /// <summary>Replaces every character that a file name may not hold with <paramref name="replacement"/>.</summary>
    public static string SanitizeFilename(string name, string replacement)
    {
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars()) { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
        var result = new System.Text.StringBuilder();
        foreach (char c in name)
        {
            if (invalid.Contains(c) || char.IsControl(c)) result.Append(replacement);
            else result.Append(c);
        }
        return result.ToString().Trim();
    }
}

public static class LockedFile
{
    /// <summary>Creates (or empties) a file for writing that no other process may open until it is closed.</summary>
    public static FileStream CreateTextFile(string path)
    {
        string? folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
    }
}
