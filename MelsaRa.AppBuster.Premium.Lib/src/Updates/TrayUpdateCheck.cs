/*
 * Every 24 hours a DispatcherTimer asks the update library whether a version newer than the
 * running one exists and raises UpdateFound the first time each such version is seen; Dispose
 * stops further checks.
 */
using System.Windows.Threading;
using MelsaRa.License.LiveUpdateLib.Logic;
using MelsaRa.Shared.Lib.Base.Config;

namespace MelsaRa.AppBuster.Premium.Lib.Updates;

/// <summary>The tray's daily background check for a newer published version; it reports each new version once.</summary>
public sealed class TrayUpdateCheck : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(24);
    private readonly DispatcherTimer _Timer;
    /// <summary>
    /// The last version announced; null until the first announcement.
    /// </summary>
    private Version? _Reported;

    public event Action<Version>? UpdateFound;

    public TrayUpdateCheck(Dispatcher dispatcher)
    {
        // A DispatcherTimer first ticks after one full interval, so no check runs at construction.
        _Timer = new DispatcherTimer(Interval, DispatcherPriority.Background, async (_, _) => await CheckAsync(), dispatcher);
        _Timer.Start();
    }

    private async Task CheckAsync()
    {
        var current = Version.Parse(Product.VersionWithoutRevision);
        var (outcome, newVersion) = await LiveUpdate.CheckAsync(current);
        // Running 5.2, a reported 5.3 is raised; 5.3 reported again the next day is not, but a
        // later 5.4 is.
        if (outcome == LiveUpdate.CheckOutcomeEnum.UpdateAvailable && newVersion is not null && newVersion > current && newVersion != _Reported)
        {
            _Reported = newVersion;
            UpdateFound?.Invoke(newVersion);
        }
    }

    public void Dispose() => _Timer.Stop();
}
