/*
 * Central product constants: display names, file names built from base names, data paths under the
 * local application data folder, and help and link IDs. It also has helpers that open product web
 * pages through GoID. The static constructor sets the install display name used by the registry
 * install check, and sets GoID's base ID before any page is opened.
 */
using System.Globalization;
using System.IO;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.AppBuster.LibEngine.App;
using Properties = MelsaRa.AppBuster.WinApp.Properties;

namespace MelsaRa.AppBuster.WinApp.Globals;

public static class SharedGlobals
{
    public const string BaseApplicationName = "AppBuster";

    public const string CompanyShortName = "Northwind";
    public const string CompanyName = "Northwind Labs";
    public const string ApplicationName = "Northwind AppBuster";
    public const string ProductNameLong = "Northwind AppBuster Premium";
    public const string CmdLogName = "OOAPBCMD";
    public const string AppIdentifier = "LORVAVIK";
    public const string FolderCompanyName = "Northwind Labs";
    public const string FolderCompanyShortName = "NW";
    public const string FolderApplicationName = "NW AppBuster";
    public const string AppBaseName = "IxlaRa";
    public const string SharedToolId = "AppBuster";
    public const string AppConfigBaseName = "IxlaRa";
    /// <summary>
    /// The settings file name is its base name plus .cfg. The log file below is built from the
    /// other base name plus .log.
    /// </summary>
    public const string AppConfigFilename = AppConfigBaseName + ".cfg";
    public const string AppLogFilename = AppBaseName + ".log";
    public const string BaseApplicationEdition = "Premium";
    public const bool IsPremiumEdition = true;
    public static string ApplicationNameFull => ProductNameLong;
    public static string VersionStringComplete => string.Format(CultureInfo.InvariantCulture, Properties.Resources.About_Version, Product.VersionString);

    /// <summary>
    /// Log, update and premium-offer files all live under the local application data folder of the
    /// UserSettings type.
    /// </summary>
    public static string LoggingPath => UserSettings.LocalApplicationData;
    public static string LoggingFilenamePath => Path.Combine(LoggingPath, AppLogFilename);
    public static string UpdateStagingPath => Path.Combine(UserSettings.LocalApplicationData, @"Update");

    public static string PremiumOfferStagingPath => Path.Combine(UserSettings.LocalApplicationData, @"PremiumDownload");
    public static string GetPremiumOfferURI()
    {
        // Uses the saved language only when resources exist for it. Otherwise it uses the
        // two-letter code of the current UI culture, so a French UI gives fr even if no French
        // resources exist.
        string lang = Localizations.Contains(AppConfig.UserSettings.Language) ? AppConfig.UserSettings.Language : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // The link is built on the free edition's base ID, not on BaseGoID.
        return $"{GoIDBaseURI}{FreeBaseGoID}?goid=12&lang={lang}";
    }

    /// <summary>
    /// Recomputed on each access from the languages present in the resource manager, with en as the
    /// fallback.
    /// </summary>
    public static IReadOnlyList<string> Localizations => ResourceLanguageAvailability.GetAvailableLanguageCodes(
        Properties.Resources.ResourceManager, ResourceLanguageAvailability.SupportedLanguageCodes, "en");

    public static string InstallDisplayName;
    public static string ApplicationIcon;

    static SharedGlobals()
    {
        // Must equal the uninstall DisplayName exactly, because AppConfig.GetProductInstalled
        // compares the two by equality.
        InstallDisplayName = ProductNameLong.Trim();
        ApplicationIcon = "pack://application:,,,/;component/Resources/appicon.ico";

        // Set here so GoID calls made after static initialization use BaseGoID, which is the
        // premium ID.
        GoID.SetBaseID(BaseGoID);
    }

    public const int FreeBaseGoID = 91669;
    public const int PremiumBaseGoID = 91723;
    public static int BaseGoID => PremiumBaseGoID;
    private const string GoIDBaseURI = "https://go.northwind.example/";

    public static string HomePageURI => "https://www.northwind.example/";
    public const int HelpID_Help = 100;
    public const int HelpID_AboutDialog = 101;
    public const int HelpID_SettingsDialog = 102;

    public const int LinkID_AppBuster = 802;
    public const int LinkID_SafeErase = 803;

    public static void OpenBuyNow() => GoID.Open(GoID.Page.BuyNow);
    public static void OpenHomePage() => GoID.Open(GoID.Page.HomePage);
    public static void OpenChangeLog() => GoID.Open(GoID.Page.ChangeLog);
    public static void OpenEULA() => GoID.Open(GoID.Page.End_User_License_Agreement);
    public static void OpenCheckForUpdate() => GoID.Open(GoID.Page.LiveUpdate);
    public static void OpenLiveUpdateMoreInfo(Version newVersion) => GoID.OpenLiveUpdateMoreInfoID(newVersion, null);
}
