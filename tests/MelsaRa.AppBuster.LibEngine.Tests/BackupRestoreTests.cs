/*
 * Checks that a removal backup copies a program's files, that they can be restored, and the checks
 * that refuse a restore. Backup builds a small program folder, saves it through RemovalBackup into
 * a RemovalBackupStore and returns the entry. NoKeys answers that no registry key exists and
 * throws on export or import.
 */
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Undo;

namespace MelsaRa.AppBuster.LibEngine.Tests;

public sealed class BackupRestoreTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance, removed in Dispose only if a test created it.
    /// </summary>
    private readonly string _Dir = Path.Combine(Path.GetTempPath(), "undo-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_Dir))
            Directory.Delete(_Dir, true);
    }

    private sealed class NoKeys : IBackupRegistry
    {
        public bool KeyExists(RegistryKeyRef key) => false;
        public void Export(RegistryKeyRef key, string file) => throw new InvalidOperationException("no registry");
        public void Import(string file, RegistryKeyRef key) => throw new InvalidOperationException("no registry");
    }

    /// <summary>
    /// The tool.exe file holds 3 bytes and data.txt holds 4, for a total of 7. The installed
    /// delegate reports a version for an app name, or null if it is not installed.
    /// </summary>
    private (RemovalBackupStore store, RemovalBackupStore.Entry entry, string program) Backup(Func<string, string?>? installed = null)
    {
        string program = Path.Combine(_Dir, "Program", "Tool");
        Directory.CreateDirectory(Path.Combine(program, "sub"));
        File.WriteAllText(Path.Combine(program, "tool.exe"), "exe");
        File.WriteAllText(Path.Combine(program, "sub", "data.txt"), "data");
        var store = new RemovalBackupStore(Path.Combine(_Dir, "Backups"), false, new NoKeys(), installed);
        // Current is static, so it is cleared before the backup is taken.
        RemovalBackup.Current = null;
        var backup = new RemovalBackup(store, store);
        RemovalBackupStore.Entry entry = backup.Save("Tool", "2.0", "Pub", RemovalKind.ExeProgram, false, [program], []);
        return (store, entry, program);
    }

    [Fact]
    public void BackupOfAFolderIsRestoredAfterRemoval()
    {
        var (store, entry, program) = Backup();
        // Removing the program folder leaves no existing files for the restore check to report.
        Directory.Delete(program, true);

        RemovalBackupStore.Entry listed = Assert.Single(store.ListForDisplay());
        Assert.Equal("ExeProgram", listed.Manifest.Kind);
        Assert.Equal(7, listed.Manifest.TotalBytes);
        Assert.False(store.Check(listed).HasConflicts);
        store.Restore(listed, proceedWithConflicts: false);

        Assert.Equal("exe", File.ReadAllText(Path.Combine(program, "tool.exe")));
        Assert.Equal("data", File.ReadAllText(Path.Combine(program, "sub", "data.txt")));
        // A successful restore stamps RestoredUtc on the stored manifest.
        Assert.NotNull(Assert.Single(store.List()).Manifest.RestoredUtc);
    }

    [Fact]
    public void RestoreIsRefusedWhenItsCheckFails()
    {
        // The lookup reports Tool as installed again in version 2.1, and the program folder still
        // exists, so both of its files are reported as conflicts.
        var (store, entry, program) = Backup(app => app == "Tool" ? "2.1" : null);

        // The program exists again: conflicts refuse unless confirmed.
        RestoreCheck check = store.Check(entry);
        Assert.True(check.InstalledAgain);
        Assert.Equal("2.1", check.InstalledVersion);
        Assert.Equal(2, check.ExistingFiles.Count);
        Assert.Equal(RestoreRefusal.Conflicts,
            Assert.Throws<RestoreRefusedException>(() => store.Restore(entry, false)).Reason);

        // A changed backup file is refused even when conflicts were confirmed, and nothing is written.
        File.WriteAllText(Path.Combine(program, "tool.exe"), "new");
        // Overwrites the stored copy of the first backed-up file. Even with conflicts confirmed,
        // the restore is refused as Tampered, and tool.exe keeps "new".
        File.WriteAllText(Path.Combine(entry.Folder, entry.Manifest.Files[0].Stored), "evil");
        Assert.Equal(RestoreRefusal.Tampered,
            Assert.Throws<RestoreRefusedException>(() => store.Restore(entry, true)).Reason);
        Assert.Equal("new", File.ReadAllText(Path.Combine(program, "tool.exe")));

        // After the entry is deleted, a restore of it is refused as NotFound.
        store.Delete(entry);
        Assert.Equal(RestoreRefusal.NotFound,
            Assert.Throws<RestoreRefusedException>(() => store.Restore(entry, true)).Reason);
        Assert.Empty(store.List());
    }

    [Fact]
    public void BackupBeforeRemovalLeavesOutAFolderThatMayNotBeDeleted()
    {
        var (store, _, program) = Backup();
        var backup = new RemovalBackup(store, store);
        AppPackage App(string location) => new()
        {
            DisplayName = "Tool", Fullname = "HKCU\\Tool", ComponentType = ComponentType.DesktopApp,
            InstalledLocation = location, UninstallString = "uninstall.exe", IsInstalledForCurrentUser = true
        };

        // The program folder yields its 2 files, while a user profile folder given as the install
        // location yields none.
        Assert.Equal(2, backup.SaveBefore(App(program)).Manifest.Files.Count);
        Assert.Empty(backup.SaveBefore(App(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))).Manifest.Files);
    }
}
