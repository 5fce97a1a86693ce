namespace MelsaRa.AppBuster.Security;

/// <summary>Where the running security scan of <see cref="SecurityScanService"/> stands.</summary>
public enum SecurityScanState
{
    /// <summary>No scan was started in this session.</summary>
    NotStarted,
    /// <summary>There is no CVE database to match against.</summary>
    NoDatabase,
    /// <summary>The programs are being matched.</summary>
    Matching,
    /// <summary>The programs are assessed, their libraries not yet.</summary>
    LibrariesPending,
    /// <summary>Programs and libraries are assessed.</summary>
    Ready,
    /// <summary>The last pass failed.</summary>
    Failed,
}
