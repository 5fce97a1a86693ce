using System;
using System.Collections.Generic;

namespace MelsaRa.AppBuster.Premium.Lib.Security
{
    /// <summary>
    /// CVEs in installed software that were not known before: which programs are affected and
    /// how many CVEs are new.
    /// </summary>
    public sealed record CveAlert(IReadOnlyList<string> Programs, int NewCves);

    /// <summary>
    /// The watcher's state: the database time last evaluated and what was already reported.
    /// </summary>
    internal sealed record WatcherState(DateTimeOffset? Database, string[] Reported);
}
