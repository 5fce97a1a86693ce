/*
 * Checks ForcedSearch against a temporary folder standing in for program folders and Start menu
 * shortcuts. Sources supplies those folders and an uninstall entry list, and its DeleteKey removes
 * matching entries from that list. Search returns findings or a problem code, and Remove deletes
 * the chosen findings by id.
 */
using MelsaRa.AppBuster.LibEngine.Forced;
using MelsaRa.AppBuster.LibEngine.Undo;

namespace MelsaRa.AppBuster.LibEngine.Tests;

public sealed class ForcedSearchTests : IDisposable
{
    private readonly string _Root = Directory.CreateTempSubdirectory("forced").FullName;

    private sealed class Sources(string root, List<ForcedUninstallEntry> entries) : IForcedSources
    {
        public IReadOnlyList<ForcedUninstallEntry> UninstallEntries() => entries;
        public IReadOnlyList<string> ProgramRoots() => [Path.Combine(root, "Programs")];
        public IReadOnlyList<string> ShortcutFolders() => [Path.Combine(root, "StartMenu")];
        /// <summary>
        /// Treats the Programs folder and anything below it as program files.
        /// </summary>
        public bool ContainsProgramFiles(string path) => ForcedSafety.IsSameOrBelow(Path.Combine(root, "Programs"), path);
        public void DeleteKey(RegistryKeyRef key) => entries.RemoveAll(e => e.Key == key);
    }

    public void Dispose() => Directory.Delete(_Root, true);

    [Fact]
    public void FindsLeftoverFolderAndShortcutAndRemovesThem()
    {
        string folder = Directory.CreateDirectory(Path.Combine(_Root, "Programs", "Acme Tool")).FullName;
        File.WriteAllText(Path.Combine(folder, "tool.exe"), "x");
        string other = Directory.CreateDirectory(Path.Combine(_Root, "Programs", "Other")).FullName;
        Directory.CreateDirectory(Path.Combine(_Root, "StartMenu"));
        string shortcut = Path.Combine(_Root, "StartMenu", "Acme Tool.lnk");
        File.WriteAllText(shortcut, "x");
        var sources = new Sources(_Root, []);

        ForcedSearchResult result = ForcedSearch.Search(ForcedQuery.ForName("Acme Tool"), sources);
        Assert.Equal(ForcedQueryProblem.None, result.Problem);
        // The folder and the shortcut named Acme Tool are preselected, in that order, while the
        // Other folder is not.
        Assert.Equal([folder, shortcut], result.Findings.Where(f => f.IsPreselected).Select(f => f.Target));

        // Adds the id Folder:gone, which no finding has, to the chosen ids. It is reported as
        // skipped while the two real findings are removed.
        ForcedRemovalResult removal = ForcedSearch.Remove(result.Query, result.Findings.Select(f => f.Id).Append("Folder:gone").ToList(), sources);
        Assert.Equal(2, removal.Removed.Count);
        Assert.Equal(["Folder:gone"], removal.Skipped);
        Assert.False(Directory.Exists(folder) || File.Exists(shortcut));
        Assert.True(Directory.Exists(other));
    }

    [Fact]
    public void RefusesShortGeneralAndProtectedQueries()
    {
        var sources = new Sources(_Root, []);
        Directory.CreateDirectory(Path.Combine(_Root, "Programs"));
        // Ac is too short, windows is too general, the Programs root itself is protected, and a
        // missing folder is not found.
        Assert.Equal(ForcedQueryProblem.NameTooShort, ForcedSearch.Search(ForcedQuery.ForName("Ac"), sources).Problem);
        Assert.Equal(ForcedQueryProblem.NameTooGeneral, ForcedSearch.Search(ForcedQuery.ForName("windows"), sources).Problem);
        Assert.Equal(ForcedQueryProblem.FolderProtected, ForcedSearch.Search(ForcedQuery.ForFolder(Path.Combine(_Root, "Programs")), sources).Problem);
        Assert.Equal(ForcedQueryProblem.FolderNotFound, ForcedSearch.Search(ForcedQuery.ForFolder(Path.Combine(_Root, "None")), sources).Problem);
    }
}
