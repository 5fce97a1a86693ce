namespace MelsaRa.AppBuster.Security;

/// <summary>
/// What AppOsscar needs from the app around it.
/// </summary>
public interface ISecurityHost
{
    /// <summary>The version of the app.</summary>
    string ProductVersion { get; }

    /// <summary>The folder where AppOsscar keeps the database there and keeps what security is doing.</summary>
    string DataPath { get; }

    /// <summary>Whether winget is usable and whether programs may be updated through it.</summary>
    bool WingetUsable { get; }

    /// <summary>Whether the database is to be kept up to date (published feed only). False when it is not, or where AppOsscar does not offer downloading the database.</summary>
    bool CveDatabaseAutoUpdate { get; }

    /// <summary>Stores whether the database is to be kept up to date. Only for a window that does its own rechecking — that one shows its button with this.</summary>
    void SetCveDatabaseAutoUpdate(bool on);

    /// <summary>Whether the button for keeping the database up to date is shown with the other Security buttons. Off on the window that does its own rechecking.</summary>
    bool CveDatabaseAutoUpdateOffered => true;
}
