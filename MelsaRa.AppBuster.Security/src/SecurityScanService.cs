/*
 * Runs the vulnerability scan as one shared background service. Start stores the app list, and
 * each Restart cancels the current pass and chains a new one behind it. Run assesses the programs,
 * then the library files found in their folders, and publishes each report through Set, which
 * raises Changed. The pass counters _Requested and _Assessed drive Assessing. StopAsync cancels,
 * waits for the last pass and resets everything for the next session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.AppBuster.CveDb;
using MelsaRa.AppBuster.CveDb.Assessment;
using MelsaRa.AppBuster.CveDb.Matching;
using MelsaRa.AppBuster.CveDb.Reports;
using MelsaRa.AppBuster.CveDb.Updating;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.Sbom;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.Security;

/// <summary>The whole app's running security scan.</summary>
public sealed class SecurityScanService
{
    public static SecurityScanService Instance { get; } = new();

    private readonly object _Lock = new();
    /// <summary>
    /// The store location is computed on demand; before SecurityIntegration is initialized the
    /// lambda returns null.
    /// </summary>
    private readonly LibraryScanCache _Libraries = new(store: () => SecurityIntegration.IsInitialized
        ? new LibraryScanCache.StoreLocation(
            Path.Combine(SecurityIntegration.Host.DataPath, "library-cache.json"),
            SecurityIntegration.Host.ProductVersion)
        : null);

    /// <summary>
    /// A snapshot taken in Start, so later changes to the caller's list do not reach a running
    /// pass.
    /// </summary>
    private IReadOnlyList<AppPackage> _Apps = Array.Empty<AppPackage>();
    private CancellationTokenSource? _Cancel;
    /// <summary>
    /// _Requested counts passes started by Restart, and _Assessed is the highest pass that reached
    /// an end; with 3 requested and 2 assessed, Assessing is true.
    /// </summary>
    private int _Requested, _Assessed;
    private bool _Started;
    /// <summary>
    /// The chained task of the latest pass; each new pass awaits it first, so passes run one after
    /// another.
    /// </summary>
    private Task _Running = Task.CompletedTask;

    public SecurityScanState State { get; private set; } = SecurityScanState.NotStarted;
    public SecurityReport? Report { get; private set; }
    public DateTime? AssessedAt { get; private set; }

    public bool Assessing { get { lock (_Lock) return _Assessed != _Requested; } }
    public Task Running { get { lock (_Lock) return _Running; } }

    /// <summary>The system's update settings, read on each scan. Null before the first scan.</summary>
    public WindowsUpdateSettings? WindowsUpdate { get; private set; }

    /// <summary>
    /// Raised from Set, usually on the thread-pool thread running the pass, so handlers cannot
    /// assume the UI thread.
    /// </summary>
    public event Action? Changed;

    /// <summary>Keeps the list and starts a new pass over it.</summary>
    public void Start(IReadOnlyList<AppPackage> apps)
    {
        lock (_Lock)
        {
            // Copied so the caller can keep changing its own list.
            _Apps = apps.ToList();
            _Started = true;
        }
        Restart();
    }

    /// <summary>Runs the scan again with the current database file; nothing happens before
    /// the first start.</summary>
    public void Rematch()
    {
        bool started;
        // Read under the lock because Start and StopAsync change the flag from other threads.
        lock (_Lock) started = _Started;
        if (started) Restart();
    }

    /// <summary>Cancels the scan and waits for the running task: after this returns it no
    /// longer reads the files of the ended session. The state resets, the next signed-in
    /// user starts from zero.</summary>
    public async Task StopAsync()
    {
        Task running;
        lock (_Lock)
        {
            // Cancelling inside the lock keeps a Restart from slipping in between the cancel and
            // the reset.
            _Cancel?.Cancel();
            running = _Running;
            _Apps = Array.Empty<AppPackage>();
            _Started = false;
        }

        try
        {
            // If the token was cancelled before Task.Run began the delegate, the task ends
            // cancelled and awaiting it throws, which is expected here.
            await running.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        // Marking every requested pass as assessed makes Assessing false, even though the
        // cancelled pass never reached Set.
        lock (_Lock) _Assessed = _Requested;
        AssessedAt = null;
        WindowsUpdate = null;
        Set(SecurityScanState.NotStarted, null);
    }

    private void Restart()
    {
        lock (_Lock)
        {
            // Cancelling the old token lets the running pass stop early instead of finishing work
            // that will be replaced.
            _Cancel?.Cancel();
            _Cancel = new CancellationTokenSource();
            var token = _Cancel.Token;
            var apps = _Apps;
            // This number identifies the pass; only the Set calls that end a pass pass it on, to
            // advance _Assessed.
            var run = ++_Requested;
            var previous = _Running;
            _Running = Task.Run(async () =>
            {
                try
                {
                    // Waiting for the previous pass keeps two passes from using the library cache
                    // at the same time; its failures are swallowed so they cannot stop this one.
                    await previous.ConfigureAwait(false);
                }
                catch
                {
                }

                Run(apps, run, token);
            }, token);
        }
    }

    private void Run(IReadOnlyList<AppPackage> apps, int run, CancellationToken token)
    {
        // The pass may have been cancelled while it waited for the previous one.
        if (token.IsCancellationRequested) return;

        CveDatabaseInfo? info = CveDatabaseStore.ReadInfo();
        if (info == null)
        {
            // Passing run closes this pass even though nothing was matched.
            Set(SecurityScanState.NoDatabase, null, run);
            Logging.Internals.Log?.Info("Security: no CVE database, assessment skipped");
            return;
        }

        WindowsUpdate = WindowsUpdateSettings.Read(DateTime.Now);
        // Keeps the previous Report so listeners still see the last results; without run the pass
        // still counts as assessing.
        Set(SecurityScanState.Matching, Report);
        Stopwatch clock = Stopwatch.StartNew();
        try
        {
            InventorySystemInfo system = InventoryItems.CurrentSystem();
            List<(AppPackage App, InventoryItem Item)> programs = Programs(apps);
            using CveMatcher matcher = CveMatcher.Open(info.Path, new MappingResolver(ProductMappingTable.Default));
            SoftwareComponent os = SbomMatcher.OperatingSystem(system);

            // Programs first, the library folders follow
            SecurityReport first = SecurityAssessor.Assess(matcher, info,
                programs.Select(p => Subject(p.App, p.Item, null)), os, librariesPending: true,
                DateTimeOffset.UtcNow, token);
            // The program-only report is published early, without run, so Assessing stays true
            // until the libraries are done.
            Set(SecurityScanState.LibrariesPending, first);
            Log("programs", first, clock.Elapsed);

            // Then the library files, through the scan cache
            IReadOnlyDictionary<InventoryItem, IReadOnlyList<EmbeddedComponent>> libraries =
                _Libraries.Scan(programs.Select(p => p.Item).ToList(), item => FolderOf(item, programs),
                    system, token);
            // Programs with no entry in the scan result get an empty library list through Subject.
            SecurityReport second = SecurityAssessor.Assess(matcher, info,
                programs.Select(p => Subject(p.App, p.Item,
                    libraries.TryGetValue(p.Item, out IReadOnlyList<EmbeddedComponent>? list) ? list : null)),
                os, librariesPending: false, DateTimeOffset.UtcNow, token);
            // Only this call and the two failure paths end a pass and can set AssessedAt.
            Set(SecurityScanState.Ready, second, run);
            Log("libraries", second, clock.Elapsed);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other errors keep the last Report and end the pass as Failed; a cancelled pass
            // publishes nothing and is closed by the newer pass or by StopAsync.
            Logging.Internals.Log?.Info("Security: assessment failed: {0}", ex.Message);
            Set(SecurityScanState.Failed, Report, run);
        }
    }

    /// <summary>The installed programs of interest, with the SBOM item each becomes.</summary>
    internal static List<(AppPackage App, InventoryItem Item)> Programs(IEnumerable<AppPackage> apps)
    {
        // Only desktop programs and Store apps that are not frameworks are kept; a null item fails
        // the pattern and is dropped.
        List<(AppPackage, InventoryItem)> programs = new();
        foreach (AppPackage app in apps)
        {
            try
            {
                InventoryItem? item = InventoryItems.ToItem(app);
                if (item is { Kind: InventoryItemKind.DesktopApp or InventoryItemKind.WindowsApp, IsFramework: false })
                    programs.Add((app, item));
            }
            catch (Exception ex)
            {
                // One failing entry is logged and skipped so the rest of the list is still
                // scanned.
                Logging.Internals.Log?.Info("Security: skipping '{0}': {1}", app.DisplayName ?? app.Fullname ?? "?", ex.Message);
            }
        }
        return programs;
    }

    /// <summary>
    /// Key holds the AppPackage so results can be traced back to the app. A null library list
    /// becomes an empty one, an empty RuleId becomes null, and OfferedVersion is set only when a
    /// winget update is flagged.
    /// </summary>
    internal static AssessmentSubject Subject(AppPackage app, InventoryItem item, IReadOnlyList<EmbeddedComponent>? libraries) => new()
    {
        Key = app,
        Program = new SoftwareComponent
        {
            Name = item.Name,
            Publisher = item.Publisher,
            Version = item.Version,
            Cpe = item.Cpe,
            PackageFamilyName = item.PackageFamilyName,
        },
        Libraries = (libraries ?? Array.Empty<EmbeddedComponent>())
            .Select(l => new SoftwareComponent
            {
                Name = l.Name,
                Version = l.Version,
                Cpe = l.Cpe,
                // The rule that caught the file, null when it has none
                ComponentRule = string.IsNullOrEmpty(l.RuleId) ? null : l.RuleId,
            })
            .ToList(),
        OfferedVersion = app.IsWingetUpdateAvailable ? app.WingetAvailableVersion : null,
    };

    /// <summary>The install folder, else the folder of the display icon.</summary>
    private static string? FolderOf(InventoryItem item, List<(AppPackage App, InventoryItem Item)> programs)
    {
        if (item.InstallLocation != null) return item.InstallLocation;
        // Items are matched by reference because the library scan gets these same instances; with
        // no match the default tuple gives a null app, so a null icon path is passed on.
        AppPackage? app = programs.FirstOrDefault(p => ReferenceEquals(p.Item, item)).App;
        return InventoryItems.FolderOfIcon(app?.ProductProperties?.FirstOrDefault()?.DisplayIcon);
    }

    private void Set(SecurityScanState state, SecurityReport? report, int? run = null)
    {
        State = state;
        Report = report;
        if (run != null)
        {
            lock (_Lock)
            {
                // Math.Max keeps the counter from moving back. With 2 requested, run 1 failing
                // sets 1 and leaves AssessedAt alone, then run 2 reaching Ready sets 2 and stamps
                // AssessedAt.
                _Assessed = Math.Max(_Assessed, (int)run);
                if (_Assessed == _Requested) AssessedAt = DateTime.Now;
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// The elapsed time is measured from the start of the pass, so the library line includes the
    /// program stage.
    /// </summary>
    private void Log(string stage, SecurityReport r, TimeSpan elapsed) =>
        Logging.Internals.Log?.Info(
            "Security ({0}): {1} programs and {2} libraries checked, {3} affected, {4} certain / {5} uncertain CVEs, {6} KEV, status {7}, {8} fixable by update, database {9:yyyy-MM-dd}, {10:0.0}s",
            stage, r.ProgramsChecked, r.LibrariesChecked, r.AffectedPrograms,
            r.Total.Certain, r.Total.Uncertain, r.Total.Kev, r.Status,
            r.ProgramsFixableByUpdate, r.Database.Created, elapsed.TotalSeconds);
}
