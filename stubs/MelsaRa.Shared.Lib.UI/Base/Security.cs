// Stand-in for the maker's library MelsaRa.Shared.Lib.Base (security): the user's role, the session user, private folders.
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MelsaRa.Shared.Lib.Base.Security;

public static class UserRole
{
    /// <summary>True when this process runs with administrator rights.</summary>
    public static bool IsAdministrator => Environment.IsPrivilegedProcess;
}

/// <summary>The user of the process and the user signed in to its Windows session.</summary>
public static class SessionUser
{
    public static string ProcessUserName => Environment.UserDomainName + "\\" + Environment.UserName;

    public static string SessionUserName
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return ProcessUserName;
            uint session = (uint)System.Diagnostics.Process.GetCurrentProcess().SessionId;
            string user = Query(session, 5), domain = Query(session, 7);
            return string.IsNullOrEmpty(user) ? ProcessUserName : domain + "\\" + user;
        }
    }

    public static bool IsProcessUserDifferentFromSessionUser =>
        !string.Equals(ProcessUserName, SessionUserName, StringComparison.OrdinalIgnoreCase);

    private static string Query(uint session, int infoClass)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, infoClass, out IntPtr buffer, out _)) return string.Empty;
        try { return Marshal.PtrToStringUni(buffer) ?? string.Empty; }
        finally { WTSFreeMemory(buffer); }
    }

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out uint bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}

/// <summary>Creates a folder that only the current user and administrators may reach.</summary>
public static class ProtectedDirectory
{
    /// <summary>
    /// Creates <paramref name="path"/> when missing. Refuses a path outside <paramref name="allowedRoot"/>
    /// or one that is a link; <paramref name="inspection"/> tells why.
    /// </summary>
    public static bool TryCreate(string path, out string inspection, string allowedRoot, string? owner)
    {
        string full = Path.GetFullPath(path);
        string root = Path.GetFullPath(allowedRoot);
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            inspection = $"'{full}' lies outside '{root}'";
            return false;
        }

        try
        {
            var info = new DirectoryInfo(full);
            if (info.Exists && info.LinkTarget != null)
            {
                inspection = $"'{full}' is a link to '{info.LinkTarget}'";
                return false;
            }

            info.Create();
            if (OperatingSystem.IsWindows())
            {
                var security = new DirectorySecurity();
                security.SetAccessRuleProtection(true, false);
                var user = owner != null ? new NTAccount(owner) : (IdentityReference)WindowsIdentity.GetCurrent().User!;
                var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
                info.SetAccessControl(security);
            }
            inspection = $"'{full}' created";
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or IdentityNotMappedException)
        {
            inspection = $"'{full}' could not be created: {e.Message}";
            return false;
        }
    }
}
