/*
 * Flattens a finished security scan into report rows. Every hit of every program, and of the
 * operating system when present, becomes one finding, uncertain matches included, and the scan's
 * totals are copied across unchanged. FromCurrentScan does this for the scan service's latest
 * report, and From accepts any report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.AppBuster.CveDb.Assessment;
using MelsaRa.AppBuster.CveDb.Matching;
using MelsaRa.AppBuster.Premium.Lib.Reports;
using MelsaRa.AppBuster.Security;

namespace MelsaRa.AppBuster.Premium.Lib.Security;

/// <summary>
/// Copies the vulnerabilities that were just shown on the Security page into the report. There is one
/// line per module and vulnerability, with certain ones first. The report names what the check saw, so
/// there is nothing new to collect and no second matching.
/// </summary>
public static class ReportSecurityBuilder
{
    /// <summary>
    /// Null when the scan service holds no report, since From returns null for a null report.
    /// </summary>
    public static ReportSecurity FromCurrentScan() => From(SecurityScanService.Instance.Report);

    /// <summary>
    /// Testable without the UI. A finished report puts one line under its program for every
    /// vulnerability the check attached to it.
    /// </summary>
    public static ReportSecurity From(SecurityReport report)
    {
        if (report is null)
        {
            return null;
        }
        var findings = new List<ReportFinding>();
        IEnumerable<ProgramAssessment> programs = report.OperatingSystem is null
            ? report.Programs
            : report.Programs.Append(report.OperatingSystem);
        foreach (ProgramAssessment program in programs)
        {
            // A null library means the hit belongs to the program itself, so Library stays null.
            // Otherwise it reads as the library name plus its version, or the name alone when the
            // version is empty.
            foreach ((LibraryHits library, CveHit hit) in program.AllHits)
            {
                // UpdateVersion prefers the version of a known update and falls back to the
                // offered version.
                findings.Add(new ReportFinding
                {
                    Program = program.Program.Name,
                    Version = program.Program.Version,
                    Library = library is null ? null : library.Library.Name + (library.Library.Version is { Length: > 0 }
                        ? " " + library.Library.Version : string.Empty),
                    CveId = hit.CveId,
                    Confirmed = hit.Confidence == MatchConfidence.Certain,
                    Severity = hit.Severity,
                    Cvss = hit.Cvss,
                    Kev = hit.Kev,
                    Epss = hit.Epss,
                    UpdateVersion = program.Update?.NewVersion ?? program.OfferedVersion
                });
            }
        }

        // Findings are ordered confirmed first, then KEV first, then by CVSS from high to low,
        // then by program name. A missing score counts as -1, so it sorts after any real score.
        // For example, a confirmed 9.8 comes before a confirmed unscored finding, and both come
        // before any possible match.
        return new ReportSecurity
        {
            DatabaseCreatedUtc = report.Database.Created.UtcDateTime,
            DatabaseRelease = report.Database.Release,
            CheckedUtc = report.Created.UtcDateTime,
            ProgramsChecked = report.ProgramsChecked,
            LibrariesChecked = report.LibrariesChecked,
            LibrariesPending = report.LibrariesPending,
            AffectedPrograms = report.AffectedPrograms,
            Confirmed = report.Total.Certain,
            Possible = report.Total.Uncertain,
            Kev = report.Total.Kev,
            FixableByUpdate = report.ProgramsFixableByUpdate,
            Findings = [.. findings.OrderByDescending(f => f.Confirmed)
                .ThenByDescending(f => f.Kev).ThenByDescending(f => f.Cvss ?? -1)
                .ThenBy(f => f.Program, StringComparer.CurrentCultureIgnoreCase)]
        };
    }
}
