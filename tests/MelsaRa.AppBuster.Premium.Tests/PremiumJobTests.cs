/*
 * Drives the premium library's jobs through small fakes. These cover licence evaluation and
 * configuration profiles that are built, saved, loaded, matched and applied. They also cover
 * reports, inventory export, enforcement checks, rollback of an installation log locally and
 * through the elevated broker over a named pipe, and the history hook of a leftover removal. Each
 * test gets its own temp folder, deleted with its contents in Dispose. Two tests call
 * ConfigurePremiumLicensing and expect premium to stay unlicensed afterwards. One test swaps the
 * process-wide ActionHistory.Current and resets it in a finally block.
 */
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.History;
using MelsaRa.AppBuster.LibEngine.Recording;
using MelsaRa.AppBuster.LibEngine.Undo;
using MelsaRa.AppBuster.Premium.Lib.Automation;
using MelsaRa.AppBuster.Premium.Lib.KeepRemoved;
using MelsaRa.AppBuster.Premium.Lib.Licensing;
using MelsaRa.AppBuster.Premium.Lib.Profiles;
using MelsaRa.AppBuster.Premium.Lib.Recording;
using MelsaRa.AppBuster.Premium.Lib.Reports;
using MelsaRa.License.SharedLib;

namespace MelsaRa.AppBuster.Premium.Tests;

public sealed class PremiumJobTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory creates the folder at once, so Dispose can delete it without
    /// checking.
    /// </summary>
    private readonly string _Dir = Directory.CreateTempSubdirectory("premium-test").FullName;

    public void Dispose() => Directory.Delete(_Dir, recursive: true);

    /// <summary>
    /// Desktop builds a machine-wide desktop program under C:\Apps\&lt;name&gt;; quiet is its
    /// silent uninstall string, and the profile tests expect null to mean it cannot be removed
    /// silently.
    /// </summary>
    private static AppPackage Desktop(string name, string? quiet) => new()
    {
        DisplayName = name,
        Publisher = "Contoso",
        VersionText = "1.0",
        Fullname = @"HKLM\Uninstall\" + name,
        ComponentType = ComponentType.DesktopApp,
        UninstallString = "\"C:\\Apps\\" + name + "\\uninstall.exe\"",
        QuietUninstallString = quiet,
    };

    /// <summary>
    /// Store builds an AppX package whose Fullname is the family plus a version, architecture and
    /// id suffix, with FamilyName set to the family.
    /// </summary>
    private static AppPackage Store(string family) => new()
    {
        DisplayName = family,
        Fullname = family + "_1.0.0.0_x64__abc",
        FamilyName = family,
        ComponentType = ComponentType.AppX,
    };

    [Fact]
    public void Licence_with_no_stored_licence_is_unlicensed_and_foreign_or_ended_trials_do_not_count()
    {
        var store = new UserThenMachineLicenseStore(
            new FileLicenseStore(Path.Combine(_Dir, "user.lic")), new FileLicenseStore(Path.Combine(_Dir, "machine.lic")), () => false);
        // Neither licence file exists, so Load gives null.
        string? stored = store.Load();
        Assert.Null(stored);

        LicenseStatus none = LicenseStatus.Evaluate(null, () => "M1", DateTime.UtcNow);
        Assert.Equal(LicenseState.Unlicensed, none.State);
        Assert.False(none.IsLicenseValid);

        var now = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        // A trial for machine M2 counts as Unlicensed on M1, though its end is still five days
        // away.
        var foreign = new OOLicenseResult { IsTrial = true, MachineID = "M2", LicenseEndTimeUtc = now.AddDays(5) };
        Assert.Equal(LicenseState.Unlicensed, LicenseStatus.Evaluate(foreign, () => "M1", now).State);
        // A trial for this machine that ended 36 hours before now is TrialExpired and not valid.
        var ended = new OOLicenseResult { IsTrial = true, MachineID = "M1", LicenseEndTimeUtc = now.AddHours(-36) };
        LicenseStatus expired = LicenseStatus.Evaluate(ended, () => "M1", now);
        Assert.Equal(LicenseState.TrialExpired, expired.State);
        Assert.False(expired.IsLicenseValid);

        // As the start joins it: the licence server stand-in refuses, so premium stays locked.
        MelsaRa.AppBuster.Premium.Lib.Integration.PremiumIntegration.ConfigurePremiumLicensing();
        Assert.False(PremiumLicense.IsLicensed);
        Assert.False(PremiumLicensing.Status.IsLicenseValid);
    }

    /// <summary>
    /// RecordingActions notes removals instead of performing them, and throws for an app named
    /// Broken so the failure path can be tested.
    /// </summary>
    private sealed class RecordingActions : IProfileApplyActions
    {
        public List<string> Removed { get; } = [];
        public bool Remove(AppPackage app, AppPackage.RemovalType removalType)
        {
            if (app.DisplayName == "Broken") throw new InvalidOperationException("uninstaller failed");
            Removed.Add(app.DisplayName);
            return false;
        }
        public string SetStartMenuAdsBlocked(bool blocked) => null!;
        public void SetFeatureHintsShown(bool show) { }
    }

    [Fact]
    public void Profile_exported_saved_loaded_matched_and_applied()
    {
        // Editor has a quiet uninstall string, Viewer has none, and the Store app is the third
        // profile entry.
        var apps = new[] { Desktop("Editor Pro 5.2", "\"C:\\Apps\\Editor\\uninstall.exe\" /S"), Desktop("Viewer", null), Store("Contoso.Game_abc") };
        ProfileBuildResult built = ProfileBuilder.Build(apps, ProfileScope.AllUsers, "admin", DateTimeOffset.UtcNow, "base", null);
        string file = Path.Combine(_Dir, "p.json");
        // The profile makes a round trip through a JSON file, so matching and applying work on
        // what Load reads back.
        ConfigurationProfileSerializer.Save(built.Profile, file);
        ConfigurationProfile loaded = ConfigurationProfileSerializer.Load(file);

        // A newer version of the editor is still the same program; the viewer has no silent uninstall.
        var installed = new[] { Desktop("Editor Pro 6.0", "\"C:\\Apps\\Editor\\uninstall.exe\" /S"), Desktop("Viewer", null) };
        // The editor matches across its version change and Viewer matches by name, giving two
        // matches. The Store app is not installed and lands in NotFound. Viewer cannot be removed
        // silently.
        ProfileMatchResult match = ProfileMatcher.Match(loaded, installed);
        Assert.Equal(2, match.Matches.Count);
        Assert.Single(match.NotFound);
        Assert.Equal("Viewer", Assert.Single(match.NotSilentlyRemovable).App.DisplayName);

        var actions = new RecordingActions();
        // Only Editor Pro 6.0 is removed; Viewer is skipped as not silent, and that skip does not
        // make the result partial.
        ProfileApplyResult result = ProfileApplier.Apply(loaded, installed, runningAsSystem: false, actions);
        Assert.Equal(["Editor Pro 6.0"], actions.Removed);
        Assert.Equal(1, result.Count(ProfileApplyOutcome.SkippedNotSilent));
        Assert.False(result.IsPartial);

        // Malformed JSON surfaces as ProfileFormatException.
        File.WriteAllText(file, "{ not json");
        Assert.Throws<ProfileFormatException>(() => ConfigurationProfileSerializer.Load(file));
    }

    [Fact]
    public void Profile_apply_with_a_failing_removal_is_partial()
    {
        var profile = new ConfigurationProfile { Apps = { new ProfileApp { Type = ProfileAppType.DesktopProgram, Name = "Broken", Publisher = "Contoso" } } };
        // The exception from Remove is caught for that app: its message becomes the entry's Detail
        // and the result is partial.
        ProfileApplyResult result = ProfileApplier.Apply(profile, [Desktop("Broken", "x.exe /S")], false, new RecordingActions());
        Assert.True(result.IsPartial);
        Assert.Equal("uninstaller failed", result.Entries.Single().Detail);
    }

    [Fact]
    public void Report_for_a_few_programs_is_written_as_html_and_csv()
    {
        // One removal is a day old and one forty days old; with the report window starting 30 days
        // back, only the first is listed under Actions.
        var history = new[]
        {
            new HistoryEntry { Utc = DateTime.UtcNow.AddDays(-1), Action = HistoryAction.Removed, Outcome = HistoryOutcome.Succeeded, App = "Old Tool" },
            new HistoryEntry { Utc = DateTime.UtcNow.AddDays(-40), Action = HistoryAction.Removed, Outcome = HistoryOutcome.Succeeded, App = "Ancient" },
        };
        // A confirmed finding marked Kev makes CheckExitCode return ExploitedVulnerabilities,
        // while an empty security section gives 0.
        var security = new ReportSecurity { Findings = [new ReportFinding { Program = "Editor Pro", CveId = "CVE-2026-0001", Confirmed = true, Kev = true }] };
        ReportData report = ReportBuilder.Build([Desktop("Zeta", null), Desktop("Editor Pro", null)], history,
            DateTime.UtcNow.AddDays(-30), DateTime.UtcNow, security, null, "AppBuster", "4.0");

        // Apps come out sorted by name, so Editor Pro precedes Zeta despite the input order.
        Assert.Equal(["Editor Pro", "Zeta"], report.Apps.Select(a => a.Item.Name));
        Assert.Equal("Old Tool", Assert.Single(report.Actions).App);
        string html = ReportHtmlWriter.Render(report);
        Assert.Contains("CVE-2026-0001", html);
        // Write returns the paths of the CSV files it wrote under the given base path, formatting
        // values with the invariant culture.
        IReadOnlyList<string> files = ReportCsvWriter.Write(report, Path.Combine(_Dir, "report"), System.Globalization.CultureInfo.InvariantCulture);
        Assert.NotEmpty(files);
        Assert.Contains(files, f => File.ReadAllText(f).Contains("Zeta"));
        Assert.Equal(UnattendedExitCode.ExploitedVulnerabilities, UnattendedRun.CheckExitCode(security));
        Assert.Equal(0, UnattendedRun.CheckExitCode(new ReportSecurity()));
    }

    [Fact]
    public void Inventory_export_lists_the_programs_sorted_as_csv()
    {
        var inventory = MelsaRa.AppBuster.Premium.Lib.Inventory.InventoryBuilder.Build(
            [Desktop("zeta", null), Desktop("Alpha", null)], "AppBuster", "4.0", anonymize: false);
        // Items are sorted by name; the input order was zeta then Alpha.
        Assert.Equal(["Alpha", "zeta"], inventory.Items.Select(i => i.Name));
        // ';' is the separator; only the relative order of the two names is checked.
        string csv = MelsaRa.AppBuster.Sbom.CsvInventoryWriter.ToCsv(inventory, ';');
        Assert.True(csv.IndexOf("Alpha", StringComparison.Ordinal) < csv.IndexOf("zeta", StringComparison.Ordinal));
    }

    [Fact]
    public void Enforcement_check_finds_an_enforced_app_that_came_back()
    {
        // Enforce on the profile covers every app unless the app sets Enforce = false itself, as
        // News does.
        var profile = new ConfigurationProfile
        {
            Enforce = true,
            Apps = { new ProfileApp { Type = ProfileAppType.StoreApp, FamilyName = "Contoso.Game_abc" },
                     new ProfileApp { Type = ProfileAppType.StoreApp, FamilyName = "Contoso.News_abc", Enforce = false } },
        };
        EnforcementCheckResult result = EnforcementCheck.Check(profile, [Store("Contoso.Game_abc"), Store("Contoso.News_abc")], null);
        Assert.True(result.HasFindings);
        // Both apps are installed again, but only Game is enforced, so it is the sole finding,
        // keyed as S| plus the family name.
        Assert.Equal(["S|Contoso.Game_abc"], EnforcementCheck.FindingKeys(result));
    }

    /// <summary>
    /// FakeRollbackSystem answers file and folder questions from the real disk. It reports no
    /// registry keys, services, run values, shortcut folders or Program Files paths. Its only
    /// install location belongs to another program at root\Shared\Other.
    /// </summary>
    private sealed class FakeRollbackSystem(string root) : IRollbackSystem
    {
        public bool DirectoryExists(string path) => Directory.Exists(path);
        public bool FileExists(string path) => File.Exists(path);
        public bool KeyExists(RegistryKeyRef key) => false;
        public string ServiceImagePath(string name) => null!;
        public IReadOnlyDictionary<string, string> RunValues(RegistryKeyRef key) => new Dictionary<string, string>();
        public IReadOnlyList<KeyValuePair<RegistryKeyRef, string>> InstallLocations() =>
            [new(new RegistryKeyRef(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default, "Other"), Path.Combine(root, "Shared", "Other"))];
        public bool ContainsProgramFiles(string path) => false;
        public IReadOnlyList<string> ShortcutFolders => [];
        public string UserProfile => Path.Combine(root, "profile");
    }

    [Fact]
    public void Rollback_of_a_log_removes_what_the_install_created_and_keeps_shared_folders()
    {
        string own = Directory.CreateDirectory(Path.Combine(_Dir, "Tool")).FullName;
        File.WriteAllText(Path.Combine(own, "tool.exe"), "x");
        // shared is the parent of the other program's install location, so it must not be removed.
        string shared = Directory.CreateDirectory(Path.Combine(_Dir, "Shared", "Other")).Parent!.FullName;
        var log = new InstallationLog
        {
            Name = "tool",
            Entries =
            {
                new InstallationLogEntry { Kind = LogEntryKind.Folder, Action = LogAction.Created, Path = own, Files = 1 },
                new InstallationLogEntry { Kind = LogEntryKind.Folder, Action = LogAction.Created, Path = shared },
                new InstallationLogEntry { Kind = LogEntryKind.File, Action = LogAction.Created, Path = Path.Combine(_Dir, "gone.txt") },
                new InstallationLogEntry { Kind = LogEntryKind.File, Action = LogAction.Changed, Path = Path.Combine(_Dir, "hosts") },
            },
        };

        // The missing created file counts as AlreadyGone and the Changed entry as NotUndone. The
        // shared folder is blocked because it holds another program's install location.
        RollbackPlan plan = LogRollback.Plan(log, new FakeRollbackSystem(_Dir));
        Assert.Equal(1, plan.AlreadyGone);
        Assert.Equal(1, plan.NotUndone);
        Assert.Equal(RollbackBlock.SharedWithOtherProgram, plan.Targets.Single(t => t.Path == shared).Block);

        // All target ids are requested, yet the blocked shared folder is skipped and only own is
        // removed.
        var result = LogRollback.Remove(plan, plan.Targets.Select(t => t.Id).ToList());
        Assert.Single(result.Removed);
        Assert.Single(result.Skipped);
        Assert.False(Directory.Exists(own));
        Assert.True(Directory.Exists(shared));
    }

    ///<summary>The elevated broker as the window reaches it, over a named pipe of this process.</summary>
    private sealed class PipeBroker(string logFile) : IElevationService
    {
        /// <summary>
        /// Each call opens a fresh pipe and connects both ends in this process. ElevatedBroker
        /// serves the one command that ElevationService sends, and the call waits for the server
        /// before returning the response.
        /// </summary>
        public async Task<ResultResponse> ExecuteAsync(ElevationCommand command, IProgress<string>? progress = null, CancellationToken token = default)
        {
            // Eight hex characters of a new GUID keep pipe names from clashing between calls.
            string name = "abtest" + Guid.NewGuid().ToString("N")[..8];
            using var server = new System.IO.Pipes.NamedPipeServerStream(name, System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous);
            using var client = new System.IO.Pipes.NamedPipeClientStream(".", name, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous);
            // Both ends are awaited together, since each waits for the other; awaiting the
            // server's connection alone would never complete.
            await Task.WhenAll(server.WaitForConnectionAsync(token), client.ConnectAsync(token));
            Task serve = ElevatedBroker.ServeAsync(server, token, logFile);
            ResultResponse response = await ElevationService.ExchangeAsync(client, command, token);
            // Awaiting serve surfaces broker errors here and lets it finish writing its log before
            // the test reads it.
            await serve;
            return response;
        }
    }

    [Fact]
    public void Rollback_targets_that_need_administrator_rights_are_removed_by_the_broker_over_the_pipe()
    {
        string own = Directory.CreateDirectory(Path.Combine(_Dir, "Tool")).FullName;
        File.WriteAllText(Path.Combine(own, "tool.exe"), "x");
        string link = Path.Combine(_Dir, "Tool.lnk");
        File.WriteAllText(link, "x");
        var log = new InstallationLog
        {
            Name = "tool",
            Entries =
            {
                new InstallationLogEntry { Kind = LogEntryKind.Folder, Action = LogAction.Created, Path = own, Files = 1 },
                new InstallationLogEntry { Kind = LogEntryKind.Shortcut, Action = LogAction.Created, Path = link },
            },
        };
        RollbackPlan plan = LogRollback.Plan(log, new FakeRollbackSystem(_Dir));
        // Every target needs administrator rights, so Remove must hand them to the broker passed
        // as its third argument.
        Assert.All(plan.Targets, t => Assert.True(t.NeedsAdministrator));
        // The broker's handler is set to the in-process remover, so the pipe round trip performs
        // the actual deletion.
        ElevatedBroker.LogRollbackHandler = LogRollback.RemoveInThisProcess;
        string brokerLog = Path.Combine(_Dir, "broker.log");

        var result = LogRollback.Remove(plan, plan.Targets.Select(t => t.Id).ToList(), new PipeBroker(brokerLog));

        Assert.Equal(plan.Targets.Select(t => t.Id).Order(), result.Removed.Order());
        Assert.False(Directory.Exists(own));
        Assert.False(File.Exists(link));
        // The command name in the broker log shows that the request went over the pipe.
        Assert.Contains("removeLogRollbackTargets", File.ReadAllText(brokerLog));
    }

    /// <summary>
    /// CapturedHistory keeps every recorded entry in memory for the assertions.
    /// </summary>
    private sealed class CapturedHistory : IActionHistory
    {
        public List<HistoryEntry> Entries { get; } = [];
        public void Record(HistoryEntry entry) => Entries.Add(entry);
    }

    [Fact]
    public void Leftover_removal_reaches_the_history_hook_and_the_connected_history_writes_nothing_unlicensed()
    {
        string folder = Directory.CreateDirectory(Path.Combine(_Dir, "Gone Tool")).FullName;
        File.WriteAllText(Path.Combine(folder, "left.dat"), "x");
        AppPackage Leftover() => new()
        {
            DisplayName = "Gone Tool", VersionText = "2.1", Publisher = "Contoso", InstalledLocation = folder,
            ComponentType = ComponentType.DesktopApp | ComponentType.OrphanedDesktopApp, UninstallString = "\"C:\\Gone\\uninstall.exe\"",
        };
        var captured = new CapturedHistory();
        // ActionHistory.Current is process-wide, so the finally block resets it to null whatever
        // the outcome.
        ActionHistory.Current = captured;
        try
        {
            // The leftover's folder is removed, not its missing uninstaller run.
            Leftover().Uninstall(AppPackage.RemovalType.ForCurrentUser, elevation: null);
            Assert.False(Directory.Exists(folder));
            HistoryEntry entry = Assert.Single(captured.Entries);
            // The one entry is Removed and Succeeded, carries the package's name, version and
            // publisher, and has scope Machine although removal was ForCurrentUser.
            Assert.Equal((HistoryAction.Removed, HistoryOutcome.Succeeded, "Gone Tool", "2.1", "Contoso", "Machine"),
                (entry.Action, entry.Outcome, entry.App, entry.Version, entry.Publisher, entry.Scope));

            // As the start joins it: the licence stand-in refuses, so the connected premium history writes nothing.
            MelsaRa.AppBuster.Premium.Lib.Integration.PremiumIntegration.ConfigurePremiumLicensing();
            MelsaRa.AppBuster.Premium.Lib.History.ActionHistoryConnector.Connect("test");
            // written counts Recorded events from the connector; the second removal must raise
            // none, and the handler is detached before the check.
            int written = 0;
            Action<HistoryEntry> count = _ => written++;
            MelsaRa.AppBuster.Premium.Lib.History.ActionHistoryConnector.Recorded += count;
            Leftover().Uninstall(AppPackage.RemovalType.ForCurrentUser, elevation: null);
            MelsaRa.AppBuster.Premium.Lib.History.ActionHistoryConnector.Recorded -= count;
            Assert.Equal(0, written);
        }
        finally
        {
            ActionHistory.Current = null;
        }
    }
}
