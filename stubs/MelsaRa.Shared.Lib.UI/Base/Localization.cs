// Stand-in for the maker's library MelsaRa.Shared.Lib.Base (localization): which languages a program's resources hold.
using System.Globalization;
using System.Resources;

namespace MelsaRa.Shared.Lib.Base.Localization;

public static class ResourceLanguageAvailability
{
    public static IReadOnlyList<string> SupportedLanguageCodes { get; } =
        ["en", "de", "fr", "es", "it", "nl", "pt", "pl", "ru", "ja", "zh", "ko", "tr", "sv", "cs"];

    /// <summary>The fallback code first, then each supported code for which the resources hold a satellite set.</summary>
    public static IReadOnlyList<string> GetAvailableLanguageCodes(ResourceManager resources, IEnumerable<string> supported, string fallback)
    {
        var result = new List<string> { fallback };
        foreach (string code in supported)
        {
            if (result.Contains(code, StringComparer.OrdinalIgnoreCase)) continue;
            try
            {
                if (resources.GetResourceSet(CultureInfo.GetCultureInfo(code), true, false) != null) result.Add(code);
            }
            catch (Exception e) when (e is CultureNotFoundException or MissingManifestResourceException)
            {
            }
        }
        return result;
    }
}

/// <summary>The shared list of assemblies whose localized resources the program looks up.</summary>
public static class CustomResourceManager
{
    private static readonly List<System.Reflection.Assembly> _Assemblies = [];

    public static IReadOnlyList<System.Reflection.Assembly> Assemblies
    {
        get { lock (_Assemblies) return _Assemblies.ToList(); }
    }

    /// <summary>Registers an assembly once.</summary>
    public static void Install(System.Reflection.Assembly assembly)
    {
        lock (_Assemblies)
        {
            if (!_Assemblies.Contains(assembly)) _Assemblies.Add(assembly);
        }
    }
}
