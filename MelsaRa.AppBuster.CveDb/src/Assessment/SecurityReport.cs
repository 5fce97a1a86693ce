/*
 * Records one CVE check's results: each program's own hits and per-library hits, with a summary
 * and an optional update outcome, gathered into a report with database info, counts, totals and a
 * status. Stored values are fixed at init, while the affected and fixable counts are recomputed
 * from Programs on every read.
 */
using MelsaRa.AppBuster.CveDb.Matching;
using MelsaRa.AppBuster.CveDb.Updating;

namespace MelsaRa.AppBuster.CveDb.Assessment;

/// <summary>One program together with every CVE hit found against it and its libraries.</summary>
public sealed record ProgramAssessment
{
    /// <summary>
    /// Find matches this first by reference and then by object.Equals, so a boxed number or string
    /// equal in value to the caller's key is found too; with duplicate keys the first program in
    /// the list wins.
    /// </summary>
    public required object Key { get; init; }
    public required SoftwareComponent Program { get; init; }

    /// <summary>Hits against the program itself.</summary>
    public IReadOnlyList<CveHit> Hits { get; init; } = [];

    /// <summary>Hits against the program's libraries; empty when libraries were not checked.</summary>
    public IReadOnlyList<LibraryHits> Libraries { get; init; } = [];

    /// <summary>
    /// HasHits and the report's affected and fixable counts read only this summary, never Hits or
    /// Libraries, so it must be built to agree with them; left at Empty, the program counts as
    /// having no hits.
    /// </summary>
    public HitSummary Summary { get; init; } = HitSummary.Empty;

    /// <summary>The version the update data offered, when it offered one for this program.</summary>
    public string? OfferedVersion { get; init; }

    /// <summary>What it would take to clear this program's certain hits, when there is an update to do that with.</summary>
    public UpdateFixResult? Update { get; init; }

    /// <summary>
    /// Uncertain hits count here, so a program with only uncertain hits has hits yet is not among
    /// the report's affected programs, which need a certain one.
    /// </summary>
    public bool HasHits => Summary.Certain + Summary.Uncertain > 0;

    /// <summary>Every hit, the program's own and its libraries'.</summary>
    public IEnumerable<(LibraryHits? Library, CveHit Hit)> AllHits =>
        Hits.Select(h => (Library: (LibraryHits?)null, h))
            .Concat(Libraries.SelectMany(l => l.Hits.Select(h => (Library: l, h))));
}

/// <summary>The result of one security check against a CVE database.</summary>
public sealed record SecurityReport
{
    /// <summary>The database the check ran against.</summary>
    public required CveDatabaseInfo Database { get; init; }

    public required DateTimeOffset Created { get; init; }

    /// <summary>Every program checked. Programs with no hits are present too.</summary>
    public IReadOnlyList<ProgramAssessment> Programs { get; init; } = [];

    /// <summary>Hits against the operating system itself, when one was supplied.</summary>
    public ProgramAssessment? OperatingSystem { get; init; }

    /// <summary>
    /// Set as given, not derived from Programs.
    /// </summary>
    public int ProgramsChecked { get; init; }

    public int LibrariesChecked { get; init; }

    /// <summary>True when library hits were not found because the CPE match data is not downloaded.</summary>
    public bool LibrariesPending { get; init; }

    public HitSummary Total { get; init; } = HitSummary.Empty;

    public SecurityStatus Status { get; init; }

    /// <summary>Programs with at least one certain hit.</summary>
    public int AffectedPrograms => Programs.Count(p => p.Summary.HasCertain);

    /// <summary>Programs with certain hits whose update outcome is patched or already patched.</summary>
    public int ProgramsFixableByUpdate => Programs.Count(p => p.Summary.HasCertain && p.Update?.Outcome is UpdateFixOutcome.FixesAll or UpdateFixOutcome.FixesSome);

    /// <summary>Certain CVEs, across all programs, that taking an update clears.</summary>
    public int CvesFixableByUpdate => Programs.Where(p => p.Update is not null).Sum(p => p.Update!.Fixed);

    /// <summary>Looks a program up by its key.</summary>
    public ProgramAssessment? Find(object key) => Programs.FirstOrDefault(p => p.Key == key || object.Equals(p.Key, key));
}
