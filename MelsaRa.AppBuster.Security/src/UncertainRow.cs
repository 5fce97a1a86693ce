/*
 * Builds the row for a program's CVEs that were matched only with lower confidence. The hits are
 * first reduced to one per CVE, and that reduced list sets the level and the KEV note, while the
 * count comes from the program's summary.
 */
using System.Text;

using MelsaRa.AppBuster.CveDb.Assessment;
using MelsaRa.AppBuster.CveDb.Matching;
using MelsaRa.AppBuster.LibEngine.App;

namespace MelsaRa.AppBuster.Security;

/// <summary>
/// A program with CVEs matched against it only with lower confidence, as the detail page's second card reads it.
/// Its <see cref="SecurityRow.Level"/> is the worst among those hits.
/// </summary>
public sealed record UncertainRow : SecurityRow
{
    /// <summary>How many on CISA's KEV list, for the note on the row's <see cref="SecurityRow.CvesText"/>.</summary>
    public int KevCount { get; init; }

    /// <summary>
    /// Builds one from a program's assessment - all hits are collapsed to one per CVE, keeping the strongest reading,
    /// and only those not matched with the strongest confidence are kept.
    /// </summary>
    public static UncertainRow From(ProgramAssessment p)
    {
        // Grouping ignores case, so two spellings of one CVE id merge. Ordering ascending and
        // taking the first keeps the lowest Confidence value, so a CVE matched at the default
        // confidence by any library is dropped.
        var uncertain = p.AllHits
            .Select(x => x.Item2) // the hit itself
            .GroupBy(h => h.CveId, StringComparer.OrdinalIgnoreCase) // one per CVE, however many libraries carry it
            .Select(g => g.OrderBy(h => h.Confidence).First()) // keep the strongest reading
            .Where(h => h.Confidence != default)
            .ToList();
        // KEV entries are counted on the reduced list, so a CVE carried by several libraries
        // counts once.
        var kev = uncertain.Count(h => h.Kev);
        // Max would throw on an empty list, so no uncertain hits gives the default level;
        // otherwise each hit's CVSS is rated and the highest rating wins.
        return new UncertainRow
        {
            App = p.Key as AppPackage,
            Name = p.Program.Name,
            Version = p.Program.Version ?? string.Empty,
            Level = uncertain.Count == 0 ? default : uncertain.Max(h => SeverityRating.FromCvss(h.Cvss)),
            Kev = kev > 0,
            KevCount = kev,
            Count = p.Summary.Uncertain,
            CvesText = Cves(p.Summary.Uncertain, kev),
        };
    }

    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The comma is added only after base members; KevCount is always written, hence true.
        if (base.PrintMembers(builder)) builder.Append(", ");
        builder.Append("KevCount = ");
        builder.Append(KevCount.ToString());
        return true;
    }
}
