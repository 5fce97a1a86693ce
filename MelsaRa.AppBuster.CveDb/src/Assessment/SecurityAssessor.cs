/*
 * Builds the security report from CVE matches. Assess walks the subjects once and counts every
 * program and library. It assesses each one through AssessProgram and keeps only those with hits.
 * It then assesses the operating system on its own, sorts the programs by risk, and derives the
 * totals and the overall status from the program summaries plus the operating system's summary.
 * AssessProgram matches the program and each of its libraries. When an update is offered and there
 * are certain matches, it asks UpdateFixCheck what the update fixes, then counts library-only
 * certain CVEs as undecided.
 */
using MelsaRa.AppBuster.CveDb.Matching;
using MelsaRa.AppBuster.CveDb.Updating;

namespace MelsaRa.AppBuster.CveDb.Assessment;

/// <summary>
/// Turns raw CVE matches into the security report: per program with its
/// libraries, plus the operating system, with totals and an overall status.
/// </summary>
public static class SecurityAssessor
{
    /// <summary>
    /// Produces the complete report for the given programs with their
    /// libraries and the optional operating system: the matches per program,
    /// the totals, and the overall status judged against the age of the
    /// <paramref name="database"/>.
    /// </summary>
    /// <returns>The report, with only the programs that have hits, sorted by
    /// their risk.</returns>
    public static SecurityReport Assess(
        CveMatcher matcher,
        CveDatabaseInfo database,
        IEnumerable<AssessmentSubject> subjects,
        SoftwareComponent? operatingSystem,
        bool librariesPending,
        DateTimeOffset now,
        CancellationToken cancellation = default)
    {
        var programs = new List<ProgramAssessment>();
        var checkedPrograms = 0;
        var checkedLibraries = 0;
        // Programs without hits still count toward ProgramsChecked and LibrariesChecked, so the
        // counts can exceed the number of entries in Programs.
        foreach (var subject in subjects)
        {
            // Cancellation is checked once before each subject; the operating system assessment
            // that follows is not checked.
            cancellation.ThrowIfCancellationRequested();
            checkedPrograms++;
            checkedLibraries += subject.Libraries.Count;

            var assessment = AssessProgram(matcher, subject);
            if (assessment.HasHits)
            {
                programs.Add(assessment);
            }
        }

        ProgramAssessment? operatingSystemAssessment = null;
        if (operatingSystem is not null)
        {
            // The operating system is its own Key and Program, and no OfferedVersion is set here.
            // Its assessment is kept even when it has no hits, unlike the programs.
            operatingSystemAssessment = AssessProgram(
                matcher,
                new AssessmentSubject { Key = operatingSystem, Program = operatingSystem });
        }

        // The sort puts programs in the order HitSummary.CompareRisk gives. The operating system
        // is not in this list, so it is never sorted among them.
        programs.Sort((a, b) => HitSummary.CompareRisk(a.Summary, b.Summary));

        // The operating system's summary is appended so that it counts in both Total and Status.
        var summaries = programs.Select(p => p.Summary).ToList();
        if (operatingSystemAssessment is not null)
        {
            summaries.Add(operatingSystemAssessment.Summary);
        }

        // Status becomes Unknown whenever the database creation time is missing or older than the
        // outdated limit, however many hits were found.
        return new SecurityReport
        {
            Database = database,
            Created = now,
            Programs = programs,
            OperatingSystem = operatingSystemAssessment,
            ProgramsChecked = checkedPrograms,
            LibrariesChecked = checkedLibraries,
            LibrariesPending = librariesPending,
            Total = HitSummary.Total(summaries),
            Status = SeverityRating.Overall(summaries, database.Created, now),
        };
    }

    /// <summary>Assesses one program (with its libraries).</summary>
    public static ProgramAssessment AssessProgram(CveMatcher matcher, AssessmentSubject subject)
    {
        var hits = matcher.Match(subject.Program);
        var libraries = subject.Libraries
            .Select(l => new LibraryHits(l, matcher.Match(l)))
            .Where(l => l.Hits.Count > 0)
            .ToList();
        // The summary covers program and library hits together, so a program whose only certain
        // hits come from its libraries still triggers the update check.
        var summary = HitSummary.From(hits.Concat(libraries.SelectMany(l => l.Hits)));

        // With an offered version and certain matches: check what the update
        // does about them
        UpdateFixResult? update = null;
        if (!string.IsNullOrWhiteSpace(subject.OfferedVersion) && summary.HasCertain)
        {
            // Only the program's own hits are passed, because only the program gets the new
            // version; library hits are handled below.
            update = UpdateFixCheck.Check(matcher, subject.Program, hits, subject.OfferedVersion);

            // Certain findings of the libraries that the program's own certain
            // matches do not cover cannot be decided by the program's new
            // version, so they count as undecided
            var programCves = hits
                .Where(h => h.Confidence == MatchConfidence.Certain)
                .Select(h => h.CveId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Example: the program is certain of A, and two libraries are certain of B and b. B
            // and b are one id ignoring case, A is excluded, so the count is 1.
            var libraryCves = libraries
                .SelectMany(l => l.Hits)
                .Where(h => h.Confidence == MatchConfidence.Certain && !programCves.Contains(h.CveId))
                .Select(h => h.CveId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            if (libraryCves > 0)
            {
                // Only Total and Undecided grow, so the verdict can shift. Example: program Total
                // 2, Fixed 2 gives FixesAll; adding 1 library CVE makes Total 3 with Fixed 2,
                // which gives FixesSome.
                update = update with
                {
                    Total = update.Total + libraryCves,
                    Undecided = update.Undecided + libraryCves,
                };
            }
        }

        return new ProgramAssessment
        {
            Key = subject.Key,
            Program = subject.Program,
            Hits = hits,
            Libraries = libraries,
            Summary = summary,
            OfferedVersion = subject.OfferedVersion,
            Update = update,
        };
    }
}
