/*
 * Builds one HTML string from a ReportData with these sections in order: a header table, a summary
 * list, security findings, the recorded install actions, and the software inventory. In the
 * security section, confirmed findings are listed one row each, while possible findings are
 * grouped per program and version. Every text from the report or from resources goes through E,
 * which HTML-encodes it and turns null into an empty string, before it is placed in markup. UTC
 * times are shown in local time using current-culture formats. The helpers that produce summary,
 * period, database, severity and kind texts are not private, so other code can show the same
 * wording.
 */
using System.Net;
using System.Text;
using MelsaRa.AppBuster.LibEngine.History;
using MelsaRa.AppBuster.Premium.Lib.History;
using MelsaRa.AppBuster.Premium.Lib.Properties;
using MelsaRa.AppBuster.Sbom;

namespace MelsaRa.AppBuster.Premium.Lib.Reports;

/// <summary>
/// Renders a report as a self contained HTML page.
/// </summary>
public static class ReportHtmlWriter
{
    /// <summary>
    /// Renders the report. The page carries its own style sheet.
    /// </summary>
    public static string Render(ReportData report)
    {
        StringBuilder html = new();
        string title = Resources.Report_Title;

        html.AppendLine("<!DOCTYPE html>");
        // The lang attribute is the two-letter ISO code of the UI culture, so a German UI gives
        // lang="de".
        html.AppendLine("<html lang=\"" + E(System.Globalization.CultureInfo.CurrentUICulture
            .TwoLetterISOLanguageName) + "\">");
        // Title and computer name are joined first and then encoded as one string for the browser
        // tab.
        html.AppendLine("<head><meta charset=\"utf-8\"><title>"
            + E(title + " – " + report.Computer) + "</title>");
        // The style sheet is a constant and is inserted raw, without encoding.
        html.AppendLine(Style);
        html.AppendLine("</head><body>");

        html.AppendLine("<h1>" + E(title) + "</h1>");
        html.AppendLine("<table class=\"meta\">");
        Meta(html, Resources.Report_Header_Computer, report.Computer);
        Meta(html, Resources.Report_Header_Windows, report.Windows);
        Meta(html, Resources.Report_Header_User, report.User);
        // The creation time is converted to local time and shown with the "g" pattern, which is
        // the short date plus the short time of the current culture.
        Meta(html, Resources.Report_Header_Created, Local(report.CreatedUtc, "g"));
        Meta(html, Resources.Report_Header_Period, PeriodText(report));
        Meta(html, Resources.Report_Header_Database, DatabaseText(report));
        Meta(html, Resources.Report_Header_Product, report.Product + " " + report.ProductVersion);
        html.AppendLine("</table>");

        html.AppendLine("<h2>" + E(Resources.Report_Section_Summary) + "</h2><ul class=\"summary\">");
        foreach (string line in SummaryLines(report))
        {
            html.AppendLine("<li>" + E(line) + "</li>");
        }
        html.AppendLine("</ul>");

        html.AppendLine("<h2>" + E(Resources.Report_Section_Security) + "</h2>");
        // There are three cases. A null Security shows SecurityMissing, or the not-checked text
        // when that is null too. An empty finding list shows a single line. Otherwise the tables
        // follow.
        if (report.Security is null)
        {
            html.AppendLine("<p class=\"muted\">" + E(report.SecurityMissing
                ?? Resources.Report_Security_NotChecked) + "</p>");
        }
        else if (report.Security.Findings.Count == 0)
        {
            html.AppendLine("<p>" + E(Resources.Report_NoFindings) + "</p>");
        }
        else
        {
            // Confirmed and possible findings are shown apart.
            List<ReportFinding> confirmed = report.Security.Findings
                .Where(f => f.Confirmed).ToList();
            // This header is written even when the confirmed count is 0, and the no-confirmed
            // paragraph follows it.
            html.AppendLine("<h3>" + E(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Resources.Report_Confirmed_Header, confirmed.Count)) + "</h3>");
            if (confirmed.Count == 0)
            {
                html.AppendLine("<p>" + E(Resources.Report_NoConfirmed) + "</p>");
            }
            else
            {
                html.AppendLine("<table><thead><tr>");
                Th(html, Resources.Report_Column_Program, Resources.Report_Column_Version,
                    Resources.Report_Column_Library, Resources.Report_Column_Cve,
                    Resources.Report_Column_Severity, Resources.Report_Column_Kev,
                    Resources.Report_Column_Update);
                html.AppendLine("</tr></thead><tbody>");
                foreach (ReportFinding finding in confirmed)
                {
                    html.Append("<tr>");
                    Td(html, finding.Program);
                    Td(html, finding.Version);
                    Td(html, finding.Library);
                    Td(html, finding.CveId);
                    Td(html, SeverityText(finding));
                    // A KEV listing gives a highlighted yes cell. Otherwise an empty cell is still
                    // written, so each row keeps seven cells under the seven headers.
                    html.Append(finding.Kev
                        ? "<td class=\"bad\">" + E(Resources.Report_Yes) + "</td>" : "<td></td>");
                    Td(html, finding.UpdateVersion);
                    html.AppendLine("</tr>");
                }
                html.AppendLine("</tbody></table>");
            }

            // Possible findings, summed per program and version.
            List<IGrouping<(string Program, string Version), ReportFinding>> possible = report.Security.Findings
                .Where(f => !f.Confirmed)
                .GroupBy(f => (f.Program, f.Version))
                .OrderByDescending(g => g.Count())
                .ToList();
            // Unlike the confirmed part, this section is left out entirely when there are no
            // possible findings.
            if (possible.Count > 0)
            {
                html.AppendLine("<h3>" + E(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Resources.Report_Possible_Header,
                    possible.Sum(g => g.Count()))) + "</h3>");
                html.AppendLine("<p class=\"note\">" + E(Resources.Report_Possible_Note) + "</p>");
                html.AppendLine("<table><thead><tr>");
                Th(html, Resources.Report_Column_Program, Resources.Report_Column_Version,
                    Resources.Report_Column_Count);
                html.AppendLine("</tr></thead><tbody>");
                foreach (var group in possible)
                {
                    html.Append("<tr>");
                    Td(html, group.Key.Program);
                    Td(html, group.Key.Version);
                    // The count is formatted with N0, which adds group separators such as 1,234;
                    // the num class right-aligns it.
                    html.Append("<td class=\"num\">" + group.Count()
                        .ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + "</td>");
                    html.AppendLine("</tr>");
                }
                html.AppendLine("</tbody></table>");
            }
        }
        // The ?. together with == true treats a missing Security as false, so this note needs both
        // a security result and the pending flag.
        if (report.Security?.LibrariesPending == true)
        {
            html.AppendLine("<p class=\"note\">" + E(Resources.Report_Security_LibrariesPending)
                + "</p>");
        }
        // The disclaimer is written in every case, even when no security check was done.
        html.AppendLine("<p class=\"note\">" + E(Resources.Report_Disclaimer) + "</p>");

        html.AppendLine("<h2>" + E(Resources.Report_Section_Actions) + "</h2>");
        if (report.Actions.Count == 0)
        {
            html.AppendLine("<p class=\"muted\">" + E(Resources.Report_NoActions) + "</p>");
        }
        else
        {
            html.AppendLine("<table><thead><tr>");
            Th(html, Resources.History_Column_Time, Resources.History_Column_Action,
                Resources.History_Column_App, Resources.History_Column_Version,
                Resources.History_Column_Outcome, Resources.History_Column_User,
                Resources.History_Column_Detail);
            html.AppendLine("</tr></thead><tbody>");
            foreach (HistoryEntry entry in report.Actions)
            {
                html.Append("<tr>");
                Td(html, Local(entry.Utc, "g"));
                // HistoryTexts turns the action and outcome enums into display texts.
                Td(html, HistoryTexts.Action(entry.Action));
                Td(html, entry.App);
                Td(html, entry.Version);
                Td(html, HistoryTexts.Outcome(entry.Outcome));
                Td(html, entry.User);
                Td(html, entry.Detail);
                html.AppendLine("</tr>");
            }
            html.AppendLine("</tbody></table>");
        }

        html.AppendLine("<h2>" + E(Resources.Report_Section_Inventory) + "</h2>");
        html.AppendLine("<table><thead><tr>");
        Th(html, Resources.Report_Column_Name, Resources.Report_Column_Version,
            Resources.Report_Column_Publisher, Resources.Report_Column_Kind,
            Resources.Report_Column_Installed, Resources.Report_Column_Update);
        html.AppendLine("</tr></thead><tbody>");
        // There is no empty-state branch here: with no apps, the table has only its header row.
        foreach (ReportApp app in report.Apps)
        {
            html.Append("<tr>");
            Td(html, app.Item.Name);
            Td(html, app.Item.Version);
            Td(html, app.Item.Publisher);
            Td(html, KindText(app.Item.Kind));
            // A null install date passes null to Td, and E turns it into an empty cell.
            Td(html, app.Item.InstallDate?.ToString("d", System.Globalization.CultureInfo.CurrentCulture));
            Td(html, app.UpdateVersion);
            html.AppendLine("</tr>");
        }
        html.AppendLine("</tbody></table>");

        html.AppendLine("</body></html>");
        return html.ToString();
    }

    /// <summary>
    /// The summary of the report, one line each.
    /// </summary>
    public static IReadOnlyList<string> SummaryLines(ReportData report)
    {
        // Returns three lines, or four when a security result exists. Render and the other report
        // outputs share them.
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
        // The total counts every app of any kind, so desktop plus Windows apps can be less than
        // it. For example, 10 apps with 6 desktop, 3 Windows and 1 leftover package give 10, 6 and
        // 3.
        List<string> lines =
        [
            string.Format(culture, Resources.Report_Summary_Apps, report.Apps.Count,
                report.Apps.Count(a => a.Item.Kind == InventoryItemKind.DesktopApp),
                report.Apps.Count(a => a.Item.Kind == InventoryItemKind.WindowsApp)),
            string.Format(culture, Resources.Report_Summary_Updates,
                report.Apps.Count(a => a.UpdateVersion is not null)),
        ];

        // The security line is added only when the report carries a security result.
        if (report.Security is { } security)
        {
            lines.Add(string.Format(culture, Resources.Report_Summary_Security,
                security.ProgramsChecked, security.AffectedPrograms,
                security.Confirmed, security.Possible, security.Kev,
                security.FixableByUpdate));
        }

        // Both Failed and RolledBack count as unsuccessful. For example, 5 actions with one
        // failure and one rollback give 5 and 2.
        lines.Add(string.Format(culture, Resources.Report_Summary_Actions,
            report.Actions.Count,
            report.Actions.Count(a => a.Outcome is HistoryOutcome.Failed || a.Action is HistoryAction.RolledBack)));
        return lines;
    }

    /// <summary>
    /// Both ends of the period are shown as local short dates.
    /// </summary>
    internal static string PeriodText(ReportData report) => string.Format(
        System.Globalization.CultureInfo.CurrentCulture, Resources.Report_Period_Format,
        Local(report.FromUtc, "d"), Local(report.ToUtc, "d"));

    /// <summary>
    /// Gives the database date with the release in parentheses when a release name is present, or
    /// only the date when it is not. Gives a dash when there is no security result or no database
    /// date.
    /// </summary>
    internal static string DatabaseText(ReportData report) =>
        report.Security?.DatabaseCreatedUtc is { } created
            ? Local(created, "d") + (string.IsNullOrEmpty(report.Security.DatabaseRelease)
                ? string.Empty : " (" + report.Security.DatabaseRelease + ")")
            : "–";

    /// <summary>
    /// With severity and CVSS the text is "High 7.5". With only CVSS it is "7.5", and with only
    /// severity it is "High"; with neither it is empty. The score uses the current culture, so the
    /// decimal mark may be a comma.
    /// </summary>
    internal static string SeverityText(ReportFinding finding) =>
        (finding.Severity ?? string.Empty) + (finding.Cvss is { } cvss
            ? (finding.Severity is null ? string.Empty : " ")
              + cvss.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) : string.Empty);

    /// <summary>
    /// MsixPackage and Driver both map to the leftover text, and Preflight maps to the staged text.
    /// Any value not listed falls back to its enum name.
    /// </summary>
    public static string KindText(InventoryItemKind kind) => kind switch
    {
        InventoryItemKind.DesktopApp => Resources.Report_Kind_DesktopApp,
        InventoryItemKind.WindowsApp => Resources.Report_Kind_WindowsApp,
        InventoryItemKind.OrphanedWindowsApp or InventoryItemKind.OrphanedDesktopApp => Resources.Report_Kind_Leftover,
        InventoryItemKind.DefectApp => Resources.Report_Kind_Defect,
        InventoryItemKind.StagedRemnant => Resources.Report_Kind_Staged,
        _ => kind.ToString(),
    };

    /// <summary>
    /// ToLocalTime treats a value of unspecified kind as UTC.
    /// </summary>
    private static string Local(DateTime utc, string format) =>
        utc.ToLocalTime().ToString(format, System.Globalization.CultureInfo.CurrentCulture);

    private static string E(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);

    private static void Meta(StringBuilder html, string label, string value)
        => html.AppendLine("<tr><td>" + E(label) + "</td><td>" + E(value) + "</td></tr>");

    /// <summary>
    /// Headers are appended as cells only; the caller writes the surrounding row and thead tags.
    /// </summary>
    private static void Th(StringBuilder html, params string[] headers)
    {
        foreach (string header in headers)
        {
            html.Append("<th>" + E(header) + "</th>");
        }
    }

    private static void Td(StringBuilder html, string? value)
        => html.Append("<td>" + E(value) + "</td>");

    private const string Style =
        """
        <style>
        @page { size: A4; margin: 14mm 12mm; }
        body { font-family: "Segoe UI", "Yu Gothic UI", "Microsoft YaHei UI", "Malgun Gothic", sans-serif; font-size: 10pt; color: #1b1b1b; margin: 0; }
        h1 { font-size: 18pt; margin: 0 0 4pt 0; }
        h2 { font-size: 13pt; margin: 18pt 0 6pt 0; border-bottom: 1px solid #c8c8c8; padding-bottom: 2pt; }
        h3 { font-size: 11pt; margin: 10pt 0 4pt 0; }
        table { border-collapse: collapse; width: 100%; }
        th, td { text-align: left; vertical-align: top; padding: 3pt 5pt; border-bottom: 1px solid #e3e3e3; }
        th { background: #f3f3f3; font-weight: 600; }
        tr { page-break-inside: avoid; }
        thead { display: table-header-group; }
        table.meta { width: auto; }
        .meta td { border: none; padding: 1pt 16pt 1pt 0; }
        .meta td:first-child { color: #5c5c5c; white-space: nowrap; }
        .summary li { margin: 2pt 0; }
        .muted { color: #5c5c5c; }
        .note { color: #5c5c5c; font-size: 8.5pt; margin-top: 8pt; }
        .bad { color: #b3261e; font-weight: 600; }
        .num { text-align: right; white-space: nowrap; }
        </style>
        """;
}
