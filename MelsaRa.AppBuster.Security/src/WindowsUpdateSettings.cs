/*
 * Collects the local machine's Windows Update configuration into an immutable record. It reads the
 * 64-bit view of the policy, automatic-update, UX and wuauserv service registry keys, and asks the
 * update agent over COM for its last scan and install dates. Small helpers turn absent or wrongly
 * typed values into null. Agent failures are contained inside AgentResults, so they null only
 * those two dates, while any other failure makes Read log and return null.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.Security;

/// <summary>
/// Snapshot of the Windows Update configuration for the local machine. The
/// easily missed one is <see cref="ServiceDisabled"/>: with the wuauserv
/// service disabled there is no channel through which any policy can deliver
/// updates, so every other setting on this page describes a machine that
/// nothing will ever patch.
/// </summary>
public sealed record WindowsUpdateSettings
{
    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    private const string PolicyAuKey = PolicyKey + @"\AU";
    private const string UxKey = @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";
    private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\wuauserv";

    public WindowsUpdateSettings() { }

    /// <summary>wuauserv start type is 4 (disabled) — nothing can download.</summary>
    public bool ServiceDisabled { get; init; }

    /// <summary>NoAutoUpdate set by group policy — cannot be changed here.</summary>
    public bool DisabledByPolicy { get; init; }

    /// <summary>AUOptions: 2 = notify, 3 = auto-download, 4 = install; null = not managed.</summary>
    public int? PolicyOption { get; init; }

    /// <summary>ScheduledInstallDay: 0 = every day, 1..7 = Sunday..Saturday.</summary>
    public int? ScheduledDay { get; init; }

    public int? ScheduledHour { get; init; }

    /// <summary>Host of the WSUS server when UseWUServer is enabled.</summary>
    public string? WsusServer { get; init; }

    /// <summary>
    /// Set only when the matching Defer flag is exactly 1 and the period is positive, so a flag of
    /// 1 with a period of 0 still gives null.
    /// </summary>
    public int? DeferFeatureDays { get; init; }
    public int? DeferQualityDays { get; init; }

    /// <summary>Pause end time, when a pause is currently in effect.</summary>
    public DateTime? PausedUntil { get; init; }

    /// <summary>
    /// Raw values with no range check; a start later than the end is kept as read.
    /// </summary>
    public int? ActiveHoursStart { get; init; }
    public int? ActiveHoursEnd { get; init; }

    /// <summary>Whether updates for other Microsoft products are included.</summary>
    public bool MicrosoftUpdate { get; init; }

    /// <summary>Last time the agent scanned on its own schedule (local time).</summary>
    public DateTime? LastSearch { get; init; }

    /// <summary>Last time the agent installed something (local time).</summary>
    public DateTime? LastInstall { get; init; }

    /// <summary>
    /// A pause counts only if its later end time is strictly after now, so a pause ending exactly
    /// at now reads as no pause.
    /// </summary>
    public static WindowsUpdateSettings? Read(DateTime now)
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the native keys instead of the
            // redirected ones. A missing subkey comes back null, and the helpers treat it as a
            // missing value.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var policy = hklm.OpenSubKey(PolicyKey);
            using var au = hklm.OpenSubKey(PolicyAuKey);
            using var ux = hklm.OpenSubKey(UxKey);
            using var service = hklm.OpenSubKey(ServiceKey);

            // WUServer is reported only when UseWUServer is exactly 1, even if a server name is
            // stored.
            var useWsus = Int(au, "UseWUServer") == 1;
            // Both pause end values are read and the later one wins; if only one exists, it is
            // used alone.
            var paused = Later(Time(ux, "PauseUpdatesExpiryTime"), Time(ux, "PauseQualityUpdatesEndTime"));
            // AgentResults handles its own exceptions, so a COM failure still leaves the registry
            // values readable.
            var (lastSearch, lastInstall) = AgentResults();

            return new WindowsUpdateSettings
            {
                ServiceDisabled = Int(service, "Start") == 4,
                DisabledByPolicy = Int(au, "NoAutoUpdate") == 1,
                PolicyOption = Int(au, "AUOptions"),
                ScheduledDay = Int(au, "ScheduledInstallDay"),
                ScheduledHour = Int(au, "ScheduledInstallTime"),
                WsusServer = useWsus ? Host(policy?.GetValue("WUServer") as string) : null,
                DeferFeatureDays = Int(policy, "DeferFeatureUpdates") == 1
                    ? Positive(Int(policy, "DeferFeatureUpdatesPeriodInDays")) : null,
                DeferQualityDays = Int(policy, "DeferQualityUpdates") == 1
                    ? Positive(Int(policy, "DeferQualityUpdatesPeriodInDays")) : null,
                PausedUntil = paused is { } p && p > now ? paused : null,
                ActiveHoursStart = Int(ux, "ActiveHoursStart"),
                ActiveHoursEnd = Int(ux, "ActiveHoursEnd"),
                MicrosoftUpdate = Int(ux, "AllowMUUpdateService") == 1,
                LastSearch = lastSearch,
                LastInstall = lastInstall,
            };
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Any exception except out-of-memory ends here, for example a security error from
            // opening a key, and the caller gets null instead of a partial record.
            Internals.Log?.Info("Security: Windows Update settings not readable: {0}", e.Message);
            return null;
        }
    }

    /// <summary>
    /// Only DWORD values arrive as int; QWORD (long) or string data is treated as absent.
    /// </summary>
    private static int? Int(RegistryKey? key, string name)
        => key?.GetValue(name) is int v ? v : null;

    /// <summary>
    /// Zero and negative periods become null, so a period of 0 days reads as no deferral.
    /// </summary>
    private static int? Positive(int? value) => value is > 0 ? value : null;

    /// <summary>
    /// The text is parsed with the invariant culture, taken as UTC when it has no offset, and
    /// converted to local time. Unparsable text gives null.
    /// </summary>
    private static DateTime? Time(RegistryKey? key, string name)
        => key?.GetValue(name) is string s
            && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
               ? t.ToLocalTime()
               : null;

    /// <summary>
    /// Returns the null-tolerant maximum of the two values; it is null only when both are null.
    /// </summary>
    private static DateTime? Later(DateTime? a, DateTime? b)
        => a is null ? b : b is null ? a : a > b ? a : b;

    /// <summary>A WUServer value is either a host or an HTTP(S) URL — present only the host.</summary>
    internal static string? Host(string? url)
    {
        // Blank or whitespace-only values are treated as no server.
        if (string.IsNullOrWhiteSpace(url))
            return null;

        // An absolute URL with a scheme and port is reduced to its host. Text that does not parse
        // as an absolute URI is returned trimmed.
        return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ? uri.Host : url.Trim();
    }

    /// <summary>The agent's own record of its last scan and install. Best effort.</summary>
    private static (DateTime?, DateTime?) AgentResults()
    {
        object? agent = null;
        try
        {
            // The lookup returns null when the class is not registered, which yields no dates.
            var type = Type.GetTypeFromProgID("Microsoft.Update.AutoUpdate");
            if (type is null)
                return (null, null);

            agent = Activator.CreateInstance(type);
            // The dynamic call binds at runtime, so no interop assembly is needed.
            var results = ((dynamic)agent!).Results;
            DateTime? lastSearch = Local(results.LastSearchSuccessDate);
            DateTime? lastInstall = Local(results.LastInstallationSuccessDate);
            return (lastSearch, lastInstall);
        }
        catch (Exception e)
        {
            Internals.Log?.Info("Security: Windows Update Agent not readable: {0}", e.Message);
            return (null, null);
        }
        finally
        {
            // Runs whether reading succeeded or threw, releasing the object only if it really is a
            // COM wrapper.
            if (agent is not null && Marshal.IsComObject(agent))
                Marshal.FinalReleaseComObject(agent);
        }
    }

    /// <summary>
    /// Non-DateTime values and dates in year 1601 or earlier count as no result. Other values are
    /// marked UTC, then converted to local time.
    /// </summary>
    private static DateTime? Local(object? value)
        => value is DateTime raw && raw.Year > 1601
            ? DateTime.SpecifyKind(raw, DateTimeKind.Utc).ToLocalTime()
            : null;
}
