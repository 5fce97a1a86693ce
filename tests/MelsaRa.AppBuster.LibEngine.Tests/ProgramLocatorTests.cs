/*
 * Checks two things on path strings under the temp folder, which the tests never create.
 * ProgramLocator.Locate classifies a file against the installed apps with their folders, the
 * Windows folder and the program roots. FileOps.IsSafeDeletionTarget decides whether a folder may
 * be deleted as a whole, given the protected folders.
 */
using MelsaRa.AppBuster.LibEngine.Forced;
using MelsaRa.AppBuster.LibEngine.Support;

namespace MelsaRa.AppBuster.LibEngine.Tests;

public sealed class ProgramLocatorTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "locator");
    private static readonly string Windows = Path.Combine(Root, "Windows");
    private static readonly string Programs = Path.Combine(Root, "Programs");

    /// <summary>
    /// Locate fixes the Windows folder and a single program root, so each case varies only the file
    /// and the apps.
    /// </summary>
    private static ProgramLocation Locate(string file, params LocatableApp[] apps)
        => ProgramLocator.Locate(file, apps, Windows, [Programs]);

    [Fact]
    public void FileIsPlacedInTheDeepestAppThenWindowsThenALeftFolderThenAsASetup()
    {
        var suite = new LocatableApp("suite", [Path.Combine(Programs, "Acme")]);
        var tool = new LocatableApp("tool", [Path.Combine(Programs, "Acme", "Tool")]);

        // The file lies under both suite's and tool's folders; the deepest match, tool, must win.
        ProgramLocation inTool = Locate(Path.Combine(Programs, "Acme", "Tool", "tool.exe"), suite, tool);
        Assert.Equal(ProgramLocationKind.App, inTool.Kind);
        Assert.Same(tool, inTool.App);

        // A file under the Windows folder is NotApp even though an app is passed in.
        Assert.Equal(ProgramLocationKind.NotApp, Locate(Path.Combine(Windows, "System32", "notepad.exe"), suite).Kind);

        // A file under a program root but in no app's folder is FolderLeft. Folder names the first
        // level below the root (Gone), not the file's own bin folder.
        ProgramLocation left = Locate(Path.Combine(Programs, "Gone", "bin", "gone.exe"), suite);
        Assert.Equal(ProgramLocationKind.FolderLeft, left.Kind);
        Assert.Equal(Path.Combine(Programs, "Gone"), left.Folder);

        // Outside every known folder, a setup-like file name gives Package and any other file
        // gives Unknown.
        Assert.Equal(ProgramLocationKind.Package, Locate(Path.Combine(Root, "Downloads", "setup.exe")).Kind);
        Assert.Equal(ProgramLocationKind.Unknown, Locate(Path.Combine(Root, "Downloads", "readme.txt")).Kind);
    }

    [Fact]
    public void OnlyAFolderHoldingNoProtectedFolderIsASafeDeletionTarget()
    {
        // A folder below a protected one may go. The protected folder itself, a parent holding
        // one, a drive root and a relative path may not.
        Assert.True(FileOps.IsSafeDeletionTarget(Path.Combine(Programs, "Acme"), [Programs, Windows]));
        Assert.False(FileOps.IsSafeDeletionTarget(Programs, [Programs, Windows]));
        Assert.False(FileOps.IsSafeDeletionTarget(Root, [Programs, Windows]));
        Assert.False(FileOps.IsSafeDeletionTarget(Path.GetPathRoot(Root), []));
        Assert.False(FileOps.IsSafeDeletionTarget("relative", []));
    }
}
