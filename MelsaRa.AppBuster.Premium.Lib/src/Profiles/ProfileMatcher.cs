/*
 * Matches each entry of a configuration profile against the installed apps, leaving out orphaned
 * ones, and sorts entries into matched apps or not found. Match walks the entries in profile order
 * and calls Find for each one. An app claimed by an earlier entry is not offered to a later one,
 * so the first entry to match an app keeps it. Find picks its rule by entry type: family name for
 * store apps, and for desktop programs the product code first, then name and publisher.
 */
using System.Collections.Generic;
using System.Linq;
using MelsaRa.AppBuster.LibEngine.App;

namespace MelsaRa.AppBuster.Premium.Lib.Profiles;

/// <summary>
/// Finds the installed apps an entry describes and sorts them into matched and not found.
/// Exact family name for a store app, product code or display name plus publisher for a
/// program, all under PublisherMatch.
/// </summary>
public static class ProfileMatcher
{
    public static ProfileMatchResult Match(ConfigurationProfile profile, IEnumerable<AppPackage> installed)
    {
        System.ArgumentNullException.ThrowIfNull(profile);
        // Orphaned apps are removed from the pool, so an entry that would only match an orphan
        // ends up in NotFound.
        var pool = installed.Where(a => !a.IsOrphanedApp && !a.IsOrphanedDesktopApp).ToList();
        var result = new ProfileMatchResult();
        // Example: entries A and B both match app X. X goes to A, and B lands in NotFound unless
        // it matches some other app.
        var taken = new HashSet<AppPackage>();

        foreach (var entry in profile.Apps)
        {
            var matches = Find(entry, pool).Where(a => !taken.Contains(a)).ToList();
            if (matches.Count == 0)
            {
                result.NotFound.Add(entry);
                continue;
            }
            foreach (var app in matches)
            {
                taken.Add(app);
                // The entry's own Scope and Enforce win when set; null falls back to the
                // profile-wide value.
                result.Matches.Add(new ProfileAppMatch(
                    entry, app, entry.Scope ?? profile.Scope, entry.Enforce ?? profile.Enforce,
                    ProfileBuilder.CanUninstallSilently(app)));
            }
        }

        return result;
    }

    public static IEnumerable<AppPackage> Find(ProfileApp entry, IEnumerable<AppPackage> candidates)
    {
        if (entry.Type == ProfileAppType.StoreApp)
        {
            // Compared only with non-desktop apps, ignoring case; several packages with the same
            // family name all match.
            return candidates.Where(a => !a.IsDesktopApp && string.Equals(a.FamilyName, entry.FamilyName, System.StringComparison.OrdinalIgnoreCase));
        }

        var desktop = candidates.Where(a => a.IsDesktopApp).ToList();
        if (!string.IsNullOrEmpty(entry.ProductCode))
        {
            // A product-code hit returns at once. With no hit, the entry still falls through to
            // the name check, so an unmatched code does not rule the app out.
            var byCode = desktop.Where(a => string.Equals(ProfileBuilder.MsiProductCodeOf(a), entry.ProductCode, System.StringComparison.OrdinalIgnoreCase)).ToList();
            if (byCode.Count > 0)
            {
                return byCode;
            }
        }

        // An entry with a blank name and no product-code hit matches nothing.
        return string.IsNullOrWhiteSpace(entry.Name)
            ? Enumerable.Empty<AppPackage>()
            : desktop.Where(a => IsNameAndPublisherMatch(entry, a));
    }

    // The entry name is the start of the display name, and the publisher starts its publisher.
    // A missing publisher on the entry falls back to comparing the names exactly.
    private static bool IsNameAndPublisherMatch(ProfileApp entry, AppPackage app)
    {
        var displayName = app.DisplayName?.Trim();
        var name = entry.Name.Trim();
        // Apps without a display name never match by name.
        if (string.IsNullOrEmpty(displayName))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(entry.Publisher))
        {
            // With no publisher, the name must equal the display name exactly, or the display name
            // after StripVersion, both ignoring case.
            return string.Equals(displayName, name, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(ProfileBuilder.StripVersion(displayName), name, System.StringComparison.OrdinalIgnoreCase);
        }
        // With a publisher both are prefix tests, ignoring case: entry name "Editor" matches
        // display name "Editor Pro 5". PublisherMatch.StartsWithAny builds a predicate that is
        // then applied to the app's publisher.
        return displayName.StartsWith(name, System.StringComparison.OrdinalIgnoreCase)
            && PublisherMatch.StartsWithAny(new[] { entry.Publisher.Trim() })(app.Publisher);
    }
}
