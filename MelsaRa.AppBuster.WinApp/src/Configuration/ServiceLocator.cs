/*
 * Holds process-wide service instances that start with default implementations, so they can be
 * used before setup. Initialize, given an elevation service, replaces the winget,
 * update-scheduling and installation-monitor services, under a lock. Dashboard and SecurityScore
 * keep their defaults. Because the setters are private, only Initialize can replace a service.
 */
using MelsaRa.AppBuster.LibEngine.Automation;
using MelsaRa.AppBuster.LibEngine.Dashboard;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.Security;
using MelsaRa.AppBuster.LibEngine.Winget;
using MelsaRa.Shared.Lib.Base.Config;

namespace MelsaRa.AppBuster.WinApp.Configuration;

/// <summary>
/// Holds the application's services. <see cref="Initialize"/> replaces the defaults
/// with the services that need runtime dependencies; it runs only once.
/// </summary>
public static class ServiceLocator
{
    private static readonly object _lock = new();
    private static bool _initialized;

    public static IWingetService Winget { get; private set; } = new NoopWingetService();
    public static IDashboardService Dashboard { get; private set; } = new DashboardService();
    public static ISecurityScoreProvider SecurityScore { get; private set; } = new BasicSecurityScoreProvider();
    public static IUpdateScheduler UpdateScheduler { get; private set; } = new NullUpdateScheduler();
    public static IInstallationMonitor InstallationMonitor { get; private set; } = new NullInstallationMonitor();

    public static void Initialize(IElevationService elevationService)
    {
        lock (_lock)
        {
            // Later calls return here, so an elevation service passed on a second call is ignored.
            if (_initialized) return;

            // Winget service needs the elevation service to run privileged ops.
            Winget = new WingetService(elevationService);

            // UpdateScheduler needs the executable path.
            var appPath = Product.ExecutablePath ?? Environment.ProcessPath;
            // When no executable path is known, the default update scheduler stays in place.
            if (!string.IsNullOrEmpty(appPath))
                UpdateScheduler = new TaskSchedulerUpdateScheduler(appPath);

            InstallationMonitor = new RegistryInstallationMonitor();

            _initialized = true;
        }
    }
}
