using System.Text.RegularExpressions;

namespace MelsaRa.AppBuster.LibEngine.App;

///<summary>What AppBuster recommends for a package and why, from the data it ships (Recommendations.txt).</summary>
public static class PackageRecommendations
{
    private static readonly (Regex Pattern, RecommendationType Type, RecommendationReason Reason)[] _Rules = Load();

    ///<summary>
    /// The first rule whose pattern matches the program's display name or the Store package's name;
    /// None for a package the data does not name.
    ///</summary>
    public static (RecommendationType Type, RecommendationReason Reason) Of(AppPackage package)
    {
        string? storeName = package.FamilyName?.Split('_')[0];
        foreach (var rule in _Rules)
            if (rule.Pattern.IsMatch(package.DisplayName) || (storeName != null && rule.Pattern.IsMatch(storeName)))
                return (rule.Type, rule.Reason);
        return (RecommendationType.None, RecommendationReason.NoKnownReason);
    }

    private static (Regex, RecommendationType, RecommendationReason)[] Load()
    {
        using Stream stream = typeof(PackageRecommendations).Assembly.GetManifestResourceStream("MelsaRa.AppBuster.LibEngine.Recommendations.txt")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd().Split('\n')
            .Select(line => line.TrimEnd('\r'))
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .Select(line => line.Split('\t'))
            .Select(c => (new Regex("^" + Regex.Escape(c[0]).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
                Enum.Parse<RecommendationType>(c[1]), Enum.Parse<RecommendationReason>(c[2])))
            .ToArray();
    }
}
