/*
 * Holds one picture of the host's state as a record, so two summaries with the same values compare
 * equal. Every property is init-only: a summary is filled once through an object initializer, and
 * a changed copy is made with a with-expression.
 */
namespace MelsaRa.AppBuster.Premium.Lib.Integration
{
    /// <summary>
    /// Snapshot of the host's state: scan activity, app counts, available updates and cleanup candidates.
    /// </summary>
    public sealed record HostSummary
    {
        public bool ScanInProgress { get; init; }

        public int InstalledApps { get; init; }

        public int DesktopApps { get; init; }

        public int WindowsApps { get; init; }

        public bool UpdatesUsable { get; init; }

        public int Updates { get; init; }

        public bool RefreshRunning { get; init; }

        public bool UpdateCheckRunning { get; init; }

        public DateTime? LastUpdateCheck { get; init; }

        public int Cleanup { get; init; }

        public long CleanupBytes { get; init; }
    }
}
