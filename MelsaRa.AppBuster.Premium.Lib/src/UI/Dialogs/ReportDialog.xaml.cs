/*
 * Gathers report data for a chosen period and writes it as PDF, HTML or CSV. Period turns the
 * selected period entry into a UTC range. ShowSummary, run on each period change, and
 * CreateButton_Click both pass that range to Build on a background thread, and Build combines the
 * action history, the current security scan and the apps. The summary shows that data as lines of
 * text, while Create asks for a target file and hands the data to Write, which renders HTML to PDF
 * through Edge and falls back to HTML when that fails. Edge is looked up once per dialog, and the
 * PDF choice is disabled when it is missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.History;
using MelsaRa.AppBuster.Premium.Lib.History;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Reports;
using MelsaRa.AppBuster.Premium.Lib.Security;
using MelsaRa.Shared.Lib.Base;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.AppBuster.Premium.Lib.UI.Dialogs;

/// <summary>
/// The report dialog: period (over actions taken), a summary of what the
/// report will contain, format and save target. The report data is gathered
/// on a background thread.
/// </summary>
public partial class ReportDialog : Window
{
    /// <summary>
    /// Chosen maps the radios to these values, and both the save dialog and Write pick extension,
    /// filter and writer from them.
    /// </summary>
    internal enum Format
    {
        Pdf,
        Html,
        Csv
    }

    /// <summary>
    /// Days per entry of the period box; 0 is "the whole history".
    /// </summary>
    private static readonly int[] Periods = { 7, 30, 365, 0 };

    private readonly IReadOnlyList<AppPackage> _Apps;
    /// <summary>
    /// Counts summary requests, so only the latest one sets the summary text.
    /// </summary>
    private int _SummaryGeneration;
    /// <summary>
    /// Field initializers run before the constructor, so the Edge lookup is done once per dialog
    /// and is ready when the constructor reads it.
    /// </summary>
    private readonly bool _HasEdge = (ReportPdf.FindEdge() != null);

    public ReportDialog(IReadOnlyList<AppPackage> apps)
    {
        InitializeComponent();
        _Apps = apps;

        // These four labels must stay in the same order as Periods, since Period uses the selected
        // index directly as an index into that array.
        PeriodBox.ItemsSource = new[]
        {
            Properties.Resources.History_Period_7, Properties.Resources.History_Period_30, Properties.Resources.History_Period_365,
            Properties.Resources.History_Period_All
        };
        // The handler is already attached by InitializeComponent, so this raises SelectionChanged
        // and starts the first summary.
        PeriodBox.SelectedIndex = 1;  // last 30 days

        // PdfRadio is checked in the markup and disabling it does not uncheck it, so checking HTML
        // in the same group keeps Chosen from returning Pdf.
        if (!_HasEdge)
        {
            PdfRadio.IsEnabled = false;
            PdfMissingText.Visibility = Visibility.Visible;
            HtmlRadio.IsChecked = true;
        }

        WindowEx.CenterWindow(this);
    }

    /// <summary>
    /// From and until of the selected period, until now; for the whole
    /// history, from is DateTime.MinValue in UTC.
    /// </summary>
    private (DateTime fromUtc, DateTime untilUtc) Period
    {
        get
        {
            // SelectedIndex is -1 when nothing is selected, and the clamp then uses the first
            // entry, 7 days. Example: index 1 gives 30 days, so the range runs from now minus 30
            // days to now.
            int index = Math.Max(0, PeriodBox.SelectedIndex);
            int days = Periods[index];
            DateTime nowUtc = DateTime.UtcNow;
            return (days > 0 ? nowUtc.AddDays(-days) : DateTime.MinValue.ToUniversalTime(), nowUtc);
        }
    }

    /// <summary>
    /// The discarded task makes this fire-and-forget; ShowSummary catches its own exceptions and
    /// puts them into the summary text.
    /// </summary>
    private void PeriodBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => _ = ShowSummary();

    /// <summary>
    /// Counts as phrases: what the report will contain for the selected
    /// period, updated when the period changes.
    /// </summary>
    private async Task ShowSummary()
    {
        int generation = ++_SummaryGeneration;
        try
        {
            // Period reads the combo box, so it is taken on the UI thread before Task.Run; after
            // the await, execution is back on the UI thread to set the text.
            var (fromUtc, untilUtc) = Period;
            ReportData report = await Task.Run(() => Build((fromUtc, untilUtc)));
            if (generation != _SummaryGeneration) return;
            SummaryText.Text = string.Join(Environment.NewLine, ReportHtmlWriter.SummaryLines(report));
        }
        catch (Exception ex)
        {
            if (generation != _SummaryGeneration) return;
            SummaryText.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Report_Error, ex.Message);
        }
    }

    /// <summary>
    /// The report data for the period: the recorded actions (all of them for
    /// the whole history) and the security state of the current scan. For
    /// the whole history, the actions start with the earliest recorded one.
    /// </summary>
    private ReportData Build((DateTime fromUtc, DateTime untilUtc) period)
    {
        // The whole history is recognised by comparing with the exact value Period returns for 0
        // days, so the two expressions must stay identical.
        bool wholeHistory = period.fromUtc == DateTime.MinValue.ToUniversalTime();

        // A history that cannot be read does not block the report.
        List<HistoryEntry> entries;
        try
        {
            entries = ActionHistoryConnector.Store.List(wholeHistory ? null : period.fromUtc);
        }
        catch (Exception ex)
        {
            // Any exception while reading is only logged, and the report goes on with no actions.
            Logging.Internals.Log?.Info("Report: history not readable: {0}", ex.Message);
            entries = new List<HistoryEntry>();
        }

        // FromCurrentScan may return null; ReportBuilder receives it as it is, together with the
        // not-checked note.
        ReportSecurity? security = ReportSecurityBuilder.FromCurrentScan();
        string securityNote = Properties.Resources.Report_Security_NotChecked;

        DateTime actionsFromUtc = period.fromUtc;
        // Example: for the whole history with entries at three times, the actions start at the
        // earliest of them; with no entries, the MinValue-based start stays.
        if (wholeHistory && entries.Count > 0)
            actionsFromUtc = entries.Min(h => h.Utc);

        return ReportBuilder.Build(_Apps, entries, actionsFromUtc, period.untilUtc, security, securityNote,
            PremiumIntegration.Host.ProductName, PremiumIntegration.Host.ProductVersion);
    }

    /// <summary>
    /// PDF takes precedence over CSV, and HTML is the result when neither is checked.
    /// </summary>
    private Format Chosen => PdfRadio.IsChecked == true ? Format.Pdf
                             : CsvRadio.IsChecked == true ? Format.Csv
                                                          : Format.Html;

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        Format format = Chosen;
        string extension = format == Format.Pdf ? ".pdf" : format == Format.Csv ? ".csv" : ".html";

        SaveFileDialog save = new()
        {
            Title = Properties.Resources.Report_Dialog_Title,
            FileName = DefaultFileName(Environment.MachineName, DateTime.Now) + extension,
            DefaultExt = extension,
            Filter = format == Format.Pdf ? Properties.Resources.Report_Filter_Pdf
                     : format == Format.Csv ? Properties.Resources.Report_Filter_Csv
                                            : Properties.Resources.Report_Filter_Html,
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (save.ShowDialog(this) != true) return;

        string path = save.FileName;
        // The range is computed again at the moment of the click, on the UI thread, because Period
        // reads a control.
        var (fromUtc, untilUtc) = Period;
        // Disabling the window blocks another Create or a period change while the background work
        // runs; the finally restores it even after an error.
        IsEnabled = false;
        Cursor = Cursors.Wait;
        try
        {
            // Build and Write both run off the UI thread; opened is the path actually written,
            // which differs from path after a PDF fallback.
            var (opened, pdfFallback) = await Task.Run(() => Write(Build((fromUtc, untilUtc)), format, path));

            Logging.Internals.Log?.Info("Report written: {0}.", opened);

            string message = pdfFallback
                ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Report_Pdf_Failed, opened)
                : string.Format(CultureInfo.CurrentCulture, Properties.Resources.Report_Done, opened);
            // Yes opens the report; after a fallback the same question comes with a warning icon
            // and the fallback text.
            if (MessageBoxEx.Show(message, Properties.Resources.Report_Dialog_Title, MessageBoxButton.YesNo,
                    pdfFallback ? MessageBoxImage.Warning : MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                Open(opened, format == Format.Csv);
            }
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error("Report not written: {0}", ex.ToString());
            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Report_Error, ex.Message),
                Properties.Resources.Report_Dialog_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Cursor = null;
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Report file name with the PC and the local date; characters not
    /// allowed in file names become underscores.
    /// </summary>
    internal static string DefaultFileName(string computer, DateTime local)
    {
        string safe = Properties.Resources.Report_FileName + "-" + computer + "-"
            + local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Each character Windows forbids in file names becomes '_', for example a ':' in the
        // computer name; the date uses invariant digits, so the name does not depend on the user's
        // culture.
        foreach (char invalid in Path.GetInvalidFileNameChars()) safe = safe.Replace(invalid, '_');
        return safe;
    }

    /// <summary>
    /// Writes the data in the chosen format. PDF renders the HTML form with
    /// Edge; if the conversion fails, the HTML version is written beside it -
    /// its actual path comes back for opening and logging.
    /// </summary>
    internal static (string openedPath, bool pdfFallback) Write(ReportData report, Format format, string path)
    {
        switch (format)
        {
            case Format.Csv:
                // The CSV writer returns the paths it wrote; the first one is reported and
                // selected in Explorer.
                IReadOnlyList<string> written = ReportCsvWriter.Write(report, path, null);
                return (written[0], false);

            case Format.Pdf:
                // A new GUID per call keeps this temp file from colliding with others.
                string temp = Path.Combine(Path.GetTempPath(), "IxlaRa-Report-" + Guid.NewGuid().ToString("N") + ".html");
                try
                {
                    // UTF-8 without a byte order mark, the same encoding as the plain HTML case.
                    File.WriteAllText(temp, ReportHtmlWriter.Render(report), new UTF8Encoding(false));
                    if (ReportPdf.TryConvert(temp, path)) return (path, false);

                    // Example: target r.pdf leads to r.html in the same folder, replacing any file
                    // of that name; the caller then shows the fallback message.
                    string html = Path.ChangeExtension(path, ".html");
                    File.Copy(temp, html, true);
                    return (html, true);
                }
                finally
                {
                    // The temp file is removed whether the conversion worked, failed or threw; a
                    // failed delete is ignored so it cannot replace the result or the original
                    // exception.
                    try { File.Delete(temp); } catch (Exception) { /* best effort */ }
                }

            default:
                // Html, and any other value not handled above, writes the rendered HTML straight
                // to the target.
                File.WriteAllText(path, ReportHtmlWriter.Render(report), new UTF8Encoding(false));
                return (path, false);
        }
    }

    /// <summary>
    /// Opens the report; a CSV report is selected in Explorer instead.
    /// </summary>
    private static void Open(string path, bool selectInExplorer)
    {
        try
        {
            if (selectInExplorer)
            {
                // The /select switch opens the folder with the file highlighted; the quotes keep
                // paths with spaces whole.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            }
            else
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // A failure to open is only logged, since the report file is already written.
            Logging.Internals.Log?.Info("Report not opened: {0}", ex.Message);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
