/*
 * Builds a row for one bundled library with CVEs against it. Its level, count, KEV flag and CVE
 * text come from the hit summary the caller passes in rather than from the program's summary. App
 * and ProgramName come from the host program, and the caller's rank is stored as RiskRank.
 */
using System.Text;

using MelsaRa.AppBuster.CveDb.Assessment;
using MelsaRa.AppBuster.LibEngine.App;

namespace MelsaRa.AppBuster.Security;

/// <summary>
/// A bundled library with CVEs against it, listed under the program it ships inside.
/// </summary>
public sealed record LibraryRow : SecurityRow
{
    /// <summary>The name of the program it ships inside.</summary>
    public string ProgramName { get; init; } = string.Empty;

    /// <summary>
    /// Builds one from the host's assessment of a program, one of its libraries, that library's hit summary and a rank.
    /// </summary>
    public static LibraryRow From(ProgramAssessment program, LibraryHits library, HitSummary summary, int rank) => new()
    {
        Name = library.Library.Name,
        Version = library.Library.Version ?? string.Empty,
        Level = summary.Highest,
        Kev = summary.Kev > 0,
        Count = summary.Certain,
        CvesText = Cves(summary.Certain, summary.Kev),
        RiskRank = rank,
        App = program.Key as AppPackage,
        ProgramName = program.Program.Name,
    };

    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The comma is added only when the base wrote members; true is returned because
        // ProgramName is always written.
        if (base.PrintMembers(builder)) builder.Append(", ");
        builder.Append("ProgramName = ");
        builder.Append(ProgramName);
        return true;
    }
}
