/*
 * Runs the vulnerability watch inside the tray process and, separately, sets up the logon task
 * that starts it. A dispatcher timer fires three minutes after start and then hourly, and each
 * tick calls CheckAsync. CheckAsync updates the database when it is due and skips the work when
 * the database creation time matches the stored state. Otherwise Assess runs on a pool thread: it
 * scans a snapshot of the program list, reduces the result with AlertingHits, diffs it in Compare
 * and writes the state back. A resulting alert is raised through Alert on the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using MelsaRa.AppBuster.CveDb.Assessment;
using MelsaRa.AppBuster.CveDb.Matching;
using MelsaRa.AppBuster.CveDb.Updating;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.Premium.Lib.Automation;
using MelsaRa.AppBuster.Premium.Lib.Licensing;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.KeepRemoved;
using MelsaRa.AppBuster.Security;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.AppBuster.Premium.Lib.Security;

/// <summary>
/// Vulnerability watch. A task at logon starts the tray process. The tray updates the vulnerability
/// database once a day when an update is due, and checks the machine against it. It alerts only if a
/// certain critical or KEV vulnerability is there that was not there before.
/// </summary>
/// <remarks>
/// The tray does this with its own program list and scanner rather than starting the scanner again.
/// The watcher's state sits beside the database, in <c>%LOCALAPPDATA%\MelsaRa\AppBuster\</c>, so one
/// state serves every account on the machine.
/// </remarks>
public sealed class CveWatcher : IDisposable
{
    /// <summary>
    /// The first check waits until the logon has settled. No user is waiting, so this can afford to be
    /// patient.
    /// </summary>
    internal static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(3);

    /// <summary>Checks hourly; the database store decides whether an update is due.</summary>
    internal static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// Background-priority timer on the given dispatcher, so each tick runs on that dispatcher's
    /// thread.
    /// </summary>
    private readonly DispatcherTimer _Timer;

    /// <summary>
    /// The tray's lock around its program list. A check holds it while it refreshes the list.
    /// </summary>
    private readonly object _AppListLock;

    /// <summary>
    /// 0 while idle and 1 while a check runs; CheckAsync swaps it atomically, so ticks and direct
    /// calls never run two checks at once.
    /// </summary>
    private int _Busy;

    /// <summary>
    /// Raised only with a non-null alert, from the timer tick after the check has resumed on the
    /// dispatcher thread.
    /// </summary>
    public event Action<CveAlert> Alert;

    /// <summary>On while the program is licensed and the automatic database update is enabled.</summary>
    public static bool IsOn => PremiumLicense.IsLicensed && PremiumIntegration.Host.Settings.CveDatabaseAutoUpdate;

    /// <summary>Beside <c>cvedb.version</c>, so one state serves every account on the machine.</summary>
    internal static string StatePath => Path.Combine(CveDatabaseStore.Folder, "watcher-state.json");

    /// <summary>
    /// appListLock must be the object the tray locks around its program list, because Assess takes
    /// it while refreshing that list.
    /// </summary>
    public CveWatcher(Dispatcher dispatcher, object appListLock)
    {
        _AppListLock = appListLock;
        _Timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = FirstCheck };
        _Timer.Tick += async (_, _) =>
        {
            // This is set on every tick, but only the first tick changes it: three minutes until
            // the first check, then one hour between later checks.
            _Timer.Interval = CheckInterval;
            // ConfigureAwait(true) returns to the dispatcher's synchronisation context, so Alert
            // handlers run on the UI thread even though CheckAsync continues off it.
            CveAlert alert = await CheckAsync().ConfigureAwait(true);
            if (alert != null)
            {
                Alert?.Invoke(alert);
            }
        };
        _Timer.Start();
        Log?.Info("Tray: watching for vulnerabilities (daily CVE database update).");
    }

    /// <summary>
    /// Only stops the timer; a check already in progress still finishes and can still raise Alert.
    /// </summary>
    public void Dispose() => _Timer.Stop();

    internal async Task<CveAlert> CheckAsync()
    {
        // A tick that arrives while a check is still running, for instance during a long scan,
        // gets null at once. This return sits outside the try, so the flag stays with the running
        // check.
        if (Interlocked.Exchange(ref _Busy, 1) == 1)
        {
            return null;
        }
        try
        {
            try
            {
                CveDatabaseInfo info = CveDatabaseStore.ReadInfo();
                // The store decides whether an update is due; when none is due, or the update
                // fails, info stays as read from disc.
                if (CveDatabaseStore.IsAutoUpdateDue(info, true, DateTimeOffset.UtcNow,
                        CveDatabaseStore.AutoUpdateDelay))
                {
                    Log?.Info("Tray: daily CVE database update");
                    try
                    {
                        info = await CveDatabaseStore.UpdateAsync().ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        // No network is not the end of the watch: the assessment runs on whatever the
                        // disc holds already, and the next day tries again.
                        Log?.Info("Tray: CVE watcher: update failed: {0}", e.Message);
                    }
                }
                // When neither the read nor the update produced database info, the check ends
                // without touching the state.
                if (info == null)
                {
                    return null;
                }
                // A missing or unreadable state gives null, and null?.Database compares unequal to
                // any creation time, so the check goes on and Compare treats the run as the
                // baseline.
                WatcherState state = ReadState();
                // Nothing to look at again against a database that has not moved.
                if (state?.Database == info.Created)
                {
                    return null;
                }
                // Assess blocks on a lock and on the scan, so it runs on a pool thread instead of
                // the dispatcher.
                return await Task.Run(() => Assess(info, state)).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // A failure ends this check with no alert and no state written, and the next
                // hourly tick tries again.
                Log?.Info("Tray: CVE watcher: {0}", e.Message);
                return null;
            }
        }
        finally
        {
            // Runs on every path past the guard, failures included, so the next tick is never
            // locked out.
            Interlocked.Exchange(ref _Busy, 0);
        }
    }

    private CveAlert Assess(CveDatabaseInfo info, WatcherState previous)
    {
        // The tray's own program list, refreshed under its lock.
        List<AppPackage> programs;
        // The list is initialised for the current account's SID and copied inside the lock, so the
        // scan below works on a snapshot the tray may change afterwards.
        lock (_AppListLock)
        {
            PremiumIntegration.Host.AppPackageList.Init(
                System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value);
            programs = [.. PremiumIntegration.Host.AppPackageList];
        }
        SecurityScanService scan = SecurityScanService.Instance;
        scan.Start(programs);
        // Blocks this pool thread on Running until the scan has finished.
        scan.Running.Wait();
        SecurityReport report = scan.Report;
        // A scan that did not reach Ready writes no state, so the stored database time stays old
        // and the next hourly tick assesses again.
        if (report is null || scan.State != SecurityScanState.Ready)
        {
            Log?.Info("Tray: CVE watcher: no assessment ({0})", scan.State);
            return null;
        }

        Dictionary<string, string> current = AlertingHits(report);
        var (next, alert) = Compare(previous, info.Created, current);
        // The state is written even when there is no alert, so the next CheckAsync skips a
        // database that has already been assessed.
        WriteState(next);
        Log?.Info("Tray: CVE watcher: {0} critical or KEV vulnerabilities, {1} new{2}",
            current.Count, alert?.NewCves ?? 0,
            previous is null ? " (first check, nothing reported)" : string.Empty);
        return alert;
    }

    /// <summary>
    /// The first check is a baseline: what is already there is not reported. After that, the whole set
    /// is written back, so a vulnerability that appears, leaves and comes back again is reported again.
    /// </summary>
    internal static (WatcherState State, CveAlert Alert) Compare(WatcherState previous, DateTimeOffset database,
        Dictionary<string, string> current)
    {
        // Keys are sorted ignoring case so the state file comes out in a stable order, and the new
        // state always replaces the old one whole.
        var next = new WatcherState(database, [.. current.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase)]);
        if (previous is null)
        {
            return (next, null);
        }
        // Each program counted once against an old vulnerability, however many of its files match.
        var reported = new HashSet<string>(previous.Reported, StringComparer.OrdinalIgnoreCase);
        // Worked example: previous {Foo|CVE-1} and current {Foo|CVE-1, Foo|CVE-2, Bar|CVE-2} give
        // two new entries, programs [Bar, Foo] and a count of 2. The count is of program and
        // vulnerability pairs, not distinct vulnerabilities.
        var newEntries = current.Where(h => !reported.Contains(h.Key)).ToList();
        if (newEntries.Count == 0)
        {
            return (next, null);
        }
        // A program with several new vulnerabilities appears only once in the alert's list.
        List<string> programs = [.. newEntries.Select(h => h.Value)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase)];
        return (next, new CveAlert(programs, newEntries.Count));
    }

    /// <summary>
    /// UI-free, so the decisions the watcher acts on can be tested where no timer runs. A vulnerability
    /// counts when it is certain (the version matches) and either critical or listed by the U.S. as used
    /// in attacks (KEV).
    /// </summary>
    internal static Dictionary<string, string> AlertingHits(SecurityReport report)
    {
        // Keyed by program name and vulnerability ID ignoring case, so several libraries of one
        // program matching the same vulnerability give a single entry. The value keeps the name
        // for Compare's program list.
        var hits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The operating system, when the report has one, is checked like any other program.
        IEnumerable<ProgramAssessment> programs = report.OperatingSystem is null
            ? report.Programs
            : report.Programs.Append(report.OperatingSystem);
        foreach (ProgramAssessment a in programs)
        {
            string name = a.Program.Name;
            foreach ((LibraryHits _, CveHit h) in a.AllHits)
            {
                if (h.Confidence == MatchConfidence.Certain
                    && (h.Kev || SeverityRating.FromCvss(h.Cvss) == SeverityLevel.Critical))
                {
                    // Assigning instead of Add lets a repeated key overwrite the entry rather than
                    // throw.
                    hits[name + "|" + h.CveId] = name;
                }
            }
        }
        return hits;
    }

    /// <summary>
    /// A missing file, a read failure or malformed JSON all give null, which makes the next
    /// assessment a silent baseline. Exception types not listed here reach CheckAsync's catch.
    /// </summary>
    internal static WatcherState ReadState(string path = null)
    {
        path ??= StatePath;
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<WatcherState>(File.ReadAllText(path)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
            or NotSupportedException)
        {
            return null;
        }
    }

    internal static void WriteState(WatcherState state, string path = null)
    {
        path ??= StatePath;
        try
        {
            // A failed write is only logged and leaves the old state, so the next tick assesses
            // again against it.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(state));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log?.Info("Tray: CVE watcher: {0} could not be written: {1}", path, e.Message);
        }
    }

    /// <summary>Writes the logon task for the current state. Failures are tolerable here: the next one writes it again.</summary>
    public static void Apply()
    {
        try
        {
            string program = Enforcement.TaskProgram();
            if (IsOn)
            {
                // Turning the watch on creates the logon task and then restarts the tray so it
                // picks up the watch.
                Enforcement.CreateTask(program);
                Log?.Info("CVE watcher: on.");
                Enforcement.RestartTrayProcess(program);
            }
            else if (!Enforcement.TrayNeeded)
            {
                Log?.Info("CVE watcher: off.");
                // The tray is told to exit before its logon task is deleted, because nothing else
                // needs it.
                Enforcement.SignalTrayExit();
                new LogonTaskScheduler(Enforcement.TaskName).Delete();
            }
            else
            {
                // The tray keeps its other jobs; a restart lets it drop the watch.
                Log?.Info("CVE watcher: off (the tray keeps its other jobs).");
                Enforcement.RestartTrayProcess(program);
            }
        }
        catch (Exception e)
        {
            Log?.Info("CVE watcher: logon task or tray process could not be changed: {0}", e.Message);
        }
    }
}
