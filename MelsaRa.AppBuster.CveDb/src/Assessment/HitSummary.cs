/*
 * Condenses one program's CVE hit rows into a HitSummary: From keeps one row per CVE, the one with
 * the lowest Confidence value. Only rows whose confidence is Certain shape the counts, KEV hits,
 * severity and EPSS figures. Total adds several summaries, and RiskOrder with CompareRisk sorts
 * them so the riskiest rows come first.
 */
using MelsaRa.AppBuster.CveDb.Matching;

namespace MelsaRa.AppBuster.CveDb.Assessment;

/// <summary>
/// One program's CVE situation, confident matches only: the highest certain severity with its count per level,
/// kev hits, the highest epss score. Uncertain hits are counted separately and never shaped a severity.
/// </summary>
public sealed record HitSummary
{
    /// <summary>A row without a single hit.</summary>
    public static readonly HitSummary Empty = new();

    /// <summary>Starts with every severity level at zero.</summary>
    public HitSummary() => ByLevel = EmptyLevels();

    /// <summary>Number of confident CVEs.</summary>
    public int Certain { get; init; }

    /// <summary>Number of CVEs matched without confidence.</summary>
    public int Uncertain { get; init; }

    /// <summary>Number of confident CVEs in the KEV catalog.</summary>
    public int Kev { get; init; }

    /// <summary>The highest severity among the confident CVEs.</summary>
    public SeverityLevel Highest { get; init; }

    /// <summary>The highest epss score among the confident CVEs.</summary>
    public double? MaxEpss { get; init; }

    /// <summary>At least one confident CVE is likely to be exploited by its epss figures.</summary>
    public bool LikelyExploited { get; init; }

    /// <summary>Confident CVE count per severity level.</summary>
    public IReadOnlyDictionary<SeverityLevel, int> ByLevel { get; init; }

    /// <summary>At least one confident CVE.</summary>
    public bool HasCertain => Certain > 0;

    /// <summary>The most severe status the certain hits justify.</summary>
    public SecurityStatus Status =>
        Kev > 0 || Highest == SeverityLevel.Critical ? SecurityStatus.Critical
        : Highest == SeverityLevel.High ? SecurityStatus.Warning
        : SecurityStatus.Ok;

    /// <summary>Sort order for risk views: rows with certain hits first, then by confident severity.</summary>
    public static IComparer<HitSummary> RiskOrder { get; } = Comparer<HitSummary>.Create(CompareRisk);

    /// <summary>Compares two rows for risk views; a missing row counts as one without hits.</summary>
    public static int CompareRisk(HitSummary? a, HitSummary? b)
    {
        // A null row compares as Empty, so mixed lists sort without a null check.
        a ??= Empty;
        b ??= Empty;
        // Comparing b to a gives descending order. For example, if only a has certain hits,
        // false.CompareTo(true) is -1 and a sorts first.
        var c = b.HasCertain.CompareTo(a.HasCertain);
        if (c == 0) c = (b.Kev > 0).CompareTo(a.Kev > 0);
        if (c == 0) c = b.Highest.CompareTo(a.Highest);
        // A missing EPSS score counts as -1, below any non-negative score.
        if (c == 0) c = (b.MaxEpss ?? -1).CompareTo(a.MaxEpss ?? -1);
        if (c == 0) c = b.Certain.CompareTo(a.Certain);
        if (c == 0) c = b.Uncertain.CompareTo(a.Uncertain);
        return c;
    }

    /// <summary>
    /// Collapses a program's hit rows to cve facts (the best confidence of each CVE across pipelines), counts
    /// the confident ones per severity level.
    /// </summary>
    public static HitSummary From(IEnumerable<MelsaRa.AppBuster.CveDb.Matching.CveHit> hits)
    {
        var byCve = new Dictionary<string, MelsaRa.AppBuster.CveDb.Matching.CveHit>(StringComparer.OrdinalIgnoreCase);
        foreach (var hit in hits)
        {
            // A lower Confidence value replaces the stored row; on a tie the first row seen stays.
            if (!byCve.TryGetValue(hit.CveId, out var current) || hit.Confidence < current.Confidence)
            {
                byCve[hit.CveId] = hit;
            }
        }
        // Every other distinct CVE id counts as uncertain.
        var certain = byCve.Values.Where(h => h.Confidence == MelsaRa.AppBuster.CveDb.Matching.MatchConfidence.Certain).ToList();
        var byLevel = EmptyLevels();
        foreach (var hit in certain)
        {
            byLevel[SeverityRating.FromCvss(hit.Cvss)]++;
        }
        // Highest falls back to Unrated because Max over an empty non-nullable sequence throws.
        // MaxEpss uses the nullable Max, which gives null when there are no certain hits or none
        // has a score.
        return new HitSummary
        {
            Certain = certain.Count,
            Uncertain = byCve.Count - certain.Count,
            Kev = certain.Count(h => h.Kev),
            Highest = certain.Count == 0 ? SeverityLevel.Unrated : certain.Max(h => SeverityRating.FromCvss(h.Cvss)),
            MaxEpss = certain.Max(h => h.Epss),
            LikelyExploited = certain.Any(h => SeverityRating.IsLikelyExploited(h.Epss, h.EpssPercentile)),
            ByLevel = byLevel,
        };
    }

    /// <summary>Sums several programs; severity and epss still take the maximum.</summary>
    public static HitSummary Total(IEnumerable<HitSummary> programs)
    {
        var byLevel = EmptyLevels();
        int certain = 0, uncertain = 0, kev = 0;
        var highest = SeverityLevel.Unrated;
        double? maxEpss = null;
        var likelyExploited = false;
        foreach (var program in programs)
        {
            certain += program.Certain;
            uncertain += program.Uncertain;
            kev += program.Kev;
            // Only programs with certain hits can raise Highest, so a summary without certain hits
            // never lifts the total above Unrated.
            if (program.HasCertain && program.Highest > highest) highest = program.Highest;
            // A null MaxEpss never wins this lifted comparison. For example, with maxEpss still
            // null (-1), a program at 0.3 wins, since 0.3 > -1.
            if (program.MaxEpss > (maxEpss ?? -1)) maxEpss = program.MaxEpss;
            likelyExploited |= program.LikelyExploited;
            // byLevel already holds every level, so the += never meets a missing key.
            foreach (var pair in program.ByLevel) byLevel[pair.Key] += pair.Value;
        }
        return new HitSummary
        {
            Certain = certain,
            Uncertain = uncertain,
            Kev = kev,
            Highest = highest,
            MaxEpss = maxEpss,
            LikelyExploited = likelyExploited,
            ByLevel = byLevel,
        };
    }

    /// <summary>
    /// Each call builds a new dictionary with every SeverityLevel at 0, so a summary lists all
    /// levels even when a count is zero.
    /// </summary>
    private static Dictionary<SeverityLevel, int> EmptyLevels()
        => Enum.GetValues<SeverityLevel>().ToDictionary(l => l, _ => 0);
}
