/*
 * Keeps one cached license client and one cached license status, both guarded by Gate, and every
 * reader, the online check and the client calls such as the wizard or revoking go through them.
 * Status is evaluated lazily from the stored license. ValidateOnline and UseClient later replace
 * it and raise StatusChanged when it differs. StartGate guards only the two cached tasks, so each
 * check is started at most once while it runs. The store, machine ID and check switch are settable
 * hooks, and Reset puts all of it back to its first state.
 */
using System.IO;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.License.ClientLib;
using MelsaRa.License.SharedLib;
using MelsaRa.Shared.Lib.Base.Security;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.AppBuster.Premium.Lib.Licensing;

/// <summary>
/// Connects the Premium license to the Premium entry points.
///
/// The online check runs in the background at application start (StartOnlineValidation). Premium stays enabled while the
/// license service cannot be reached. The stored license stays in force until a check confirms otherwise.
/// </summary>
public static class PremiumLicensing
{
    /// <summary>
    /// Created on first use by GetClient and reused until Reset. It is only touched while Gate is
    /// held.
    /// </summary>
    private static AppBusterClientLicense _Client;
    /// <summary>
    /// Null until first evaluated. It is written under Gate and read without it by Known.
    /// </summary>
    private static LicenseStatus _Status;

    // The running online check. The registration wizard and revoking wait for it.
    private static Task<LicenseStatus> _OnlineCheck;
    /// <summary>
    /// Unlike _OnlineCheck, this task stays cached after it completes, and only Reset clears it.
    /// </summary>
    private static Task<LicenseStatus> _StoredEvaluation;

    /// <summary>
    /// Guards _Client and _Status, including the service call in ValidateOnline.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Guards only the two task fields. Reset takes it while already holding Gate.
    /// </summary>
    private static readonly object StartGate = new object();

    /// <summary>Environment variable that holds a simulated license state.</summary>
    public const string DebugSimulateVariable = "OOAPB_LICENSE_SIMULATE";

    /// <summary>Raised when the evaluated license state changes.</summary>
    public static event EventHandler<LicenseStatus> StatusChanged;

    /// <summary>
    /// The license state. It is evaluated from the stored license on first access, and later updated by the online
    /// check and by client calls. Readers block until it is evaluated. Callers that must not wait use Known or
    /// EvaluateInBackground.
    /// </summary>
    public static LicenseStatus Status
    {
        get
        {
            // The first reader evaluates the stored license inside the lock. Readers arriving at
            // the same time wait and then get the same cached object.
            lock (Gate) { return _Status ?? (_Status = EvaluateStoredLicense()); }
        }
    }

    /// <summary>The state known so far. It is null before Status has been evaluated.</summary>
    public static LicenseStatus Known => Volatile.Read(ref _Status);

    /// <summary>
    /// Evaluates Status in the background. The task is cached, so repeated calls return the first task.
    /// </summary>
    public static Task<LicenseStatus> EvaluateInBackground()
    {
        // The ??= runs under StartGate, so two concurrent first callers cannot start two tasks.
        lock (StartGate)
            return _StoredEvaluation ??= Task.Run(() =>
            {
                LicenseStatus status = Status;
                Log?.Info("Premium license: {0} ({1})", status.IsLicenseValid ? "valid" : "not valid, Premium functions run anyway", status.Describe());
                return status;
            });
    }

    /// <summary>
    /// Runs one online check at a time. While a check runs, callers get the same task. Once it has completed, the next
    /// call starts a new check.
    /// </summary>
    public static Task<LicenseStatus> ValidateOnlineAsync()
    {
        lock (StartGate)
        {
            // A completed check, faulted or not, is replaced on the next call. For example, a
            // check that failed earlier is run again rather than returned again.
            if (_OnlineCheck is { IsCompleted: false })
                return _OnlineCheck;

            return _OnlineCheck = Task.Run(ValidateOnline);
        }
    }

    /// <summary>
    /// Connects PremiumLicense to this licensing, so the About dialog shows the Premium license state. The start uses
    /// PremiumIntegration.ConfigurePremiumLicensing instead, which keeps the Premium functions behind the license state.
    /// </summary>
    public static void ConnectPremiumLicense()
    {
        // The Premium functions always run. Source shows the license state.
        PremiumLicense.Configure(() => true, () => Status.Describe());
    }

    /// <summary>Called at application start so the license check runs in the background. The application opens regardless of the result.</summary>
    public static void StartOnlineValidation()
    {
        // The continuation only logs. A faulted check leaves Status unchanged, and the caller gets
        // no task back to observe it.
        ValidateOnlineAsync().ContinueWith(
            t =>
            {
                if (t.IsFaulted)
                    Log?.Warning("License check failed: {0}", t.Exception?.GetBaseException().Message ?? "unknown error");
            },
            TaskScheduler.Default);
    }

    /// <summary>
    /// Asks the license service and re-evaluates the license state.
    /// </summary>
    private static LicenseStatus ValidateOnline()
    {
        // Reading Status first makes sure a stored-license state exists, both to compare against
        // and to return when the service is not asked.
        LicenseStatus before = Status;

        // When the check is switched off or no product is configured, the service is never asked.
        if (!CheckEnabled() || !PremiumProduct.IsConfigured)
            return before;

        LicenseStatus status;

        // The service call runs inside Gate, so Status readers and other client calls wait until
        // it returns.
        lock (Gate)
        {
            AppBusterClientLicense client = GetClient();

            // If the service cannot be reached, the stored answer stays.
            try
            {
                client.ValidateLicense();
            }
            catch (Exception ex)
            {
                Log?.Info("License service not reachable, the stored license stays: {0}", ex.Message);
            }

            // Evaluated whether or not the call above succeeded, so an unreachable service leaves
            // the state the client already held.
            status = Evaluate(client);
            _Status = status;
        }

        // The event is raised after Gate is released, on the thread that ran the check, which is a
        // pool thread when started through ValidateOnlineAsync.
        if (status != before)
        {
            Log?.Info("Premium license: {0} (was: {1})", status.Describe(), before.Describe());
            StatusChanged?.Invoke(null, status);
        }

        return status;
    }

    /// <summary>The wizard gate: the check is on and the product is configured.</summary>
    public static bool CanRegister => CheckEnabled() && PremiumProduct.IsConfigured;

    /// <summary>
    /// Runs a client call (the wizard, revoking a license) once the pending online check is done, waiting at most
    /// 15 seconds for it. Afterwards it re-evaluates the state and logs it before and after.
    /// </summary>
    internal static void UseClient(Action<AppBusterClientLicense> action, string reason)
    {
        // Without the check or a configured product, the action is not run at all.
        if (!CanRegister)
            return;

        Task<LicenseStatus> pending;
        // Only the task reference is read under StartGate. The wait itself happens outside any
        // lock.
        lock (StartGate) { pending = _OnlineCheck; }
        // Wait throws when the check faulted and returns false after 15 seconds. In both cases the
        // action still runs.
        try { pending?.Wait(TimeSpan.FromSeconds(15)); }
        catch { } // hung or failed: the call below decides for itself

        AppBusterClientLicense client;
        lock (Gate) { client = GetClient(); }

        // The action runs without Gate held, so a modal wizard does not block Status readers while
        // it is open.
        action(client);

        LicenseStatus before, status;
        lock (Gate)
        {
            // Uses the cached value instead of Status, so no stored-license evaluation starts just
            // for the comparison. With nothing cached yet, it compares against Unlicensed.
            before = _Status ?? LicenseStatus.Unlicensed;
            status = Evaluate(client);
            _Status = status;
        }

        Log?.Info("Premium license after {0}: {1} (was: {2})", reason, status.Describe(), before.Describe());
        if (status != before)
            StatusChanged?.Invoke(null, status);
    }

    /// <summary>The activation count the service reports (current, allowed). It is null when unlicensed or unknown.</summary>
    internal static (int current, int max)? Activations()
    {
        if (!CanRegister)
            return null;

        lock (Gate)
        {
            try
            {
                OOLicenseResult result = GetClient().GetLicenseResult();
                ActivationsType activations = result?.Activations;
                // Counts are returned only when the service reports a positive maximum. For
                // example, current 2 and max 3 give (2, 3), while max 0 gives null.
                return activations != null && activations.MaxActivations > 0
                    ? (activations.CurrentActivations, activations.MaxActivations)
                    : null;
            }
            catch
            {
                // Any failure while reading the client, including creating it, yields null rather
                // than an exception.
                return null;
            }
        }
    }

    /// <summary>The license serial number with dashes. It is empty when unlicensed or unknown.</summary>
    internal static string SerialNoWithDashes()
    {
        if (!CanRegister)
            return string.Empty;

        lock (Gate)
        {
            // A failure gives an empty string, the same value as when registration is not
            // possible.
            try { return GetClient().GetSerialNoWithDashes(); }
            catch { return string.Empty; }
        }
    }

    /// <summary>
    /// Reads a simulated license state ("trial:DAYS", "expired", "none" or "licensed"). It returns null for anything
    /// else. Dates are relative to the current UTC time.
    /// </summary>
    internal static LicenseStatus ParseSimulation(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Split after trimming and lowercasing, so " Trial:5 " gives the parts trial and 5.
        string[] parts = value.Trim().ToLowerInvariant().Split(':');

        switch (parts[0])
        {
            // A failed guard falls through to default, so "trial:0" or "trial:x" return null.
            // "trial:5" gives a trial with 5 days left, ending five days from now.
            case "trial" when parts.Length == 2 && int.TryParse(parts[1], out int days) && days > 0:
                return new LicenseStatus(LicenseState.Trial, days, DateTime.UtcNow.AddDays(days), string.Empty);

            // Extra parts are ignored here, so "expired:9" still gives an expired trial that ended
            // one day ago.
            case "expired":
                return new LicenseStatus(LicenseState.TrialExpired, -1, DateTime.UtcNow.AddDays(-1), string.Empty);

            case "none":
                return LicenseStatus.Unlicensed;

            case "licensed":
                return new LicenseStatus(LicenseState.Licensed, 0, null, "TEST");

            default:
                return null;
        }
    }

    /// <summary>
    /// Order matters: a switched-off check counts as licensed even when no product is configured.
    /// </summary>
    private static LicenseStatus EvaluateStoredLicense()
    {
        if (!CheckEnabled())
            return LicenseStatus.LicensedByBuild;

        if (!PremiumProduct.IsConfigured)
            return LicenseStatus.NotConfigured;

        try
        {
            return Evaluate(GetClient());
        }
        catch (Exception ex)
        {
            // Unlicensed for the UI state, but the Premium functions run anyway.
            Log?.Warning("Stored license could not be read: {0}", ex.Message);
            return LicenseStatus.Unlicensed;
        }
    }

    private static LicenseStatus Evaluate(AppBusterClientLicense client)
    {
        try
        {
            // Any failure, including one from the MachineID hook, becomes Unlicensed instead of an
            // exception.
            return LicenseStatus.Evaluate(client.GetLicenseResult(), MachineID, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            Log?.Warning("License block could not be evaluated: {0}", ex.Message);
            return LicenseStatus.Unlicensed;
        }
    }

    private static AppBusterClientLicense GetClient()
    {
        // Callers hold Gate, so only one client is created. The public key is set before the
        // client is constructed, and set again when a client is created after Reset.
        if (_Client == null)
        {
            // Once per client.
            AppBusterClientLicense.UsePublicKey(PremiumProduct.PublicKey);
            _Client = new AppBusterClientLicense(StoreFactory(), PremiumProduct.ProductID);
        }

        return _Client;
    }

    /// <summary>
    /// The user license comes first; it is the user's own trial and needs no permissions. The machine license comes
    /// second; the installer sets it for everyone on this machine. Write-backs update the user store, and an elevated
    /// process also updates the machine store.
    /// </summary>
    private static ILicenseStore DefaultStore() => new UserThenMachineLicenseStore(
        new FileLicenseStore(Path.Combine(PremiumIntegration.Host.DataPath, PremiumProduct.LicenseFileName)),
        new FileLicenseStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                          "MelsaRa", "OO AppBuster", PremiumProduct.LicenseFileName)),
        () => UserRole.IsAdministrator);

    /// <summary>The license check is on by default.</summary>
    private static bool DefaultCheckEnabled() => true;

    /// <summary>
    /// Takes Gate and then StartGate, clears both caches and restores the hooks and the event.
    /// Tasks already running go on; only their references are dropped, so the next call starts a
    /// new task.
    /// </summary>
    internal static void Reset()
    {
        lock (Gate)
        {
            _Client = null;
            _Status = null;

            lock (StartGate)
            {
                _OnlineCheck = null;
                _StoredEvaluation = null;
            }

            StoreFactory = DefaultStore;
            MachineID = () => MelsaRa.License.ClientLib.FingerPrint.MachineID;
            CheckEnabled = DefaultCheckEnabled;
            StatusChanged = null;
        }
    }

    /// <summary>Creates the license store.</summary>
    internal static Func<ILicenseStore> StoreFactory { get; set; } = DefaultStore;

    /// <summary>Provides the machine ID.</summary>
    internal static Func<string> MachineID { get; set; } = () => MelsaRa.License.ClientLib.FingerPrint.MachineID;

    // Whether the license check runs. When it is false, the build counts as licensed.
    internal static Func<bool> CheckEnabled { get; set; } = DefaultCheckEnabled;
}
