/*
 * Connect installs, as the engine's current history, a wrapper that writes each entry to a lazily
 * created store and then raises Recorded, but only while the license is valid. The host's data
 * path must be available before Store is first read.
 */
using MelsaRa.AppBuster.LibEngine.History;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Licensing;

namespace MelsaRa.AppBuster.Premium.Lib.History;

///<summary>
///Plugs the premium history store into `ActionHistory`. Without license the
///engine hook stays silent and Premium stops writing; existing entries survive
///a lapse, only new ones are not recorded.
///</summary>
public static class ActionHistoryConnector
{
    ///<summary>Premium writes, no matter which UI triggered the action.</summary>
    public static void Connect(string source)
    {
        ActionHistory.Source = source;
        ActionHistory.Current = new LicensedHistory();
    }

    ///<summary>The store in the data directory.</summary>
    public static HistoryStore Store
    {
        get
        {
            // The lock makes concurrent first reads create a single store, and the data path is
            // read once, at that moment.
            lock (Sync)
                return _Store ??= HistoryStore.ForDataPath(Integration.PremiumIntegration.Host.DataPath);
        }
    }

    ///<summary>Raised when entries are added, so open lists can refresh themselves.</summary>
    public static event Action<HistoryEntry>? Recorded;

    private sealed class LicensedHistory : IActionHistory
    {
        public void Record(HistoryEntry entry)
        {
            // Checked on every record, so a lapse or renewal applies to the next action without
            // reconnecting.
            if (!PremiumLicense.IsLicensed)
                return;
            ActionHistoryConnector.Store.Record(entry);
            // Raised only after the store write returns, on the recording thread.
            Recorded?.Invoke(entry);
        }
    }

    private static readonly object Sync = new();
    private static HistoryStore? _Store;
}
