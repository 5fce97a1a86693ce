/*
 * Turns a ProgramAssessment into display-ready data for one app's security section and for its
 * badge. From returns a message-only model when there is no assessment or no hits. Otherwise it
 * builds a titled model with an optional update banner and a list of rows. The banner appears only
 * when winget is usable and the update plan fixes all or some hits. Rows are reduced to one per
 * CVE id, sorted, and formatted by CveRow.From in the current culture. Badge is independent of
 * From and returns null unless the summary reports certain hits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using MelsaRa.AppBuster.CveDb.Assessment;
using MelsaRa.AppBuster.CveDb.Matching;
using MelsaRa.AppBuster.Security.Properties;
using MelsaRa.AppBuster.Sbom;

namespace MelsaRa.AppBuster.Security
{
    /// <summary>
    /// Datenmodell des Sicherheits-Abschnitts einer App. Erzeugt aus dem
    /// <see cref="ProgramAssessment"/>: die Kopfzeile und – falls winget aktiv ist
    /// und eine update-fähige Fassung bekannt ist – den Update-Hinweis.
    /// </summary>
    public sealed class AppSecurityModel
    {
        /// <summary>Titelzeile, z. B. „Sicherheitslücken (2)“.</summary>
        public string Title { get; private init; } = Resources.Security_Details_Title;

        /// <summary>Statische Hinweiszeile (nichts bzw. nicht ausgewertet); sonst leer.</summary>
        public string? Message { get; private init; }

        /// <summary>Der Text des Update-Hinweises (Banner) oberhalb der Liste; sonst leer.</summary>
        public string? UpdateText { get; private init; }

        /// <summary>
        /// <c>true</c>, wenn das Update alle bekannten Lücken schließt – das Banner
        /// erhält dann den grünen „dezenten“ Ton, andernfalls den gelben.
        /// </summary>
        public bool UpdateFixesAll { get; private init; }

        /// <summary>
        /// Zeilen, bereits sortiert: sichere Treffer vor „möglichen“, darin KEV zuerst,
        /// nach CVSS absteigend, zuletzt nach CVE-Nummer.
        /// Mehrere Datensätze zur selben CVE erscheinen als eine Zeile, damit die Zahl
        /// der Zeilen der Trefferzahl entspricht.
        /// </summary>
        public IReadOnlyList<CveRow> Rows { get; private init; } = Array.Empty<CveRow>();

        /// <summary>
        /// Baut das Modell aus einer Bewertung. <paramref name="assessed"/> sagt, ob
        /// die App bereits ausgewertet worden ist (nur dann ist „keine Lücken“ eine
        /// Aussage).
        /// </summary>
        public static AppSecurityModel From(ProgramAssessment? assessment, bool assessed, bool wingetUsable)
        {
            // Both a missing assessment and one without hits end here. The assessed flag chooses
            // between the message that nothing was found and the message that the app has not been
            // evaluated yet. Title keeps its default without a count, and Rows stays empty.
            if (assessment is null || !assessment.HasHits)
            {
                return new AppSecurityModel
                {
                    Message = assessed
                        ? Resources.Security_Details_None
                        : Resources.Security_Details_NotAssessed,
                };
            }

            // The current culture formats the counts, CVSS and EPSS values, so a German UI shows
            // 8,1 where an English one shows 8.1.
            CultureInfo culture = CultureInfo.CurrentCulture;

            string? update = null;
            bool fixesAll = false;
            UpdateFixResult? plan = assessment.Update;
            // Any outcome other than FixesAll or FixesSome leaves update null, which hides the
            // banner. UpdateFixesAll becomes true only in the FixesAll branch, and that flag picks
            // the banner tone.
            if (wingetUsable && plan is not null)
            {
                if (plan.Outcome == UpdateFixOutcome.FixesAll)
                {
                    update = string.Format(culture, Resources.Security_Details_UpdateAll, plan.NewVersion, plan.Total);
                    fixesAll = true;
                }
                else if (plan.Outcome == UpdateFixOutcome.FixesSome)
                {
                    update = string.Format(culture, Resources.Security_Details_UpdateSome, plan.NewVersion, plan.Fixed, plan.Total);
                }
            }

            // Records are grouped by CVE id ignoring case, so "cve-1" and "CVE-1" become one row.
            // Each group keeps the record whose Confidence sorts lowest, and the first such record
            // on a tie, since OrderBy is stable. The rows are then sorted by that same confidence
            // first, KEV before non-KEV, and higher CVSS first. A missing score counts as -1 and
            // so falls behind 0.0. The ordinal CVE id breaks any remaining tie. Example: at equal
            // confidence, CVE-A with KEV and 5.0 comes before CVE-B without KEV and 9.8.
            List<CveRow> rows = assessment.AllHits
                .GroupBy(h => h.Hit.CveId, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderBy(h => h.Hit.Confidence).First())
                .OrderBy(h => h.Hit.Confidence)
                .ThenByDescending(h => h.Hit.Kev)
                .ThenByDescending(h => h.Hit.Cvss ?? -1)
                .ThenBy(h => h.Hit.CveId, StringComparer.Ordinal)
                .Select(h => CveRow.From(h.Hit, h.Library))
                .ToList();

            // The count in the title comes from Summary.Certain, not from Rows.Count, so it can
            // differ from the number of rows listed. N0 adds the culture's group separator, e.g.
            // 1234 becomes 1.234 in German.
            return new AppSecurityModel
            {
                Title = Resources.Security_Details_Title + " (" + assessment.Summary.Certain.ToString("N0", culture) + ")",
                UpdateText = update,
                UpdateFixesAll = fixesAll,
                Rows = rows,
            };
        }

        /// <summary>
        /// Kennzeichen für die Adressleiste/Karten: „KEV · hoch · 3“, dezent
        /// eingefärbt nach dem <b>Schweregrad des Befunds</b> wie in der Tabelle –
        /// <c>null</c>, wenn die Prüfung nichts bestätigt hat (oder nicht verfügbar
        /// ist); Mutmaßungen färben die Plakette nicht.
        /// </summary>
        public static AppBadgeInfo? Badge(ProgramAssessment? assessment)
        {
            // Null whenever HasCertain is false, so hits that are only possible never produce a
            // badge.
            if (assessment is null || !assessment.Summary.HasCertain)
            {
                return null;
            }

            CultureInfo culture = CultureInfo.CurrentCulture;
            HitSummary summary = assessment.Summary;
            string level = SecurityOverviewModel.LevelText(summary.Highest);
            // Example: Kev 2, a high Highest level and Certain 3 give "KEV · " + level text + " ·
            // 3". Without KEV hits the prefix is empty. The colors and the tooltip level both come
            // from Highest.
            string prefix = summary.Kev > 0 ? "KEV · " : string.Empty;
            return new AppBadgeInfo(
                prefix + level + " · " + summary.Certain.ToString("N0", culture),
                SeverityPalette.Background(summary.Highest),
                SeverityPalette.Foreground(summary.Highest),
                string.Format(culture, Resources.Security_Badge_ToolTip, summary.Certain, level));
        }
    }

    /// <summary>Eine Zeile der Lückentabelle – bereits aufbereitet zur Anzeige.</summary>
    public sealed record CveRow
    {
        /// <summary>Die CVE-Nummer, z. B. „CVE-2024-1234“.</summary>
        public required string CveId { get; init; }

        /// <summary>Der Schweregrad (eingefärbte Plakette).</summary>
        public SeverityLevel Level { get; init; }

        /// <summary>Die Stufe für den Anwender, z. B. „hoch 8,1“; ohne CVSS nur die Stufe.</summary>
        public string LevelText { get; init; } = string.Empty;

        /// <summary>Hintergrund der Plakette (dezent).</summary>
        public Brush LevelBackground => SeverityPalette.Background(Level);

        /// <summary>Text- und Randfarbe der Plakette (sanft).</summary>
        public Brush LevelForeground => SeverityPalette.Foreground(Level);

        /// <summary>Bestätigt ausgenutzt (CISA KEV) – zuerst ins Auge fallend.</summary>
        public bool Kev { get; init; }

        /// <summary>Mutmaßung, kein sicherer Treffer.</summary>
        public bool Possible { get; init; }

        /// <summary>Die EPSS-Wahrscheinlichkeit, z. B. „94,2 %“ – oder „–“.</summary>
        public string EpssText { get; init; } = string.Empty;

        /// <summary>Die betroffenen Versionen, z. B. „bis < 116.0.2“.</summary>
        public string Range { get; init; } = string.Empty;

        /// <summary>Der Titel der Schwachstelle; sonst leer.</summary>
        public string Title { get; init; } = string.Empty;

        /// <summary>
        /// Die Herkunft der Angabe, z. B. „Mozilla / Firefox (NVD)“ – ergänzt um
        /// das Bauteil, von dem die Angabe stammt, wenn es ein anderes ist als die
        /// geprüfte App.
        /// </summary>
        public string Source { get; init; } = string.Empty;

        /// <summary>
        /// Bereitet einen Befund zur Anzeige auf. <paramref name="library"/> ist das
        /// Bauteil, dessen Paket-Kennung die Schwachstelle offenbart hat, wenn es
        /// nicht die App selber ist; sonst <c>null</c>.
        /// </summary>
        public static CveRow From(CveHit hit, LibraryHits? library)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;

            // Without a CVSS score, only the level text is shown. A score of 8.1 appends " 8.1",
            // always with one decimal and the culture's decimal separator.
            SeverityLevel level = SeverityRating.FromCvss(hit.Cvss);
            string levelText = SecurityOverviewModel.LevelText(level) + (hit.Cvss is { } cvss ? " " + cvss.ToString("0.0", culture) : string.Empty);

            // Vendor falls back to the product. With vendor null and product "X" the source reads
            // "X / X (source)". When both are null it is only the data source.
            string vendor = hit.CveVendor ?? hit.CveProduct;
            string source = vendor is not null ? $"{vendor} / {hit.CveProduct} ({hit.DataSource})" : hit.DataSource;
            // A component that revealed the hit is put in front of the source, separated by " · ".
            // It is formatted by Security_Details_InLibrary from its name and its version, or "?"
            // when the version is missing.
            if (library is not null)
            {
                source = string.Format(culture, Resources.Security_Details_InLibrary, library.Library.Name, library.Library.Version ?? "?") + " · " + source;
            }

            // EPSS is a fraction shown as a percentage. 0.942 gives "94 %". Values below 0.01 keep
            // one decimal, so 0.005 gives "0.5 %" rather than rounding to a whole number. A
            // missing value shows a dash. Possible is true for every confidence except Certain,
            // and the table dims such rows.
            return new CveRow
            {
                CveId = hit.CveId,
                Level = level,
                LevelText = levelText,
                Kev = hit.Kev,
                Possible = hit.Confidence != MatchConfidence.Certain,
                EpssText = hit.Epss is { } epss ? (epss * 100.0).ToString(epss < 0.01 ? "0.0" : "0", culture) + " %" : "–",
                Range = hit.Range ?? string.Empty,
                Title = hit.Title ?? string.Empty,
                Source = source,
            };
        }
    }
}
