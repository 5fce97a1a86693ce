/*
 * Decides what a check pass reports. EnforcedOnly reduces a profile to entries whose own Enforce
 * flag, or else the profile's default, is true. Check matches that reduced profile against the
 * installed packages through ProfileMatcher, adds a Start menu ads relapse flag and wraps both in
 * EnforcementCheckResult. FindingKeys turns a result into case-insensitive keys for comparing
 * passes, and IsFeatureUpdate compares only the part of two builds before the first dot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Tweaks;
using MelsaRa.AppBuster.Premium.Lib.Profiles;

namespace MelsaRa.AppBuster.Premium.Lib.KeepRemoved
{
    /// <summary>
    /// One check pass: which removed apps the profile reproduces are installed again, and — when
    /// enforced — whether Windows turned the Start menu ads on again.
    /// </summary>
    public sealed class EnforcementCheckResult
    {
        public EnforcementCheckResult(IReadOnlyList<ProfileAppMatch> returnedApps, bool startMenuAdsReturned)
        {
            ReturnedApps = returnedApps;
            StartMenuAdsReturned = startMenuAdsReturned;
        }

        public IReadOnlyList<ProfileAppMatch> ReturnedApps { get; }
        public bool StartMenuAdsReturned { get; }

        public bool HasFindings => ReturnedApps.Count > 0 || StartMenuAdsReturned;
    }

    /// <summary>
    /// The logic behind "Keep removed apps removed": deciding which of the installed apps the
    /// profile no longer allows. Kept in a static class so every caller behaves identically.
    /// </summary>
    public static class EnforcementCheck
    {
        /// <summary>Number of entries of the profile that are enforced (effective enforce flag).</summary>
        public static int CountEnforcedApps(ConfigurationProfile profile) =>
            profile.Apps.Count(a => a.Enforce ?? profile.Enforce);

        /// <summary>True when the profile carries the Start menu ads flag and it is enforced.</summary>
        public static bool EnforcesStartMenuAds(ConfigurationProfile profile) =>
            profile.Tweaks?.BlockStartMenuAds == true && (profile.Tweaks.Enforce ?? profile.Enforce);

        /// <summary>True when there is anything to check at all.</summary>
        public static bool HasEnforcedEntries(ConfigurationProfile profile) =>
            CountEnforcedApps(profile) > 0 || EnforcesStartMenuAds(profile);

        /// <summary>
        /// The profile reduced to what turning "Keep removed apps removed" on means: only the
        /// entries with that flag, and the Start-menu-ads tweaks only when they are enforced.
        /// </summary>
        public static ConfigurationProfile EnforcedOnly(ConfigurationProfile profile)
        {
            // Profile metadata is copied unchanged; Tweaks is kept only when the ads flag is
            // enforced, so an unenforced tweak block is dropped.
            ConfigurationProfile result = new()
            {
                FormatVersion = profile.FormatVersion,
                CreatedBy = profile.CreatedBy,
                CreatedAt = profile.CreatedAt,
                Description = profile.Description,
                Scope = profile.Scope,
                Enforce = profile.Enforce,
                Tweaks = EnforcesStartMenuAds(profile) ? profile.Tweaks : null,
            };
            // An entry's own Enforce wins over the profile default: with profile Enforce true, an
            // app with Enforce false is left out and one with null is kept.
            result.Apps.AddRange(profile.Apps.Where(a => a.Enforce ?? profile.Enforce));
            return result;
        }

        /// <summary>
        /// Runs one check: matches the enforced entries of the profile against the installed apps
        /// and reports a Start-menu-ads relapse.
        /// </summary>
        public static EnforcementCheckResult Check(
            ConfigurationProfile profile,
            IEnumerable<AppPackage> installed,
            StartMenuAdsState? startMenuAdsState)
        {
            ArgumentNullException.ThrowIfNull(profile);

            // Only enforced entries are matched, so apps the profile lists without enforcement are
            // never reported.
            ProfileMatchResult matched = ProfileMatcher.Match(EnforcedOnly(profile), installed);
            // A null state counts as unknown and never as a relapse; ads that are not, or only
            // partly, blocked count when ads are enforced.
            bool adsRelapse = EnforcesStartMenuAds(profile)
                              && startMenuAdsState is StartMenuAdsState.NotBlocked or StartMenuAdsState.PartiallyBlocked;
            return new EnforcementCheckResult(matched.Matches, adsRelapse);
        }

        /// <summary>Stable keys for comparing two check results, e.g. to inform the user about new findings only.</summary>
        public static HashSet<string> FindingKeys(EnforcementCheckResult result)
        {
            HashSet<string> keys = new(StringComparer.OrdinalIgnoreCase);
            foreach (ProfileAppMatch match in result.ReturnedApps)
            {
                // Desktop apps are keyed by display name and publisher, other apps by family name;
                // the D, S and T prefixes keep the kinds from colliding, and the set ignores case.
                keys.Add(match.App.IsDesktopApp
                    ? "D|" + match.App.DisplayName + "|" + match.App.Publisher
                    : "S|" + match.App.FamilyName);
            }
            if (result.StartMenuAdsReturned)
            {
                keys.Add("T|StartMenuAds");
            }
            return keys;
        }

        /// <summary>
        /// True when the OS version recorded at the last run belongs to a different feature update
        /// than <paramref name="currentBuild"/>. Only the part before the first dot is compared.
        /// </summary>
        public static bool IsFeatureUpdate(string? previousBuild, string? currentBuild)
        {
            // A blank build on either side never counts as a feature update.
            if (string.IsNullOrWhiteSpace(previousBuild) || string.IsNullOrWhiteSpace(currentBuild))
            {
                return false;
            }
            // Example: "100.5" against "100.7" compares "100" with "100" and gives false; "100"
            // against "101" gives true.
            return !string.Equals(MajorBuild(previousBuild), MajorBuild(currentBuild), StringComparison.Ordinal);
        }

        private static string MajorBuild(string build)
        {
            string trimmed = build.Trim();
            int dot = trimmed.IndexOf('.');
            // With no dot, or a dot at position 0, the whole trimmed string is compared, so ".5"
            // stays ".5".
            return dot > 0 ? trimmed.Substring(0, dot) : trimmed;
        }
    }
}
