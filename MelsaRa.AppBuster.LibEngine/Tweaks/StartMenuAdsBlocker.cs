using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

using Microsoft.Win32;

namespace MelsaRa.AppBuster.LibEngine.Tweaks;

///<summary>Whether the Start menu suggestions and ads of a user are switched off.</summary>
public enum StartMenuAdsState
{
    NotBlocked,
    PartiallyBlocked,
    Blocked,
    ///<summary>None of the settings exists for this user: this Windows has no such ads.</summary>
    Absent
}

///<summary>
///Switches the Start menu suggestions, recommendations and silently installed apps off for a user
///(the per-user Explorer and ContentDeliveryManager values set to 0) and back on.
///</summary>
public sealed class StartMenuAdsBlocker : IDisposable
{
    private StartMenuAdsBlocker(RegistryKey userRoot, string userName, bool differentFromProcessUser)
    {
        _UserRoot = userRoot;
        UserName = userName;
        IsDifferentFromProcessUser = differentFromProcessUser;
    }

    ///<summary>
    ///The blocker for the user signed in to this session: the current user's hive, or that user's own
    ///hive under HKEY_USERS when the program runs as another account.
    ///</summary>
    public static StartMenuAdsBlocker ForSessionUser()
    {
        string processUser = Environment.UserDomainName + "\\" + Environment.UserName;
        int session = Process.GetCurrentProcess().SessionId;
        string user = QuerySession(session, WTSUserName), domain = QuerySession(session, WTSDomainName);
        string sessionUser = domain + "\\" + user;
        if (user.Length == 0 || string.Equals(sessionUser, processUser, StringComparison.OrdinalIgnoreCase))
            return new(Registry.CurrentUser, processUser, false);
        string sid = new NTAccount(domain, user).Translate(typeof(SecurityIdentifier)).Value;
        return new(Registry.Users.OpenSubKey(sid, writable: true), sessionUser, true);
    }

    private const int WTSUserName = 5, WTSDomainName = 7;

    private static string QuerySession(int session, int infoClass)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, infoClass, out IntPtr buffer, out _))
            return string.Empty;
        try { return Marshal.PtrToStringUni(buffer) ?? string.Empty; }
        finally { WTSFreeMemory(buffer); }
    }

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    public string UserName { get; }
    public bool IsDifferentFromProcessUser { get; }

    public StartMenuAdsState GetState()
        => StateOf(Values.Select(v =>
        {
            using RegistryKey? key = _UserRoot.OpenSubKey(v.Key);
            return key?.GetValue(v.Name) is int value ? value : (int?)null;
        }).ToList());

    ///<summary>The state from the values read: null where a value does not exist, 0 where it is off.</summary>
    public static StartMenuAdsState StateOf(IReadOnlyList<int?> values)
    {
        int off = values.Count(v => v == 0);
        if (off == values.Count)
            return StartMenuAdsState.Blocked;
        if (off > 0)
            return StartMenuAdsState.PartiallyBlocked;
        return values.All(v => v == null) ? StartMenuAdsState.Absent : StartMenuAdsState.NotBlocked;
    }

    public void Block()
    {
        foreach (var (path, name) in Values)
        {
            using RegistryKey key = _UserRoot.CreateSubKey(path, writable: true);
            key.SetValue(name, 0, RegistryValueKind.DWord);
        }
    }

    ///<summary>Gives the settings back to Windows: the values are removed, so its defaults apply.</summary>
    public void Restore()
    {
        foreach (var (path, name) in Values)
        {
            using RegistryKey? key = _UserRoot.OpenSubKey(path, writable: true);
            key?.DeleteValue(name, throwOnMissingValue: false);
        }
    }

    public void Dispose()
    {
        if (IsDifferentFromProcessUser)
            _UserRoot.Dispose();
    }

    private const string ContentDelivery = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
    private const string Advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

    private static readonly (string Key, string Name)[] Values =
    [
        (ContentDelivery, "SubscribedContent-338388Enabled"),
        (ContentDelivery, "SystemPaneSuggestionsEnabled"),
        (ContentDelivery, "SilentInstalledAppsEnabled"),
        (Advanced, "Start_IrisRecommendations")
    ];

    private readonly RegistryKey _UserRoot;
}
