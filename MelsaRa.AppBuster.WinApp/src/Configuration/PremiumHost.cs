/*
 * The program's side of the premium part: what IPremiumHost asks for, read from the program's own
 * globals, settings and start parameters. App hands one instance to PremiumIntegration.Initialize.
 */
using System.IO;
using System.Windows;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.WinApp.Globals;
using MelsaRa.AppBuster.WinApp.UI.Dialogs;
using MelsaRa.Shared.Lib.Base.Security;

namespace MelsaRa.AppBuster.WinApp.Configuration;

/// <summary>
/// Hands the premium part the product identity, the data folder, the app list, the settings and
/// the elevation of this process.
/// </summary>
internal sealed class PremiumHost : IPremiumHost
{
    public string ProductName => SharedGlobals.ApplicationName;
    public string ProductNameLong => SharedGlobals.ProductNameLong;
    public string ProductVersion => typeof(PremiumHost).Assembly.GetName().Version?.ToString() ?? string.Empty;
    public string DataPath => UserSettings.LocalApplicationData;
    public string ApplicationIconUri => SharedGlobals.ApplicationIcon;
    public AppPackageList AppPackageList => App.AppPackageList;
    public IPremiumSettings Settings => AppConfig.UserSettings;
    public string LogFilePath => Path.Combine(UserSettings.LocalApplicationData, SharedGlobals.AppLogFilename);
    public bool WingetUsable => AppConfig.WingetFeatureUsable;
    public bool NoRestorePoint => App.StartParameters.NoSRP;
    public IElevationService? ElevationService => App.ElevationService;
    public bool StartsWithUserRights => !UserRole.IsAdministrator;

    /// <summary>A cancelled question cancels the whole action.</summary>
    public bool AskToCreateRestorePoint()
    {
        if (!SystemRestorePoint.AskUserToCreateSystemRestorePoint(false))
        {
            throw new OperationCanceledException();
        }
        return true;
    }

    public void ShowStartMenuAdsDialog(Window owner) => new StartMenuAdsDialog { Owner = owner }.ShowDialog();
    public void OpenBuyNow() => SharedGlobals.OpenBuyNow();
    public void OpenHomePage() => SharedGlobals.OpenHomePage();
    public void OpenOnlineHelp() => MainWindow.ShowOnlineHelp();
}
