/*
 * Works out what an offered version does about a program's certain CVEs. Check collects the
 * distinct certain CVE ids and matches the program again with only its version replaced. A CVE
 * that is gone counts as fixed, one still certain counts as remaining, and one now uncertain
 * counts as undecided. UpdateFixResult derives its Outcome from the counts through Classify.
 * Examples: 3 of 3 fixed gives FixesAll, 1 of 3 gives FixesSome, none fixed with all undecided
 * gives Undecided, and none fixed with any remaining gives FixesNone.
 */
using MelsaRa.AppBuster.CveDb.Matching;

namespace MelsaRa.AppBuster.CveDb.Assessment;

/// <summary>
/// What an offered update does about the CVEs a program is vulnerable to:
/// how many are fixed, how many remain, and how many stay undecided.
/// </summary>
public sealed record UpdateFixResult(string NewVersion, int Total, int Fixed, int Remaining, int Undecided)
{
    /// <summary>The verdict, see <see cref="UpdateFixCheck.Classify(int,int,int,int)"/>.</summary>
    public UpdateFixOutcome Outcome => UpdateFixCheck.Classify(Total, Fixed, Remaining, Undecided);
}

/// <summary>
/// The verdict of <see cref="UpdateFixResult"/>.
/// </summary>
public enum UpdateFixOutcome
{
    /// <summary>There is no CVE to fix.</summary>
    NothingToFix,

    /// <summary>The update fixes every CVE.</summary>
    FixesAll,

    /// <summary>The update fixes some of the CVEs.</summary>
    FixesSome,

    /// <summary>The update fixes none of the CVEs.</summary>
    FixesNone,

    /// <summary>The update fixes none for certain, and whether it fixes the rest is unknown.</summary>
    Undecided,
}

/// <summary>
/// Settles what an update does about the CVEs a program is vulnerable to
/// <b>certainly</b>, CVE by CVE.
///
/// The program is matched once more with the new version, everything else
/// unchanged. A CVE that no longer matches is fixed, one that still matches
/// certainly remains, one that only matches uncertainly is undecided.
/// </summary>
public static class UpdateFixCheck
{
    /// <returns>
    /// The counts for the certain matches among <paramref name="installedHits"/>;
    /// all zero when there is no certain match.
    /// </returns>
    public static UpdateFixResult Check(
        CveMatcher matcher,
        SoftwareComponent installed,
        IEnumerable<CveHit> installedHits,
        string newVersion)
    {
        ArgumentNullException.ThrowIfNull(matcher);
        ArgumentNullException.ThrowIfNull(installed);
        ArgumentNullException.ThrowIfNull(installedHits);
        ArgumentNullException.ThrowIfNull(newVersion);

        // Uncertain hits are left out entirely, and ids that differ only in case count once.
        var cves = installedHits
            .Where(h => h.Confidence == MatchConfidence.Certain)
            .Select(h => h.CveId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // All zeros make Classify return NothingToFix.
        if (cves.Count == 0)
        {
            // Nothing certain to begin with, so there is nothing to fix
            return new UpdateFixResult(newVersion, 0, 0, 0, 0);
        }

        // An identity carrying its own version does not change with the new
        // version, so none of the certain matches can be decided
        if (matcher.Resolver.Resolve(installed).Any(i => i.Version is not null))
        {
            // With fixed and remaining at zero and undecided equal to the total, Classify returns
            // Undecided.
            return new UpdateFixResult(newVersion, cves.Count, 0, 0, cves.Count);
        }

        // The record copy changes only Version, so any difference in matches comes from the
        // version alone.
        var outcome = matcher.Match(installed with { Version = newVersion });
        // ToDictionary needs each CVE id at most once (ignoring case) in the new matches; a
        // repeated id throws.
        var status = outcome.ToDictionary(h => h.CveId, h => h.Confidence, StringComparer.OrdinalIgnoreCase);

        var fixedCount = 0;
        var remaining = 0;
        var undecided = 0;
        // Each certain CVE lands in exactly one bucket, so fixed, remaining and undecided add up
        // to the total.
        foreach (var cve in cves)
        {
            if (!status.TryGetValue(cve, out var confidence))
                fixedCount++;
            else if (confidence == MatchConfidence.Certain)
                remaining++;
            else
                undecided++;
        }

        return new UpdateFixResult(newVersion, cves.Count, fixedCount, remaining, undecided);
    }

    /// <summary>
    /// The verdict of the counts.
    /// </summary>
    public static UpdateFixOutcome Classify(int total, int fixedCount, int remaining, int undecided)
        => total == 0 ? UpdateFixOutcome.NothingToFix
            : fixedCount == total ? UpdateFixOutcome.FixesAll
            : fixedCount > 0 ? UpdateFixOutcome.FixesSome
            : remaining == 0 && undecided > 0 ? UpdateFixOutcome.Undecided
            : UpdateFixOutcome.FixesNone;
}
