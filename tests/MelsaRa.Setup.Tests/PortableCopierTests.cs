/*
 * Runs PortableCopier against a temporary folder. Each test writes source files and builds a
 * copier with fixed settings and a drive folder, then calls Copy, Commit or Cleanup. Copy leaves
 * the installed files untouched. Commit swaps in the new files, removes files no longer listed,
 * keeps a user Data folder, lists the files in App.portable and removes the staging folder. After
 * a cancelled copy, Cleanup removes the target folder that run created.
 */
using MelsaRa.Setup;

namespace MelsaRa.Setup.Tests;

// Copy and Commit run on any system; Verify reads back unbuffered through kernel32 and runs on Windows only.
public sealed class PortableCopierTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temporary folder,
    /// which Dispose deletes recursively.
    /// </summary>
    private readonly string _Dir = Directory.CreateTempSubdirectory("setup-tests").FullName;

    public void Dispose() => Directory.Delete(_Dir, true);

    private sealed class NoProgress : IProgress<PortableProgress>
    {
        public void Report(PortableProgress value) { }
    }

    /// <summary>
    /// Each call builds a new copier over the same source and drive folders. Only the file list
    /// changes, and the version is always 2.0, so replacing files does not depend on a version
    /// change.
    /// </summary>
    private PortableCopier Copier(params string[] files)
    {
        var settings = new PortableSettings { FolderName = "App", BaseName = "App", SourceFolder = Path.Combine(_Dir, "src"), Files = files };
        return new PortableCopier(settings, Path.Combine(_Dir, "drive"), null) { Version = "2.0" };
    }

    private void Source(string name, string text)
    {
        var path = Path.Combine(_Dir, "src", name);
        // Creates the source folder the first time a file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    [Fact]
    public void CopyAndCommit_ReplacesTheOldVersion_RemovesFilesItNoLongerShips_KeepsData()
    {
        Source("App.exe", "v1");
        Source("old.dll", "old");
        var first = Copier("App.exe", "old.dll");
        first.Copy(new NoProgress(), 1, CancellationToken.None);
        first.Commit();
        var target = first.TargetFolder;
        // User data written after the first commit, which the second commit must leave in place.
        Directory.CreateDirectory(Path.Combine(target, "Data"));
        File.WriteAllText(Path.Combine(target, "Data", "settings.ini"), "user");

        Source("App.exe", "v2");
        var second = Copier("App.exe");
        second.Copy(new NoProgress(), 1, CancellationToken.None);
        // After Copy alone, the installed file is still the old one.
        Assert.Equal("v1", File.ReadAllText(Path.Combine(target, "App.exe")));
        second.Commit();

        Assert.Equal("v2", File.ReadAllText(Path.Combine(target, "App.exe")));
        Assert.False(File.Exists(Path.Combine(target, "old.dll")));
        Assert.Equal("user", File.ReadAllText(Path.Combine(target, "Data", "settings.ini")));
        Assert.Contains("App.exe", File.ReadAllLines(Path.Combine(target, "App.portable")));
        Assert.False(Directory.Exists(Path.Combine(target, ".setup-new")));
    }

    [Fact]
    public void Cleanup_AfterCancelledCopy_RemovesTheFolderThisRunCreated()
    {
        Source("App.exe", "v1");
        var copier = Copier("App.exe");
        using var cancel = new CancellationTokenSource();
        // The token is cancelled before Copy starts, so Copy is expected to throw at once.
        cancel.Cancel();
        Assert.Throws<OperationCanceledException>(() => copier.Copy(new NoProgress(), 1, cancel.Token));
        copier.Cleanup();
        Assert.False(Directory.Exists(copier.TargetFolder));
    }
}
