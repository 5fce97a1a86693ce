// Stand-in for the maker's library MelsaRa.Shared.Lib.UI (its strings): the English texts the product reads.
namespace MelsaRa.Shared.Lib.UI.Properties;

public static class Resources
{
    public static string ApplicationName_Admin => "{0} (Administrator)";
    public static string Button_Cancel => "Cancel";
    public static string About_WindowsVersion => "Windows version";
    public static string WindowsVersion_Edition => "Edition";
    public static string WindowsVersion_Version => "Version";
    public static string WindowsVersion_OSBuild => "OS build";
    public static string WindowsVersion_Codename => "Codename";
    public static string WindowsVersion_SystemType => "System type";
}
