/*
 * Exports the loaded apps from a dialog. The constructor restores the last format, scope,
 * anonymize and components choices from static fields shared by all instances. The export handler
 * reads the controls and asks for a path in the save dialog, and only then stores the choices as
 * the new defaults. The inventory is built and written on a worker thread to a ".tmp" sibling of
 * the chosen file, which is then moved over the target. On failure the temp file is deleted and an
 * error box is shown; DialogResult is set to true only after a successful export.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.Premium.Lib.Inventory;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Sbom;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.AppBuster.Premium.Lib.UI.Dialogs;

/// <summary>
/// Dialog that exports the software inventory to a single file - the format and the scope are chosen here, the
/// destination file is asked for afterwards in the standard save dialog. Remembers the last choice.
/// </summary>
public partial class InventoryExportDialog : Window
{
    /// <summary>
    /// Static, so the choices outlive the dialog and seed the next instance for the rest of the
    /// process; they change only after the save dialog is confirmed.
    /// </summary>
    private static bool _LastCsv = false;
    private static bool _LastDisplayedOnly = false;
    private static bool _LastAnonymize = true;
    // Whether CycloneDX files include the built-in (secondary) libraries.
    private static bool _LastComponents = true;

    /// <summary>
    /// The scope radio buttons choose which of these two lists is exported.
    /// </summary>
    private readonly IReadOnlyList<AppPackage> _AllApps;
    private readonly IReadOnlyList<AppPackage> _DisplayedApps;

    /// <param name="allApps">All loaded apps.</param>
    /// <param name="displayedApps">The currently displayed (filtered/searched) apps.</param>
    public InventoryExportDialog(IReadOnlyList<AppPackage> allApps, IReadOnlyList<AppPackage> displayedApps)
    {
        InitializeComponent();

        _AllApps = allApps;
        _DisplayedApps = displayedApps;

        ScopeAllText.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.InventoryExport_Scope_All, allApps.Count);
        ScopeDisplayedText.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.InventoryExport_Scope_Displayed, displayedApps.Count);

        // Each radio pair is set from one stored flag, so exactly one button of each pair starts
        // checked.
        FormatCsv.IsChecked = _LastCsv;
        FormatCycloneDx.IsChecked = !_LastCsv;
        ScopeDisplayed.IsChecked = _LastDisplayedOnly;
        ScopeAll.IsChecked = !_LastDisplayedOnly;
        AnonymizeCheckBox.IsChecked = _LastAnonymize;
        ComponentsCheckBox.IsChecked = _LastComponents;

        // The components option only applies to CycloneDX.
        FormatCsv.Checked += (_, _) => UpdateComponentsCheckBox();
        // Unchecked matters too: picking CycloneDX unchecks CSV in the same group, and that is
        // what re-enables the components box.
        FormatCsv.Unchecked += (_, _) => UpdateComponentsCheckBox();
        // Runs once so the box matches the restored format before the user changes anything.
        UpdateComponentsCheckBox();

        // The handlers are already attached, so forcing CSV here leaves ComponentsCheckBox
        // disabled as well as hidden.
        if (!BuildSwitches.Sbom)
        {
            // Without SBOM support only CSV can be exported - select it and hide the format picker, which has
            // nothing to offer.
            FormatCsv.IsChecked = true;
            FormatHeading.Visibility = Visibility.Collapsed;
            FormatCycloneDx.Visibility = Visibility.Collapsed;
            FormatCsv.Visibility = Visibility.Collapsed;
            ComponentsCheckBox.Visibility = Visibility.Collapsed;
        }

        WindowEx.CenterWindow(this);
    }

    /// <summary>The components option only applies to CycloneDX.</summary>
    private void UpdateComponentsCheckBox() => ComponentsCheckBox.IsEnabled = !FormatCsv.IsChecked.GetValueOrDefault();

    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        var csv = FormatCsv.IsChecked.GetValueOrDefault();
        // Forced to false for CSV, so the log line and the builder see false even if the box is
        // still checked.
        var components = !csv && ComponentsCheckBox.IsChecked.GetValueOrDefault();
        var displayedOnly = ScopeDisplayed.IsChecked.GetValueOrDefault();
        var anonymize = AnonymizeCheckBox.IsChecked.GetValueOrDefault();
        var apps = displayedOnly ? _DisplayedApps : _AllApps;

        var dlg = new SaveFileDialog()
        {
            Title = Properties.Resources.InventoryExport_SaveDialogTitle,
            FileName = DefaultFileName(anonymize),
            DefaultExt = csv ? ".csv" : ".cdx.json",
            Filter = csv ? Properties.Resources.InventoryExport_Filter_Csv : Properties.Resources.InventoryExport_Filter_CycloneDx,
            AddExtension = true,
            OverwritePrompt = true
        };

        // ShowDialog returns bool?; both null and false count as cancel, leaving the remembered
        // choices unchanged.
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        _LastCsv = csv;
        _LastDisplayedOnly = displayedOnly;
        _LastAnonymize = anonymize;

        // CSV ignores the components box, so its remembered value is kept for the next CycloneDX
        // export.
        if (!csv)
        {
            _LastComponents = components;
        }

        // The user can type a name without the expected extension, so the name is normalized
        // before the temp path and the log use it.
        var fileName = EnsureExtension(dlg.FileName, csv);

        Internals.Log?.Info("Exporting software inventory: format {0}, {1} apps ({2}), anonymized: {3}, built-in libraries: {4}, file: {5}",
            csv ? "CSV" : "CycloneDX", apps.Count, displayedOnly ? "displayed" : "all", anonymize, components, fileName);

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            IsEnabled = false;

            SoftwareInventory inventory;

            try
            {
                // Read here on the UI thread and captured, so the worker lambda uses only these
                // local copies.
                var toolName = PremiumIntegration.Host.ProductNameLong;
                var toolVersion = PremiumIntegration.Host.ProductVersion;

                // ConfigureAwait(true) resumes on the UI thread, which the finally block and the
                // message boxes need in order to touch the window.
                inventory = await Task.Run(() =>
                {
                    var result = InventoryBuilder.Build(apps, toolName, toolVersion, anonymize, components);

                    // Write to a temporary file first and move it over the target - a failed export must not leave
                    // a truncated file at the chosen name.
                    var tempFile = fileName + ".tmp";

                    // The stream is disposed before File.Move, so the temp file is closed when it
                    // is moved.
                    using (var stream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        if (csv)
                        {
                            CsvInventoryWriter.Write(result, stream, null);
                        }
                        else
                        {
                            CycloneDxInventoryWriter.Write(result, stream);
                        }
                    }

                    // overwrite: true replaces an existing target, which the user already accepted
                    // through OverwritePrompt.
                    File.Move(tempFile, fileName, overwrite: true);

                    return result;

                }).ConfigureAwait(true);
            }
            finally
            {
                // Restores the window whether or not the task threw; any exception then reaches
                // the outer catch.
                IsEnabled = true;
                Mouse.OverrideCursor = null;
            }

            Internals.Log?.Info("Software inventory saved: {0} entries", inventory.Items.Count);

            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.InventoryExport_Success, inventory.Items.Count, fileName),
                Properties.Resources.InventoryExport_Title,
                MessageBoxButton.OK, MessageBoxImage.Information, false);

            DialogResult = true;
        }
        catch (Exception ex)
        {
            Internals.Log?.Error("Exporting the software inventory failed: {0}", ex.ToString());

            // Removes a partial temp file left by a failed build, write or move; the chosen target
            // itself is not touched.
            TryDelete(fileName + ".tmp");

            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.InventoryExport_Error, ex.Message),
                Properties.Resources.InventoryExport_Title,
                MessageBoxButton.OK, MessageBoxImage.Error, false);
        }
    }

    // Date, prefixed with the computer name unless anonymized.
    private static string DefaultFileName(bool anonymize)
    {
        // Invariant culture keeps the date as year-month-day with hyphens whatever the user's
        // locale.
        var date = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return anonymize ? $"software-inventory_{date}" : $"{Environment.MachineName}_software-inventory_{date}";
    }

    private static string EnsureExtension(string fileName, bool csv)
    {
        var extension = csv ? ".csv" : ".cdx.json";

        // Examples for CycloneDX: "inv.cdx.json" is returned as is, "inv.json" becomes
        // "inv.cdx.json", "inv" becomes "inv.cdx.json"; for CSV, "inv.txt" becomes "inv.txt.csv".
        if (fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
        {
            return fileName;
        }

        // A plain ".json" name gets ".cdx.json" instead of a second extension appended.
        if (!csv && fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            // The range drops the last five characters, the ".json", before ".cdx.json" is
            // appended.
            return fileName[..^".json".Length] + extension;
        }

        return fileName + extension;
    }

    private static void TryDelete(string file)
    {
        try
        {
            // The check skips the delete when no temp file was created, for example when building
            // the inventory failed first.
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
        catch
        {
            // Cleanup only - ignore.
        }
    }
}
