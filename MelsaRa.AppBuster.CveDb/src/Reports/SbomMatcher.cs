/*
 * Builds a CVE match report from a saved inventory by turning the operating system, each
 * non-framework program or store app, and every embedded library into a SoftwareComponent and
 * passing each to CveMatcher. Every hit becomes a MatchRow labelled with the owning program, so
 * library hits stay attached to the item that ships them. The optional mapping table is only
 * consulted to count how many components have a mapping; it never decides whether a component is
 * matched. The rows are then ranked and summarised with totals and the elapsed matching time.
 */
using System.Text.RegularExpressions;

using MelsaRa.AppBuster.CveDb.Matching;
using MelsaRa.AppBuster.Sbom;

namespace MelsaRa.AppBuster.CveDb.Reports;

/// <summary>
/// Builds the CVE report for an SBOM inventory - the logic the GUI used to carry, lifted up a
/// tier so the CLI can match from a saved SBOM too.
///
/// Programs are matched by identity (CPE23, then name/publisher). Embedded components are
/// matched by name/version, since their CPE is never an exact identity and a wrong CPE23 match
/// becomes a false certain match.
///</summary>
public sealed class SbomMatcher
{
    /// <summary>
    /// Rule id given to the synthesised Windows component as its ComponentRule.
    /// </summary>
    public const string OperatingSystemRule = "os";

    private readonly CveMatcher               _Matcher;
    private readonly ProductMappingTable?     _Table;

    public SbomMatcher(CveMatcher matcher, ProductMappingTable? table)
    {
        _Matcher  = matcher;
        _Table    = table;
    }

    public MatchReport Match(
        SoftwareInventory       inventory,
        string                  sbomFile,
        IReadOnlyDictionary<string, string> databaseMeta,
        string?                 toolVersion = null)
    {
        var Sw = System.Diagnostics.Stopwatch.StartNew();
        var Rows = new List<MatchRow>();

        // Mapped counts components with a mapping entry; the OS adds to it unconditionally,
        // programs and libraries only when the table finds them.
        int ProgramsChecked = 0, Mapped = 0, Libraries = 0;
        var OsChecked = false;

        // The OS is a component like any program, but not an inventory type: Pre-NVD attributes
        // it to microsoft:windows_10 / windows_11, and it is the biggest single source of CVEs
        // on an unpatched machine. Only the OS Windows itself reports - a Server build has its
        // own CPE that the 10/11 split below does not cover.
        var Os = OperatingSystem(inventory.System);
        if (Os is not null)
        {
            OsChecked = true;
            // The OS is counted as mapped without a table lookup, so it still counts when no table
            // is supplied.
            Mapped++;

            Rows.AddRange(_Matcher.Match(Os).Select(h => new MatchRow
            {
                Program = Os.Name, Version = Os.Version, Hit = h
            }));
        }

        foreach (var Item in inventory.Items)
        {
            // Frameworks and other kinds are not matched as programs here, but their embedded
            // components below are still checked.
            var InventoryItem = Item.Kind is InventoryItemKind.DesktopApp or InventoryItemKind.WindowsApp;
            if (InventoryItem && !Item.IsFramework)
            {
                ProgramsChecked++;

                var Program = new SoftwareComponent
                {
                    Name              = Item.Name,
                    Publisher         = Item.Publisher,
                    Version           = Item.Version,
                    Cpe               = Item.Cpe,
                    PackageFamilyName = Item.PackageFamilyName
                };

                // With no table, nothing here counts as mapped, yet the program is still matched.
                if (_Table?.FindProgram(Program) is not null) Mapped++;

                Rows.AddRange(_Matcher.Match(Program).Select(h => new MatchRow
                {
                    Program = Item.Name, Version = Item.Version, Hit = h
                }));
            }

            // A null Components list is treated as empty, so items without libraries contribute
            // nothing to Libraries.
            foreach (var Lib in Item.Components ?? Array.Empty<EmbeddedComponent>())
            {
                Libraries++;

                // An empty RuleId becomes null, so an empty and a missing rule look up and match
                // the same way.
                var Component = new SoftwareComponent
                {
                    Name          = Lib.Name,
                    Version       = Lib.Version,
                    Cpe           = Lib.Cpe,
                    ComponentRule = string.IsNullOrEmpty(Lib.RuleId) ? null : Lib.RuleId
                };

                if (_Table?.FindComponent(Component.ComponentRule) is not null) Mapped++;

                // Program holds the host item's name, so ProgramsWithHits counts hosts, not
                // libraries.
                Rows.AddRange(_Matcher.Match(Component).Select(h => new MatchRow
                {
                    Program = Item.Name,
                    Component = Lib.Name, Version = Lib.Version,
                    Hit = h
                }));
            }
        }

        // Stopped before sorting, so Duration covers only the matching work.
        Sw.Stop();

        // Within a confidence level, KEV hits come first, then higher CVSS; a missing score sorts
        // as -1, below any real score. Remaining ties fall back to program name
        // (case-insensitive), then CVE id.
        var Ordered = Rows
            .OrderBy(r => r.Hit.Confidence)                      // Certain first
            .ThenByDescending(r => r.Hit.Kev)
            .ThenByDescending(r => r.Hit.Cvss ?? -1)
            .ThenBy(r => r.Program, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.Hit.CveId, StringComparer.Ordinal)
            .ToList();

        // Programs counts every inventory item, frameworks included, while ComponentsChecked adds
        // only what was matched: for example 40 programs, 120 libraries and the OS give 161. Hits
        // counts rows, so one CVE found in two programs adds 2 to Hits but 1 to DistinctCves.
        // Certain and Uncertain always sum to Hits.
        return new MatchReport
        {
            SbomFile = sbomFile,
            ToolVersion = toolVersion,
            Database = databaseMeta,
            Inventory = inventory,
            Rows      = Ordered,
            Summary   = new MatchSummary
            {
                Programs          = inventory.Items.Count,
                ProgramsChecked   = ProgramsChecked,
                BuiltInLibraries  = Libraries,
                OperatingSystemChecked = OsChecked,
                ComponentsChecked = ProgramsChecked + Libraries + (OsChecked ? 1 : 0),
                ComponentsMapped  = Mapped,
                Hits              = Rows.Count,
                Certain           = Rows.Count(r => r.Hit.Confidence == MatchConfidence.Certain),
                Uncertain         = Rows.Count(r => r.Hit.Confidence != MatchConfidence.Certain),
                Kev               = Rows.Count(r => r.Hit.Kev),
                DistinctCves      = Rows.Select(r => r.Hit.CveId).Distinct().Count(),
                ProgramsWithHits  = Rows.Select(r => r.Program).Distinct().Count(),
                Duration          = Sw.Elapsed
            }
        };
    }

    /// <summary>
    /// Turns the inventory's system block into a checkable component, or null when there is
    /// nothing to check (no version, or a Server build Pre-NVD does not attribute to Windows).
    /// </summary>
    public static SoftwareComponent? OperatingSystem(InventorySystemInfo system)
    {
        // Both versions are required; the display version goes into the component name.
        if (string.IsNullOrEmpty(system.OsVersion) || string.IsNullOrEmpty(system.OsDisplayVersion))
            return null;

        if (system.OsName?.Contains("Server", StringComparison.OrdinalIgnoreCase) == true)
            return null;

        // Only "10.0.<build>" strings qualify. For example, 10.0.22631 yields build 22631, which
        // is at least 22000 and so gives "Windows 11", while 10.0.19045 gives "Windows 10".
        var Match = Regex.Match(system.OsVersion, @"^10\.0\.(\d+)");
        if (!Match.Success) return null;

        var Build = int.Parse(Match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        var Product = Build >= 22000 ? "11" : "10";

        return new SoftwareComponent
        {
            Name          = $"Windows {Product} Version {system.OsDisplayVersion}",
            Publisher     = "Microsoft Corporation",
            Version       = system.OsVersion,
            ComponentRule = OperatingSystemRule
        };
    }
}
