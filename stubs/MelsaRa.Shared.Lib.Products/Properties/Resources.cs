// Stand-in for the maker's library MelsaRa.Shared.Lib.Products (its strings): the English texts the product reads.
namespace MelsaRa.Shared.Lib.Products.Properties;

public static class Resources
{
    public static string AppUpdate_Failed => "The update could not be downloaded or installed.";
    public static string ProductCards_Title => "More tools";
    public static string ProductCards_Description => "Other programs of the maker.";
    public static string ProductCards_Browse_Title => "Browse tools";
    public static string ProductCards_Browse_Description => "Find other programs of the maker.";
    public static string ToolPrompt_Update => "A new version of {0} ({1}) is available. Open the download page?";
}
