/*
 * Keeps one notification-area host per session alive for licensed users. It checks that apps
 * removed by the saved profile and blocked Start menu ads have not come back, and it shows
 * balloons for those findings, for finished installation recordings, for security alerts and for
 * newer versions. TryStart takes a session-local mutex, waiting briefly for an outgoing host, and
 * keeps the single instance in _Current. Checks run at start, on a menu request and thirty seconds
 * after the last installation notice; they run one at a time on a worker thread and report back on
 * the UI dispatcher. Named events let other processes end the host or ask it for a one-time hint,
 * and Dispose tears everything down before it releases the mutex.
 */
using MelsaRa.AppBuster.LibEngine.Automation;
using MelsaRa.AppBuster.LibEngine.Recording;
using MelsaRa.AppBuster.LibEngine.Tweaks;
using MelsaRa.AppBuster.Premium.Lib.Automation;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Licensing;
using MelsaRa.AppBuster.Premium.Lib.Properties;
using MelsaRa.AppBuster.Premium.Lib.Profiles;
using MelsaRa.AppBuster.Premium.Lib.Recording;
using MelsaRa.AppBuster.Premium.Lib.Security;
using MelsaRa.AppBuster.Premium.Lib.Updates;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System.Linq;
using System.Windows;
using MelsaRa.AppBuster.LibEngine.App;
using System.Globalization;
using System.Security.Principal;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;

namespace MelsaRa.AppBuster.Premium.Lib.KeepRemoved;

/// <summary>
/// Runs while keep removed apps removed, installation logs in the background or the CVE watch is on:
/// it checks that the removed applications stay off the system and puts up a notification area icon
/// with balloons for what it finds; a click on a balloon opens the matching page of AppBuster.
/// </summary>
public sealed class TrayHost : IDisposable
{
    // How many names a balloon lists before it cuts the list off.
    private const int BalloonNames = 5;

    /// <summary>
    /// Records which balloon was shown last, because the balloon click handler has nothing else to
    /// go by; Recording and KeepsRunning have no page of their own and start the main program
    /// without arguments.
    /// </summary>
    private enum BalloonKind { Review, Recording, Security, KeepsRunning, Update }

    /// <summary>
    /// Installation is the only trigger that reports new findings alone and that re-arms the timer
    /// when a check is already running.
    /// </summary>
    private enum CheckTrigger { SignIn, Request, Installation }

    /// <summary>
    /// The live host, or null once Dispose has run; a queued window-closed callback compares itself
    /// with this field before it shows anything.
    /// </summary>
    private static TrayHost? _Current;

    /// <summary>
    /// Owned by this host for its whole lifetime and released only in Dispose, so a second start in
    /// the same session waits or gives up.
    /// </summary>
    private readonly Mutex _Mutex;
    private readonly EventWaitHandle _ExitEvent;
    private readonly global::MelsaRa.Shared.Lib.UI.Support.NativeNotifyIcon _Icon;
    /// <summary>
    /// Registrations on the thread pool that turn the named events into calls on the UI dispatcher;
    /// both are unregistered in Dispose before their events are disposed.
    /// </summary>
    private readonly RegisteredWaitHandle _ExitWait;
    private readonly EventWaitHandle _WindowClosedEvent;
    private readonly RegisteredWaitHandle _WindowClosedWait;

    // One check at a time: the sign-in check and the installation monitor firing in quick succession
    // must not run the engine twice.
    private int _Checking;
    /// <summary>
    /// Empty when enforcement is off, so Dispose can loop over it without a null check.
    /// </summary>
    private readonly IInstallationMonitor[] _Monitors;
    /// <summary>
    /// Debounce timer: each installation notice restarts it, so a burst of installations leads to a
    /// single check.
    /// </summary>
    private readonly DispatcherTimer _MonitorTimer;
    /// <summary>
    /// Example: notices at 0 s, 10 s and 25 s restart the timer each time, and the check runs at
    /// about 55 s.
    /// </summary>
    private static readonly TimeSpan MonitorQuietPeriod = TimeSpan.FromSeconds(30);
    private readonly BackgroundRecorder? _Recorder;
    /// <summary>
    /// Starts as Review, so a balloon click before any other kind was recorded opens the review
    /// page.
    /// </summary>
    private BalloonKind _LastBalloon = BalloonKind.Review;
    private readonly global::MelsaRa.AppBuster.Premium.Lib.Updates.TrayUpdateCheck _UpdateCheck;
    private readonly CveWatcher? _Watcher;

    /// <summary>
    /// Starts the tray process when it is needed. Returns whether it did; it does nothing without a
    /// Premium license, when the tray is not needed or when another tray keeps running in this session.
    /// </summary>
public static bool TryStart()
    {
        // Enforcement belongs to Premium only. /tray is meant to be started by the engine; without a
        // license the process exits instead of guarding anything.
        if (!PremiumLicense.IsLicensed)
        {
                        Logging.Internals.Log?.Info("Tray: Premium not available ({0}); exiting.", PremiumLicense.Source);
            return false;
        }

        // Nothing to guard, so the method returns before it takes the mutex and a later start can
        // still claim it.
        if (!Enforcement.TrayNeeded)
    {
            Logging.Internals.Log?.Info("Tray: keep removed apps removed and installation logs in the background are off; exiting.");
        return false;
    }

    // The host asks for initial ownership, but it gets ownership only when this call created the
    // mutex, which is what 'created' reports. The Local prefix scopes the name to the current
    // session.
    var mutex = new Mutex(true, "Local\\IxlaRa.Enforcement.Tray", out bool created);

    if (!created)
    {
        // When another holder exists, the host tries for up to five seconds to acquire the mutex;
        // if that fails, this handle is released and no host is built.
        if (!WaitForPredecessor(mutex))
        {
            Logging.Internals.Log?.Info("Tray: already running in this session; exiting.");

            mutex.Dispose();

            return false;
        }
    }

    // The static field keeps the instance reachable while the application runs with no window.
    _Current = new TrayHost(mutex);

    return true;
}

    /// <summary>
    /// Waits for the running tray process to go away instead of giving up at once.
    /// /tray stops the old host first and starts the new one right away, so the mutex is in most
    /// cases still held by the host that is on its way out; ending immediately would drop enforcement
    /// until the next sign-in.
    /// </summary>
    private static bool WaitForPredecessor(Mutex mutex)
    {
        try
        {
            // Returns true when the older host released the mutex in time and this thread now owns
            // it, and false after five seconds.
            return mutex.WaitOne(TimeSpan.FromSeconds(5));
        }
        catch (AbandonedMutexException)
        {
            // The previous owner ended without releasing the mutex, but the wait still hands
            // ownership to this thread, so the new host can proceed.
            return true;
        }
    }

    /// <summary>
    /// Priority order: enforcement text first, then recording, and the CVE text only when neither
    /// of the other two is on.
    /// </summary>
    private static string IdleTooltip =>
        Enforcement.IsOn
            ? Resources.Tray_Tooltip
            : BackgroundRecording.IsOn
                ? Resources.Tray_Tooltip_Recording
                : Resources.Tray_Tooltip_Cve;

    private void OnRecordingStarted(string setup)
    {
        // While an installation is being recorded, the tooltip names the setup;
        // OnRecordingFinished restores the idle text.
        _Icon.ToolTipText = string.Format(CultureInfo.CurrentCulture, Resources.Tray_Recording_Running, setup);
    }

    private void OnRecordingFinished(InstallationLog log)
    {
        _Icon.ToolTipText = IdleTooltip;

        // An empty log restores the tooltip but shows no balloon.
        if (log.IsEmpty)
        {
            return;
        }

        // Set before the balloon appears; a click on it reaches the final else branch of the click
        // handler and starts the main program plainly.
        _LastBalloon = BalloonKind.Recording;

        _Icon.ShowBalloonTip(
            15_000,
            Resources.Tray_Recording_Title,
            string.Format(CultureInfo.CurrentCulture, Resources.Tray_Recording_Saved, log.ProgramName, log.Entries.Count),
            global::MelsaRa.Shared.Lib.UI.Support.TrayBalloonIcon.Info);
    }

/// <summary>
/// The steps run in this order because CheckNow may restart _MonitorTimer and may show a balloon,
/// so both the timer and the icon exist before the sign-in check is started.
/// </summary>
private TrayHost(Mutex mutex)
    {
        _Mutex = mutex;

        // The tray runs without a window; it ends only on an explicit shutdown.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Another process signals this named auto-reset event to end the host.
        _ExitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\IxlaRa.Enforcement.Exit");

        // The wait callback runs on a thread-pool thread, so Exit is posted to the dispatcher;
        // executeOnlyOnce is true because one exit is all that can happen.
        _ExitWait = ThreadPool.RegisterWaitForSingleObject(_ExitEvent, (_, _) =>
                Application.Current.Dispatcher.BeginInvoke(() => Exit("turned off")),
            null, Timeout.Infinite, executeOnlyOnce: true);

        // Signalled when the main program's window closes; it stays registered (executeOnlyOnce
        // false) because the window can close many times, and ShowKeepsRunningHint decides whether
        // to act.
        _WindowClosedEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\IxlaRa.Enforcement.WindowClosed");

        _WindowClosedWait = ThreadPool.RegisterWaitForSingleObject(_WindowClosedEvent, (_, _) =>
                Application.Current.Dispatcher.BeginInvoke(ShowKeepsRunningHint),
            null, Timeout.Infinite, executeOnlyOnce: false);

        bool enforcement = Enforcement.IsOn;

        var icon = new NativeNotifyIcon(PremiumIntegration.Host.ApplicationIconUri, IdleTooltip);

        // The menu is built once here, from the state read at start; later changes to the switches
        // do not alter it.
        icon.ContextMenu = BuildMenu(enforcement);

        icon.LeftClickCommand = new RelayCommand(OpenAppBuster);

        _Icon = icon;

        // Routes a click by _LastBalloon: Review opens the review page, Security passes
        // /showsecurity, Update passes /offerupdate, and any other kind starts the main program
        // without arguments.
        _Icon.BalloonTipClicked += (_, _) =>
        {
            if (_LastBalloon == BalloonKind.Review)
            {
                OpenReview();
            }
            else if (_LastBalloon == BalloonKind.Security)
            {
                StartAppBuster("/showsecurity");
            }
            else if (_LastBalloon == BalloonKind.Update)
            {
                StartAppBuster("/offerupdate");
            }
            else
            {
                OpenAppBuster();
            }
        };

        _MonitorTimer = new DispatcherTimer { Interval = MonitorQuietPeriod };
        _MonitorTimer.Tick += (_, _) =>
        {
            // Stopped first so the tick fires once per quiet period instead of repeating every 30
            // s.
            _MonitorTimer.Stop();

            CheckNow(CheckTrigger.Installation);
        };

        if (enforcement)
        {
            Logging.Internals.Log?.Info(
            "Tray: started for keep removed apps removed (profile '{0}').", Enforcement.ProfilePath);

            // This first check runs before the monitors start, so installations made while it runs
            // reach the debounce timer and, if needed, its retry.
            CheckNow(CheckTrigger.SignIn);

            _Monitors = new IInstallationMonitor[]
            {
                new RegistryInstallationMonitor(),
                new StorePackageInstallMonitor()
            };

            foreach (var monitor in _Monitors)
            {
                // Handlers are attached before Start, so an event raised during start-up is not
                // lost.
                monitor.InstallationChanged += OnInstallationChanged;

                monitor.Start();
            }

            // IsActive shows whether each monitor could actually start watching; an inactive one
            // is only logged.
            Logging.Internals.Log?.Info(
                "Tray: watching installations ({0}).",
                string.Join(", ", _Monitors.Select(m => m.GetType().Name + ": " + (m.IsActive ? "active" : "not available"))));
        }
        else
        {
            _Monitors = [];
        }

        // Recording keeps running in the background on its own, whether or not enforcement is on.
        if (BackgroundRecording.IsOn)
        {
            // The recorder is given the UI dispatcher; its Started and Finished handlers change
            // the icon directly.
            _Recorder = new BackgroundRecorder(Application.Current.Dispatcher);

            _Recorder.Started += OnRecordingStarted;

            _Recorder.Finished += OnRecordingFinished;

            _Recorder.Start();

            Logging.Internals.Log?.Info("Tray: recording installations in the background.");
        }

        // The update check reports a newer published version.
        _UpdateCheck = new TrayUpdateCheck(Application.Current.Dispatcher);

        _UpdateCheck.UpdateFound += OnUpdateFound;

        // The CVE watch also runs without enforcement; it has its own switches.
        if (CveWatcher.IsOn)
        {
            // The shared lock makes the watcher's use of the package list take turns with the
            // enforcement check's refresh.
            _Watcher = new CveWatcher(Application.Current.Dispatcher, _AppListLock);

            _Watcher.Alert += OnCveAlert;
        }
    }

    private void OnUpdateFound(Version version)
    {
        _LastBalloon = BalloonKind.Update;

        _Icon.ShowBalloonTip(
            30_000,
            Resources.Tray_Balloon_Update_Title,
            string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Resources.Tray_Balloon_Update_Text,
                version.Build >= 0 ? version.ToString(3) : version.ToString()),
            global::MelsaRa.Shared.Lib.UI.Support.TrayBalloonIcon.Info);
    }

private void OnCveAlert(CveAlert alert)
    {
        // Example: seven programs show the first five names followed by ", …", while the count
        // argument still says 7.
        var shown = string.Join(", ", alert.Programs.Take(BalloonNames))
            + (alert.Programs.Count > BalloonNames ? ", …" : string.Empty);

        _LastBalloon = BalloonKind.Security;

        _Icon.ShowBalloonTip(
            30_000,
            Resources.Tray_Balloon_Cve_Title,
            string.Format(CultureInfo.CurrentCulture, Resources.Tray_Balloon_Cve_Text, alert.Programs.Count, shown),
            global::MelsaRa.Shared.Lib.UI.Support.TrayBalloonIcon.Warning);
    }

    private void OnInstallationChanged(object? sender, InstallationEvent e)
    {
        // Removals are ignored; only a new installation can bring back a removed app.
        if (!e.Installed)
        {
            return;
        }

        // Monitor events may arrive off the UI thread, but the DispatcherTimer has to be handled
        // on its own dispatcher.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            Logging.Internals.Log?.Info(
                "Tray: installation noticed: {0}", e.DisplayName);

            // Stop followed by Start restarts the full 30 s interval instead of keeping an earlier
            // deadline.
            _MonitorTimer.Stop();
            _MonitorTimer.Start();
        });
    }

    private ContextMenu BuildMenu(bool enforcement)
    {
        var menu = new ContextMenu();

        // The discard arm covers Exit and any other value, so each entry yields some menu item.
        void Add(TrayMenuEntry entry) => menu.Items.Add(entry switch
        {
            TrayMenuEntry.Separator => new Separator(),

            TrayMenuEntry.Open => MenuItem(Resources.Tray_Menu_Open, OpenAppBuster, bold: true),
            TrayMenuEntry.Identify => MenuItem(Resources.Tray_Menu_Identify, () => StartAppBuster("/identify")),
            TrayMenuEntry.CheckRemoved => MenuItem(Resources.Tray_Menu_Check, () => CheckNow(CheckTrigger.Request)),
            TrayMenuEntry.ShowSecurity => MenuItem(Resources.Tray_Menu_Security, () => StartAppBuster("/showsecurity")),
            TrayMenuEntry.InstallLogs => MenuItem(Resources.Tray_Menu_InstallLogs, () => StartAppBuster("/installlogs")),
            TrayMenuEntry.About => MenuItem(Resources.Tray_Menu_About, () => StartAppBuster("/about")),
            TrayMenuEntry.OnlineHelp => MenuItem(Resources.Tray_Menu_OnlineHelp, PremiumIntegration.Host.OpenOnlineHelp),
            _ => MenuItem(Resources.Tray_Menu_Exit, ConfirmExit),
        });

        // TrayMenu decides which entries appear and in what order; this method only turns them
        // into WPF items.
        foreach (var entry in TrayMenu.Entries(enforcement, Enforcement.CveWatcherOn, BackgroundRecording.IsOn))
        {
            Add(entry);
        }

        return menu;
    }

    /// <summary>
    /// Bold marks the default entry, which matches the left-click action of the icon.
    /// </summary>
    private static MenuItem MenuItem(string header, Action action, bool bold = false)
    {
        var item = new MenuItem { Header = header };

        if (bold)
        {
            item.FontWeight = FontWeights.Bold;
        }

        // The click handler ignores its event arguments and just runs the given action.
        item.Click += (_, _) => action();

        return item;
    }

    private void ConfirmExit()
    {
        // The ask-once flag lives in AppBuster's data folder.
        var dataPath = PremiumIntegration.Host.DataPath;
        var startsAtSignIn = Enforcement.StartsAtSignIn;

        // The question is asked only while the marker file is absent; once it exists, the menu
        // entry exits straight away.
        if (TrayExitConfirmation.ShouldAsk(dataPath))
        {
            var buttons = new MessageBoxEx.MessageBoxButtonOverride
            {
                Button2 = Resources.Tray_Exit_Button,
                Button4 = global::MelsaRa.Shared.Lib.UI.Properties.Resources.Button_Cancel,
                DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button2,
                CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button4,
                CheckBoxText = Resources.Tray_Exit_DoNotAsk
            };

            // The wording depends on whether the tray comes back at the next sign-in, which also
            // picks the reason logged by Exit below.
            var text = startsAtSignIn
                ? Resources.Tray_Exit_Text
                : Resources.Tray_Exit_Text_NoAutostart;

            // The "do not ask" box starts checked, so a plain confirmation also stops future
            // questions.
            var (result, doNotAsk) = MessageBoxEx.Show(
                text,
                Resources.Tray_Exit_Title,
                buttons,
                icon: MessageBoxImage.Question,
                checkboxChecked: true,
                useCheckbox: true);

            // Anything other than Yes, including cancel, leaves the tray running and stores
            // nothing.
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // The marker is written only after a confirmed exit, so a cancelled dialog never
            // silences the question.
            if (doNotAsk)
            {
                TrayExitConfirmation.DoNotAskAgain(dataPath);
            }
        }

        Exit(startsAtSignIn
            ? "ended by the user until the next sign-in"
            : "ended by the user until AppBuster is opened again (no autostart)");
    }

    private void CheckNow(CheckTrigger trigger)
    {
        // One at a time: the sign-in check and the installation monitor can fire in quick succession
        // and must not run the engine twice.
        if (Interlocked.Exchange(ref _Checking, 1) == 1)
        {
            // Sign-in and request triggers are simply dropped here; only an installation trigger
            // re-arms the timer for another attempt 30 s later.
            if (trigger == CheckTrigger.Installation)
            {
                // A quieter moment passed over by the check that is running: look again once it is
                // over, so a batch that finishes during a running check is not left unseen.
                _MonitorTimer.Start();
            }

            return;
        }

        // The check runs on a worker thread; whatever touches the icon, the timer or the settings
        // is sent back to the dispatcher.
        Task.Run(() =>
        {
            try
            {
                var profile = Enforcement.LoadProfile();

                // With no profile there is nothing to compare against: no balloon, no build
                // update, and the finally block still clears the flag.
                if (profile == null)
                {
                    return;
                }

                // Refreshed like the main window does: apps registered or removed since the engine's
                // own run count as well.
                var build = Enforcement.CurrentWindowsBuild();

                // The feature-update wording means the build changed since the check was last run,
                // i.e. Windows was updated in between.
                var featureUpdate =
                    EnforcementCheck.IsFeatureUpdate(PremiumIntegration.Host.Settings.EnforcementLastWindowsBuild, build);

                EnforcementCheckResult result;

                // The shared package list is re-initialised and read under the lock, so a CVE
                // watch refresh cannot change it in the middle of the comparison.
                lock (_AppListLock)
                {
                    // The list is initialised for the current user's SID; when the user has no
                    // SID, null is passed.
                    PremiumIntegration.Host.AppPackageList.Init(WindowsIdentity.GetCurrent().User?.Value);

                    // A null ads state, meaning unreadable, is passed on to the check as it is.
                    result = EnforcementCheck.Check(profile, PremiumIntegration.Host.AppPackageList,
                        StartMenuAdsStateOrNull());
                }

                Logging.Log? log =
                    Logging.Internals.Log;

                if (log != null)
                {
                    // Request is the default arm, so any trigger other than sign-in or
                    // installation is logged as on request.
                    var triggerName = trigger switch
                    {
                        CheckTrigger.SignIn => "sign-in",
                        CheckTrigger.Installation => "installation noticed",
                        _ => "on request"
                    };

                    log.Info(
                        "Tray check ({0}{1}): {2} enforced apps back{3}.",
                        triggerName,
                        featureUpdate ? ", after the feature update to build " + build : string.Empty,
                        result.ReturnedApps.Count,
                        result.StartMenuAdsReturned ? ", Start menu ads no longer blocked" : string.Empty);
                }

                foreach (var match in result.ReturnedApps)
                {
                    Logging.Internals.Log?.Info(
                        "Tray check: back: {0} [{1}]",
                        match.App.DisplayName,
                        match.App.IsDesktopApp ? "desktop" : match.App.FamilyName);
                }

                // A null build or an unchanged one leaves the settings untouched.
                if (build != null && build != PremiumIntegration.Host.Settings.EnforcementLastWindowsBuild)
                {
                    // Only after a check has run under this build; a tray start that finds nothing
                    // returned must not hide the next build's change.
                    PremiumIntegration.Host.Settings.EnforcementLastWindowsBuild = build;

                    // Invoke waits until the dispatcher has saved, so the worker ends only after
                    // the new build is written.
                    Application.Current.Dispatcher.Invoke(() => PremiumIntegration.Host.Settings.Save());
                }

                // Notify runs on the dispatcher because it replaces _Reported and shows the
                // balloon; only checks from an installation ask for new findings alone.
                Application.Current.Dispatcher.BeginInvoke(() => Notify(result, featureUpdate,
                    trigger == CheckTrigger.Installation));
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so a failed check ends quietly and a later
                // trigger can try again.
                Logging.Internals.Log?.Error("Tray check failed: {0}", e.ToString());
            }
            finally
            {
                // Cleared in finally so that an exception or an early return does not block all
                // later checks.
                Interlocked.Exchange(ref _Checking, 0);
            }
        });
    }

    // What has been reported already: checks after an installation notify only about findings that
    // were not reported before.
    private HashSet<string> _Reported = new(StringComparer.OrdinalIgnoreCase);

    // The shared package list is refreshed under this lock; the CVE watch gets the same one.
    private readonly object _AppListLock = new();

    private void Notify(EnforcementCheckResult result, bool featureUpdate, bool onlyNew)
    {
        // Builds the set of keys that identify this check's findings; it is compared with the
        // previous check's set below.
        var found = EnforcementCheck.FindingKeys(result);

        // Example: the previous set {A, B} and the new set {B, C} give true because C is new; {B}
        // alone would give false.
        bool hasNew = found.Except(_Reported, StringComparer.OrdinalIgnoreCase).Any();

        // The set is replaced, not merged, and before any early return: a finding that disappears
        // and later comes back counts as new again.
        _Reported = found;

        // Sign-in and request checks report any findings, including ones shown before;
        // installation checks report only when something is new.
        if (!result.HasFindings || (onlyNew && !hasNew))
        {
            return;
        }

        // The display name is preferred, then the profile entry's name; empty names are dropped
        // and duplicates are removed by exact text.
        var names = result.ReturnedApps
            .Select(m => m.App.DisplayName ?? m.Entry.Name ?? string.Empty)
            .Where(n => n.Length > 0)
            .Distinct()
            .ToList();

        if (result.StartMenuAdsReturned)
        {
            // Returned Start menu ads count as one more name, both in the list and in the number
            // shown.
            names.Add(Resources.Tray_StartMenuAds);
        }

        // Example: six names show five, then ", …", while the count argument says 6.
        var shown = string.Join(", ", names.Take(BalloonNames))
            + (names.Count > BalloonNames ? ", …" : string.Empty);

        var title = featureUpdate ? Resources.Tray_Balloon_Title_Update : Resources.Tray_Balloon_Title;
        var text = string.Format(CultureInfo.CurrentCulture, Resources.Tray_Balloon_Text, names.Count, shown);

        _LastBalloon = BalloonKind.Review;

        _Icon.ShowBalloonTip(30_000, title, text, global::MelsaRa.Shared.Lib.UI.Support.TrayBalloonIcon.Warning);
    }

    // The Start menu ads state of the session user. Null when the state cannot be read: the tray
    // never changes the setting.
    private static StartMenuAdsState? StartMenuAdsStateOrNull()
    {
        try
        {
            // The blocker is disposed when the method returns, whether the state was read or not.
            using var blocker = StartMenuAdsBlocker.ForSessionUser();

            return blocker.GetState();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Opens AppBuster on its review page of the applications that came back.
    /// </summary>
    private static void OpenReview() => StartAppBuster("/reviewenforced");

    /// <summary>
    /// An empty argument string opens the main program on its default page.
    /// </summary>
    private static void OpenAppBuster() => StartAppBuster(string.Empty);

    private static void StartAppBuster(string arguments)
    {
        try
        {
            var processPath = Environment.ProcessPath;

            if (processPath != null)
            {
                // The program starts its own executable again with the given arguments; when the
                // executable path is unknown, nothing is started.
                Process.Start(new ProcessStartInfo(processPath, arguments) { UseShellExecute = false });
            }
        }
        catch (Exception e)
        {
            // A failure is only logged; a menu click or balloon click does nothing visible in that
            // case.
            Logging.Internals.Log?.Info("Tray: starting AppBuster failed: {0}", e.Message);
        }
    }

    private void ShowKeepsRunningHint()
    {
        var dataPath = PremiumIntegration.Host.DataPath;

        // The post may arrive after Dispose has set _Current to null; the hint is shown at most as
        // often as TrayCloseHint allows.
        if (_Current != this || !TrayCloseHint.IsDue(dataPath))
        {
            // Shut down in the meantime, or already mentioned on another occasion.
            return;
        }

        // Marked before the balloon is shown, so a second window close that arrives soon after
        // does not repeat the hint.
        TrayCloseHint.MarkShown(dataPath);

        Logging.Internals.Log?.Info("Tray: the main window closed; showing once that the tray keeps running.");

        _LastBalloon = BalloonKind.KeepsRunning;

        _Icon.ShowBalloonTip(
            10_000,
            PremiumIntegration.Host.ProductName,
            Resources.Tray_Close_Balloon,
            global::MelsaRa.Shared.Lib.UI.Support.TrayBalloonIcon.Info);
    }

    private void Exit(string reason)
    {
        Logging.Internals.Log?.Info("Tray: exiting ({0}).", reason);

        // Dispose runs first so that the icon and the mutex are gone before the application shuts
        // down.
        Dispose();

        // An explicit shutdown even with no window open: the icon must not stay behind.
        Application.Current.Shutdown(0);
    }

    /// <summary>
    /// Dispose first stops everything that can raise callbacks, then removes the icon, then closes
    /// the events, and releases the mutex last, so a new host can only take over once this one has
    /// gone quiet.
    /// </summary>
    public void Dispose()
    {
        _UpdateCheck.Dispose();

        _Recorder?.Dispose();
        _Watcher?.Dispose();

        _MonitorTimer.Stop();

        foreach (var monitor in _Monitors)
        {
            monitor.InstallationChanged -= OnInstallationChanged;

            monitor.Stop();

            (monitor as IDisposable)?.Dispose();
        }

        // Unregistered before the events are disposed, so no wait remains on a closed handle.
        _ExitWait.Unregister(null);
        _WindowClosedWait.Unregister(null);

        _Icon.Dispose();

        _ExitEvent.Dispose();
        _WindowClosedEvent.Dispose();

        try
        {
            // If the release throws, the exception is ignored so that the handle is still disposed
            // and _Current is still cleared.
            _Mutex.ReleaseMutex();
        }
        catch
        {
        }

        _Mutex.Dispose();

        // Lets callbacks that are already queued, such as the keeps-running hint, see that this
        // host is gone.
        _Current = null;
    }

    /// <summary>
    /// Adapts an Action to the ICommand that the icon's left click needs; it can always execute.
    /// </summary>
    private sealed class RelayCommand(Action action) : ICommand
    {
        private readonly Action _Action = action;

        /// <summary>
        /// The accessors are empty because the result of CanExecute never changes.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => _Action();
    }
}

/// <summary>
/// The tray process' context menu.
/// </summary>
internal static class TrayMenu
{
    /// <summary>
    /// The entries of the tray's menu in display order.
    /// </summary>
    public static IReadOnlyList<TrayMenuEntry> Entries(bool enforcement, bool securityWatcher, bool recording)
    {
        // Example: with enforcement alone the menu is Open, Identify, separator, CheckRemoved,
        // separator, About, OnlineHelp, separator, Exit.
        var entries = new List<TrayMenuEntry> { TrayMenuEntry.Open, TrayMenuEntry.Identify };

        // With all three switches off, this block and its separator are skipped, so two separators
        // never follow each other.
        if (enforcement || securityWatcher || recording)
        {
            entries.Add(TrayMenuEntry.Separator);

            if (enforcement)
            {
                entries.Add(TrayMenuEntry.CheckRemoved);
            }

            if (securityWatcher)
            {
                entries.Add(TrayMenuEntry.ShowSecurity);
            }

            if (recording)
            {
                entries.Add(TrayMenuEntry.InstallLogs);
            }
        }

        entries.Add(TrayMenuEntry.Separator);
        entries.Add(TrayMenuEntry.About);
        entries.Add(TrayMenuEntry.OnlineHelp);
        entries.Add(TrayMenuEntry.Separator);
        entries.Add(TrayMenuEntry.Exit);

        return entries;
    }
}

/// <summary>
/// The ask-once flag behind the tray's exit confirmation, kept as a marker file in AppBuster's data folder.
/// </summary>
internal static class TrayExitConfirmation
{
    /// <summary>
    /// Only the existence of the file matters; ShouldAsk never reads its content.
    /// </summary>
    private const string FileName = "TrayExit.DoNotAsk";

    private static string FilePath(string dataPath) => Path.Combine(dataPath, FileName);

    public static bool ShouldAsk(string dataPath) => !File.Exists(FilePath(dataPath));

    public static void DoNotAskAgain(string dataPath)
    {
        try
        {
            // Creates the data folder when it is missing, so the write does not fail on a fresh
            // profile; it does nothing when the folder exists.
            Directory.CreateDirectory(dataPath);

            // The content is just a timestamp in sortable invariant form.
            File.WriteAllText(FilePath(dataPath), DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
        }
        catch (Exception e)
        {
            // When the file cannot be written, the question simply comes back at the next exit.
            Logging.Internals.Log?.Info("Tray: \"do not ask again\" could not be stored: {0}", e.Message);
        }
    }
}
