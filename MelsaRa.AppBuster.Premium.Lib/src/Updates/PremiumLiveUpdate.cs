using System.Windows.Media;
using MelsaRa.License.LiveUpdateLib.Logic;
using Microsoft.Win32;

namespace MelsaRa.AppBuster.Premium.Lib.Updates;

/// <summary>
/// The program's update check through the maker's update library: checks for a newer version,
/// remembers the last outcome and offers the download, which drives the window through the
/// action the window hands to <see cref="Start"/>.
/// </summary>
public static class PremiumLiveUpdate
{
    /// <summary>A check asked for sooner than this after the last one is not repeated.</summary>
    private static readonly TimeSpan MinimumCheckInterval = TimeSpan.FromMinutes(1);

    private static readonly HashSet<Version> _Acknowledged = [];
    private static string _ProductName = string.Empty;
    private static Version _Version = new(0, 0);
    private static bool _Enabled;
    private static Action<LiveUpdateInfo.DownloadRequestEnum>? _HandleAction;

    public static bool IsStarted { get; private set; }
    public static bool AllUpdateNoticesSuppressed { get; set; }
    public static Version? NewVersionAvailable { get; private set; }
    public static bool IsUpdateAvailable => NewVersionAvailable != null;
    public static LiveUpdate.CheckOutcomeEnum? LastCheckOutcome { get; private set; }
    public static bool LastCheckAnswered => LastCheckOutcome is LiveUpdate.CheckOutcomeEnum.UpToDate or LiveUpdate.CheckOutcomeEnum.UpdateAvailable;
    public static DateTime? LastCheckAttemptUtc { get; private set; }

    /// <summary>The executable of the installed copy, from the product's uninstall entry; null when none is found.</summary>
    public static string? InstalledExePath
    {
        get
        {
            if (!OperatingSystem.IsWindows() || _ProductName.Length == 0)
                return null;
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using var uninstall = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                foreach (var name in uninstall?.GetSubKeyNames() ?? [])
                {
                    using var entry = uninstall!.OpenSubKey(name);
                    if (string.Equals(entry?.GetValue("DisplayName") as string, _ProductName, StringComparison.OrdinalIgnoreCase)
                        && entry?.GetValue("DisplayIcon") is string icon && icon.Length > 0)
                        return icon.Split(',')[0].Trim('"');
                }
            }
            return null;
        }
    }

    public static void Start(ImageSource icon, string productName, string visibleVersion, bool enabled,
        Action<LiveUpdateInfo.DownloadRequestEnum> handleAction, Action<Version> openMoreInfo)
    {
        _ProductName = productName;
        _Version = Version.Parse(visibleVersion);
        _Enabled = enabled;
        _HandleAction = handleAction;
        IsStarted = true;
        if (enabled)
            _ = CheckNowAsync();
    }

    /// <summary>Checks now, unless checking is switched off (Failed) or the last attempt was too recent (Throttled).</summary>
    public static async Task<PremiumUpdateCheckResult> CheckNowAsync()
    {
        if (!IsStarted || !_Enabled)
            return PremiumUpdateCheckResult.Failed;
        if (LastCheckAttemptUtc is { } last && DateTime.UtcNow - last < MinimumCheckInterval)
            return PremiumUpdateCheckResult.Throttled;

        LastCheckAttemptUtc = DateTime.UtcNow;
        var (outcome, newVersion) = await LiveUpdate.CheckAsync(_Version);
        LastCheckOutcome = outcome;
        if (outcome != LiveUpdate.CheckOutcomeEnum.CheckFailed)
            NewVersionAvailable = outcome == LiveUpdate.CheckOutcomeEnum.UpdateAvailable && newVersion > _Version ? newVersion : null;
        return outcome switch
        {
            LiveUpdate.CheckOutcomeEnum.UpToDate => PremiumUpdateCheckResult.UpToDate,
            LiveUpdate.CheckOutcomeEnum.UpdateAvailable => PremiumUpdateCheckResult.UpdateAvailable,
            _ => PremiumUpdateCheckResult.Failed,
        };
    }

    public static bool UpdateAcknowledged(Version version) => _Acknowledged.Contains(version);

    public static void MarkAcknowledged(Version version) => _Acknowledged.Add(version);

    /// <summary>Offers the known new version: the window hides, the download starts, and the program closes for the setup; false when nothing started.</summary>
    public static async Task<bool> OfferAsync()
    {
        if (NewVersionAvailable is not { } version || _HandleAction is null)
            return false;
        _HandleAction(LiveUpdateInfo.DownloadRequestEnum.Start);
        if (await LiveUpdate.DownloadAndRunSetupAsync(version))
        {
            _HandleAction(LiveUpdateInfo.DownloadRequestEnum.ExitApplication);
            return true;
        }
        _HandleAction(LiveUpdateInfo.DownloadRequestEnum.StartFailed);
        return false;
    }

    /// <summary>Offers an update already known; without one, checks first.</summary>
    public static async Task<PremiumUpdateCheckResult> OfferKnownUpdateAsync()
    {
        var result = IsUpdateAvailable ? PremiumUpdateCheckResult.UpdateAvailable : await CheckNowAsync();
        if (result == PremiumUpdateCheckResult.UpdateAvailable)
            await OfferAsync();
        return result;
    }

    /// <summary>Offers the update that the tray noticed in its own process: this process checks for it first.</summary>
    public static async Task<PremiumUpdateCheckResult> OfferNoticedUpdateAsync()
    {
        var result = await CheckNowAsync();
        if (result == PremiumUpdateCheckResult.UpdateAvailable)
            await OfferAsync();
        return result;
    }
}
