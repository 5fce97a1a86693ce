/*
 * Exercises installation recording end to end. An InstallationRecorder is started over temporary
 * folders and files are then created in them. A RecordingSession finishes the recording, raises
 * Finished with the resulting InstallationLog and, unless held back, saves it to an
 * InstallationLogStore. Each test works in its own GUID-named temp folder, which Dispose removes.
 * Further tests cover setup-name detection and how InstallationLogMatcher ties a program's
 * uninstall identity to the newest log that created it.
 */
using MelsaRa.AppBuster.LibEngine.Recording;

namespace MelsaRa.AppBuster.LibEngine.Tests;

public sealed class InstallationLogTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a folder of its own that
    /// nothing else writes to.
    /// </summary>
    private readonly string _Dir = Path.Combine(Path.GetTempPath(), "rec-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The theory and the matcher test create nothing on disk, so the folder may be absent, and
        // Directory.Delete would throw on a missing folder.
        if (Directory.Exists(_Dir))
            Directory.Delete(_Dir, true);
    }

    [Fact]
    public void InstallationIsRecordedStoredAndListed()
    {
        string programs = Path.Combine(_Dir, "Programs");
        string menu = Path.Combine(_Dir, "Menu");
        // Existing is made before Start, and the assertions below expect no entry for it: only
        // what appears after Start is logged.
        Directory.CreateDirectory(Path.Combine(programs, "Existing"));
        Directory.CreateDirectory(menu);
        var store = new InstallationLogStore(Path.Combine(_Dir, "Logs"));
        // With registry: false the log is expected to hold only folder and shortcut entries from
        // the two listed folders.
        var recorder = new InstallationRecorder([programs, menu], registry: false);
        recorder.Start();

        // Three files are created: two under NewApp (one in its bin subfolder) and one .lnk in the
        // menu folder. The log folds the first two into one Folder entry with Files = 2, while
        // FileCount still counts all 3.
        Directory.CreateDirectory(Path.Combine(programs, "NewApp", "bin"));
        File.WriteAllText(Path.Combine(programs, "NewApp", "app.exe"), "x");
        File.WriteAllText(Path.Combine(programs, "NewApp", "bin", "lib.dll"), "y");
        File.WriteAllText(Path.Combine(menu, "NewApp.lnk"), "z");

        // The setup process (this one's id is reused as a stand-in that never ends) is finished by hand.
        using var session = new RecordingSession(recorder, store, "NewAppSetup.exe", [Environment.ProcessId]);
        InstallationLog? finished = null;
        session.Finished += log => finished = log;
        // The second Finish must not store a second log; Assert.Single on the store's list checks
        // that.
        session.Finish();
        session.Finish();

        Assert.NotNull(finished);
        Assert.True(session.IsStored);
        // Truncated is set because Finish ran while a listed process was still alive.
        Assert.True(finished!.Truncated);
        InstallationLog stored = Assert.Single(store.List());
        // ProgramName is the setup file name without its extension: NewAppSetup.exe gives
        // NewAppSetup.
        Assert.Equal("NewAppSetup", stored.ProgramName);
        Assert.Equal(3, stored.FileCount);
        // Ordering by Kind makes the check independent of recording order; it expects Folder to
        // sort before Shortcut.
        Assert.Collection(stored.Entries.OrderBy(e => e.Kind),
            e => { Assert.Equal(LogEntryKind.Folder, e.Kind); Assert.Equal(2, e.Files); Assert.EndsWith("NewApp", e.Path); },
            e => Assert.Equal(LogEntryKind.Shortcut, e.Kind));

        // Delete takes the log's Name, and the empty list afterwards shows the saved log is gone.
        store.Delete(stored.Name);
        Assert.Empty(store.List());
    }

    [Fact]
    public void SessionHeldForQuestionIsNotStoredUntilAsked()
    {
        var store = new InstallationLogStore(Path.Combine(_Dir, "Logs"));
        string programs = Path.Combine(_Dir, "Programs");
        Directory.CreateDirectory(programs);
        var recorder = new InstallationRecorder([programs], registry: false);
        recorder.Start();
        File.WriteAllText(Path.Combine(programs, "tool.exe"), "x");

        // With StoreOnFinish false, Finish still raises Finished but saves nothing, so the caller
        // decides and then calls Store with the log it received.
        using var session = new RecordingSession(recorder, store, "setup.exe", []) { StoreOnFinish = false };
        InstallationLog? finished = null;
        session.Finished += log => finished = log;
        session.Finish();

        Assert.False(session.IsStored);
        Assert.Empty(store.List());
        session.Store(finished!);
        // A loose file directly in the watched root stays a File entry, unlike files under a new
        // folder, which are grouped into a Folder entry.
        Assert.Equal(LogEntryKind.File, Assert.Single(Assert.Single(store.List()).Entries).Kind);
    }

    [Fact]
    public void FailedStoreStillFinishesUnstored()
    {
        string programs = Path.Combine(_Dir, "Programs");
        Directory.CreateDirectory(programs);
        // The log folder's path is taken by a file, so saving fails.
        string logs = Path.Combine(_Dir, "Logs");
        // Creating a file at the log folder's path makes saving fail. Finish must absorb that,
        // still raise Finished with the non-empty log, and report IsStored as false.
        File.WriteAllText(logs, "");
        var recorder = new InstallationRecorder([programs], registry: false);
        recorder.Start();
        File.WriteAllText(Path.Combine(programs, "tool.exe"), "x");

        using var session = new RecordingSession(recorder, new InstallationLogStore(logs), "setup.exe", []);
        InstallationLog? finished = null;
        session.Finished += log => finished = log;
        session.Finish();

        Assert.False(finished!.IsEmpty);
        Assert.False(session.IsStored);
    }

    /// <summary>
    /// Matching is not a plain substring test: uninstall contains install yet is rejected, while
    /// install_tool and FooSetup are accepted.
    /// </summary>
    [Theory]
    [InlineData("msiexec.exe", true)]
    [InlineData("FooSetup", true)]
    [InlineData("install_tool", true)]
    [InlineData("uninstall", false)]
    [InlineData("notepad", false)]
    public void SetupNamesAreRecognised(string name, bool setup)
        => Assert.Equal(setup, SetupDetector.IsSetupName(name));

    [Fact]
    public void ProgramFindsTheNewestLogThatCreatedItsUninstallEntry()
    {
        // Log builds a minimal log whose only entry records a created uninstall key; day sets its
        // start date, giving the order old, new, other.
        static InstallationLog Log(string name, int day, string key) => new()
        {
            Name = name,
            StartedUtc = new DateTime(2026, 12, day, 0, 0, 0, DateTimeKind.Utc),
            Entries = { new InstallationLogEntry { Kind = LogEntryKind.UninstallEntry, Action = LogAction.Created, Path = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + key } },
        };
        // IdentityOf turns this Fullname, with its HKLM32 prefix and braced key, into the identity
        // that the logs' uninstall paths are compared with.
        var app = new App.AppPackage { DisplayName = "Tool", Fullname = @"HKLM32\{ABC}", ComponentType = App.ComponentType.DesktopApp };
        string identity = InstallationLogMatcher.IdentityOf(app);

        // Matching is on the whole key: other is the newest log, but {ABCD} does not match {ABC}.
        // new, started on a later day than old, is returned.
        InstallationLog? newest = InstallationLogMatcher.NewestFor([Log("old", 1, "{abc}"), Log("new", 5, "{ABC}"), Log("other", 9, "{ABCD}")], identity);

        Assert.Equal("new", newest?.Name);
        // For an AppX package IdentityOf returns an empty string.
        Assert.Empty(InstallationLogMatcher.IdentityOf(new App.AppPackage { Fullname = "Store.App_1.0_x64__id", ComponentType = App.ComponentType.AppX }));
    }
}
