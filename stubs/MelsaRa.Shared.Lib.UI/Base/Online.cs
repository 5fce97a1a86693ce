// Stand-in for the maker's library MelsaRa.Shared.Lib.Base (online pages): the maker's link service is a server that
// cannot be reached from this stand-in, so every request is logged as not opened.
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Online;

public static class GoID
{
    public enum Page { HomePage, BuyNow, ChangeLog, End_User_License_Agreement, LiveUpdate }

    private static int _BaseID;

    public static void SetBaseID(int baseID) => _BaseID = baseID;

    public static void Open(Page page) => NotReached($"page {page}");

    public static void OpenHelpID(int helpID, string? anchor) => NotReached($"help {helpID}{(anchor != null ? "#" + anchor : string.Empty)}");

    public static void OpenLiveUpdateMoreInfoID(Version newVersion, string? anchor) => NotReached($"update information for {newVersion}");

    private static void NotReached(string what) =>
        Internals.Log?.Warning("Link service (base ID {0}) not reachable: {1} not opened.", _BaseID, what);
}
