/*
 * Checks Recommendations.Select, which picks catalog products from a semicolon-separated id list
 * for the current Loc culture. It takes a log callback and a callback asked about installed
 * upgrade codes. A product comes back with a localized title and a tagged link, and unknown ids
 * are logged. Installed products, and cultures without a translation, yield nothing.
 */
using System.Globalization;
using MelsaRa.Setup;

namespace MelsaRa.Setup.Tests;

public class RecommendationsTests
{
    private static readonly Guid PremiumUpgradeCode = Guid.Parse("91CED37D-375C-46F2-84D8-039D44B6C9AF");

    [Fact]
    public void Select_OffersCatalogProductsThatAreNotInstalled_WithTaggedLink()
    {
        Loc.Culture = CultureInfo.GetCultureInfo("en-US");
        var log = new List<string>();

        // The callback returns null, so nothing counts as installed. The unknown id is skipped and
        // logged, and "setup x" reaches the link escaped as %20.
        var picks = Recommendations.Select("Unknown; AppBusterPremium", 5, "setup x", log.Add, codes => null);

        var pick = Assert.Single(picks);
        Assert.Equal("AppBusterPremium", pick.Id);
        Assert.Equal("Keep removed apps away", pick.Title);
        Assert.StartsWith("https://www.northwind.example/en/appbuster-premium/?utm_source=setup&utm_medium=setup%20x&", pick.Url);
        Assert.EndsWith("utm_content=AppBusterPremium", pick.Url);
        Assert.Contains(log, l => l.Contains("'Unknown' is not in Recommendations.xml"));
    }

    [Fact]
    public void Select_SkipsInstalledProducts_AndShowsNothingWithoutTranslation()
    {
        Loc.Culture = CultureInfo.GetCultureInfo("en-US");
        IEnumerable<Guid> asked = null;
        // Any text from the callback marks the product as installed. Capturing the codes proves
        // the product's upgrade code was the one asked about.
        Assert.Empty(Recommendations.Select("AppBusterPremium", 1, null, null, codes => { asked = codes; return "{X} 1.0"; }));
        Assert.Equal(new[] { PremiumUpgradeCode }, asked);

        Loc.Culture = CultureInfo.GetCultureInfo("fr-FR");
        Loc.Get("RecommendLearnMore"); // falls back to English, which must not count as French
        // The callback throws if called, so the missing translation must end the selection before
        // any install check.
        Assert.Empty(Recommendations.Select("AppBusterPremium", 1, null, null, codes => throw new InvalidOperationException("not reached")));
        // Loc.Culture is static, so it is reset for the tests that follow.
        Loc.Culture = CultureInfo.GetCultureInfo("en-US");
    }
}
