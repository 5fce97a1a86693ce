/*
 * Runs one headless command on the calling thread and turns its outcome into a process exit code.
 * Run logs the request, checks the licence and, for updates, administrator rights, then loads the
 * installed apps once and hands that list to the command. The report, check and update paths first
 * attach winget update offers to the apps; report and check then block until a security scan
 * completes. Every command path returns through Finish, which logs the exit code and shows a
 * message box unless quiet is set. Any exception a command does not catch itself becomes the
 * unexpected-error code in Run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelsaRa.AppBuster.LibEngine;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.History;
using MelsaRa.AppBuster.LibEngine.Winget;
using MelsaRa.AppBuster.Premium.Lib.History;
using MelsaRa.AppBuster.Premium.Lib.Inventory;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Licensing;
using MelsaRa.AppBuster.Premium.Lib.Profiles;
using MelsaRa.AppBuster.Premium.Lib.Reports;
using MelsaRa.AppBuster.Premium.Lib.Security;
using MelsaRa.AppBuster.Premium.Lib.Properties;
using MelsaRa.AppBuster.Sbom;
using MelsaRa.AppBuster.Security;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.AppBuster.Premium.Lib.Automation
{
    /// <summary>Runs the commands that need no user interface (<c>/Inventory</c>, <c>/Report</c>,
    /// <c>/Check</c>, <c>/Update</c>) on the calling thread: an endpoint management tool (PDQ, MECM,
    /// Intune) collects the inventory, or reports the security status, without the owner sitting in
    /// front of the window.</summary>
    public static class UnattendedRun
    {
        /// <summary>
        /// Read from PremiumIntegration on every access, so the registered host is used rather than
        /// a copy taken when the class was first touched.
        /// </summary>
        private static IPremiumHost Host => PremiumIntegration.Host;

        /// <summary>Runs one command. Blocks until it is done; returns the exit code.</summary>
        public static int Run(UnattendedOptions options)
        {
            // Logged before any check, so even a refused run records the options, the rights and
            // the account it ran under.
            Internals.Log?.Info("Unattended {0} (file: {1}, days: {2}, anonymize: {3}, quiet: {4}, administrator: {5}, user: {6}, log: {7})",
                options.Command, options.File ?? "-", options.Days, options.Anonymize, options.Quiet,
                UserRole.IsAdministrator, CurrentUser(), Host.LogFilePath);

            try
            {
                // The licence is checked before the rights check, so an unlicensed, non-elevated
                // update gets 106, not 104.
                if (!IsLicensed())
                {
                    Internals.Log?.Info("Unattended {0} refused: {1}", options.Command, PremiumLicense.Source);
                    return Finish(options, ApplyExitCode.NotLicensed, Resources.Apply_NotLicensed, true);
                }

                // /Update acts on the machine the same way an installation does and needs the same
                // rights; the reports and exports read only the inventory already collected.
                if (options.Command == UnattendedCommand.Update && !UserRole.IsAdministrator)
                {
                    Internals.Log?.Info("Unattended update refused: AppBuster does not run with administrator rights.");
                    return Finish(options, ApplyExitCode.ElevationRequired, Resources.Apply_ElevationRequired, true);
                }

                // Loads the apps for the current user's SID; User may be null, in which case null
                // is passed on as is.
                Host.AppPackageList.Init(System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value);
                // One snapshot shared by the command; AssignWingetUpdates later sets fields on
                // these same objects, and Update reads them back.
                var apps = Host.AppPackageList.ToList();
                Internals.Log?.Info("Unattended {0}: {1} apps found.", options.Command, apps.Count);

                // Only three values are matched explicitly; Update and any other value fall to the
                // last arm.
                return options.Command switch
                {
                    UnattendedCommand.Inventory => Inventory(options, apps),
                    UnattendedCommand.Report => Report(options, apps),
                    UnattendedCommand.Check => Check(options, apps),
                    _ => Update(options, apps)
                };
            }
            catch (Exception e)
            {
                Internals.Log?.Error("Unattended {0} failed: {1}", options.Command, e);
                // The exception message goes to the user (shown as a warning) and the full
                // exception goes to the log.
                return Finish(options, ApplyExitCode.UnexpectedError, e.Message, true);
            }
        }

        // ---------------------------------------------------------------------
        // /Inventory
        // ---------------------------------------------------------------------

        private static int Inventory(UnattendedOptions options, List<AppPackage> apps)
        {
            // Inventory and Report expect File to be set; a relative path is resolved against the
            // current directory.
            string file = Path.GetFullPath(options.File!);
            // CycloneDX is written only when the SBOM build switch is on and the name does not end
            // in .csv (any case). Example: with the switch on, inv.json gives CycloneDX and
            // inv.CSV gives CSV; with it off, both give CSV.
            bool csv = !BuildSwitches.Sbom || file.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);

            // The last argument is true exactly when the output is CycloneDX.
            SoftwareInventory inventory = InventoryBuilder.Build(apps, Host.ProductNameLong, Host.ProductVersion,
                options.Anonymize, !csv);

            // A false result covers only the IO, access, argument and not-supported failures
            // caught in WriteAtomically; it maps to 108.
            if (!WriteAtomically(file, stream =>
                {
                    if (csv)
                        CsvInventoryWriter.Write(inventory, stream);
                    else
                        CycloneDxInventoryWriter.Write(inventory, stream);
                }))
            {
                return Finish(options, UnattendedExitCode.OutputFailed, string.Format(
                    CultureInfo.CurrentCulture, Resources.Cli_WriteFailed, file), true);
            }

            Internals.Log?.Info("Unattended inventory: {0} items as {1} written to {2}.",
                inventory.Items.Count, csv ? "CSV" : "CycloneDX 1.6", file);
            return Finish(options, ApplyExitCode.Success, string.Format(
                CultureInfo.CurrentCulture, Resources.Cli_Written, file), false);
        }

        // ---------------------------------------------------------------------
        // /Report
        // ---------------------------------------------------------------------

        private static int Report(UnattendedOptions options, List<AppPackage> apps)
        {
            string file = Path.GetFullPath(options.File!);
            // The update fields are set on the apps before the security scan and the report are
            // built from the same list.
            AssignWingetUpdates(apps);
            ReportSecurity? security = Assess(apps);

            // The tracking window comes first, it belongs to the output. An unreadable history
            // costs the report its tracking section, not the report.
            DateTime now = DateTime.UtcNow;
            // Days above zero limits history to that window, e.g. 30 gives now minus 30 days; zero
            // or a negative value reads the whole history.
            DateTime? since = options.Days > 0 ? now.AddDays(-options.Days) : null;
            List<HistoryEntry> history;
            try
            {
                // Any failure here only empties the history, and the report is still written.
                history = ActionHistoryConnector.Store.List(since);
            }
            catch (Exception e)
            {
                Internals.Log?.Info("Unattended report: history not readable: {0}", e.Message);
                history = new List<HistoryEntry>();
            }

            // With no window, tracking starts at the oldest entry; with no entries, it starts now.
            // Example: Days 0 and entries from the 3rd and the 10th give the 3rd.
            DateTime trackedSince = since ?? (history.Count > 0 ? history.Min(h => h.Utc) : now);

            // The text used for the missing security section depends on whether the build includes
            // SBOM support at all.
            ReportData data = ReportBuilder.Build(apps, history, trackedSince, now, security,
                BuildSwitches.Sbom ? Resources.Report_Security_NotChecked : Resources.Report_Security_NotInBuild,
                Host.ProductName, Host.ProductVersion);

            // Lower-cased, so .PDF also matches; any other extension, or none, produces HTML.
            string extension = Path.GetExtension(file).ToLowerInvariant();
            try
            {
                // CreateDirectory does nothing when the directory already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                if (extension == ".csv")
                {
                    // The CSV writer returns the list of files it wrote, which may be more than
                    // one; all of them are logged.
                    IReadOnlyList<string> written = ReportCsvWriter.Write(data, file);
                    Internals.Log?.Info("Unattended report: CSV written: {0}.", string.Join(", ", written));
                }
                else if (extension == ".pdf")
                {
                    // The report is laid out once, as HTML, and that one layout is converted. The
                    // HTML goes through a temp file.
                    string html = Path.Combine(Path.GetTempPath(), "IxlaRa-Report-" + Guid.NewGuid().ToString("N") + ".html");
                    // The finally block removes the temp HTML on every exit, including the
                    // fallback return below.
                    try
                    {
                        File.WriteAllText(html, ReportHtmlWriter.Render(data), new System.Text.UTF8Encoding(false));
                        // When conversion fails, the HTML is kept beside the target, so
                        // C:\out\r.pdf yields C:\out\r.html (overwriting it). Exit 108 still
                        // signals that no PDF exists.
                        if (!ReportPdf.TryConvert(html, file))
                        {
                            string htmlFile = Path.ChangeExtension(file, ".html");
                            File.Copy(html, htmlFile, true);
                            Internals.Log?.Info("Unattended report: no PDF (see above); HTML written instead: {0}.", htmlFile);
                            return Finish(options, UnattendedExitCode.OutputFailed, string.Format(
                                CultureInfo.CurrentCulture, Resources.Cli_PdfFallback, htmlFile), true);
                        }
                    }
                    finally
                    {
                        // A failed cleanup of the temp file must not turn a written report into a
                        // failure.
                        try { File.Delete(html); } catch { }
                    }
                }
                else
                {
                    // UTF-8 without a byte order mark.
                    File.WriteAllText(file, ReportHtmlWriter.Render(data), new System.Text.UTF8Encoding(false));
                }
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // Only the listed exception types become 108; anything else propagates to Run and
                // becomes 105.
                Internals.Log?.Info("Unattended report not written: {0}", e.Message);
                return Finish(options, UnattendedExitCode.OutputFailed, string.Format(
                    CultureInfo.CurrentCulture, Resources.Cli_WriteFailed, file), true);
            }

            foreach (string line in ReportHtmlWriter.SummaryLines(data))
                Internals.Log?.Info("Unattended report: {0}", line);
            Internals.Log?.Info("Unattended report written to {0}.", file);

            // A missing assessment is reported as 107 only in SBOM builds, where one was expected;
            // it is not flagged as an error because the file was written.
            return security == null && BuildSwitches.Sbom
                ? Finish(options, UnattendedExitCode.NoSecurityData, string.Format(
                    CultureInfo.CurrentCulture, Resources.Cli_ReportNoSecurity, file), false)
                : Finish(options, ApplyExitCode.Success, string.Format(
                    CultureInfo.CurrentCulture, Resources.Cli_Written, file), false);
        }

        // ---------------------------------------------------------------------
        // /Check
        // ---------------------------------------------------------------------

        private static int Check(UnattendedOptions options, List<AppPackage> apps)
        {
            AssignWingetUpdates(apps);
            ReportSecurity? security = Assess(apps);
            // Check has nothing to evaluate without an assessment, so this case is an error,
            // unlike in Report.
            if (security == null)
                return Finish(options, UnattendedExitCode.NoSecurityData, Resources.Cli_NoDatabase, true);

            int exit = CheckExitCode(security);
            Internals.Log?.Info("Unattended check: {0} programs checked, {1} affected, {2} confirmed and {3} possible CVEs, {4} actively exploited, {5} programs fixable by an update; CVE data of {6:yyyy-MM-dd}.",
                security.ProgramsChecked, security.AffectedPrograms, security.Confirmed, security.Possible, security.Kev, security.FixableByUpdate, security.DatabaseCreatedUtc);
            // Only confirmed findings are logged one by one; possible ones appear only in the
            // counts.
            foreach (ReportFinding finding in security.Findings.Where(f => f.Confirmed))
                Internals.Log?.Info("Unattended check: {0} {1}{2}: {3} {4}{5}{6}",
                    finding.Program, finding.Version, finding.Library == null ? string.Empty : " (" + finding.Library + ")",
                    finding.CveId, ReportHtmlWriter.SeverityText(finding), finding.Kev ? ", actively exploited" : string.Empty,
                    finding.UpdateVersion == null ? string.Empty : ", update " + finding.UpdateVersion);

            // Even 110 or 111 are shown with the information icon; the exit code, not the message,
            // carries the verdict.
            return Finish(options, exit, string.Format(CultureInfo.CurrentCulture, Resources.Cli_CheckSummary,
                security.ProgramsChecked, security.AffectedPrograms, security.Confirmed, security.Kev, Host.LogFilePath), false);
        }

        /// <summary>The exit code of <c>/Check</c>: <c>111</c> for an actively exploited one,
        /// <c>110</c> for another confirmed vulnerability, <c>0</c> for just possible ones or none.</summary>
        public static int CheckExitCode(ReportSecurity security) =>
            security.Findings.Any(f => f.Confirmed && f.Kev) ? UnattendedExitCode.ExploitedVulnerabilities
            : security.Findings.Any(f => f.Confirmed) ? UnattendedExitCode.VulnerabilitiesFound : ApplyExitCode.Success;

        // ---------------------------------------------------------------------
        // /Update
        // ---------------------------------------------------------------------

        private static int Update(UnattendedOptions options, List<AppPackage> apps)
        {
            // Checked here explicitly because AssignWingetUpdates would just return an empty list
            // without winget, which would end as success with nothing done.
            if (!WingetManager.IsWingetAvailable)
            {
                Internals.Log?.Info("Unattended update: winget is not available for this account.");
                return Finish(options, UnattendedExitCode.WingetUnavailable, Resources.Cli_NoWinget, true);
            }

            List<AppPackage> offered = AssignWingetUpdates(apps);
            var winget = new WingetService(null);
            int updated = 0;
            int failed = 0;

            foreach (AppPackage app in offered)
            {
                // Captured before the upgrade and used as the from-version in both the history
                // entry and the log.
                string version = app.VersionText;
                // Upgrades run one at a time, in the offered order, each blocking until winget
                // returns.
                WingetUpgradeResult result = winget.UpgradeAsync(app.WingetPackageId!).GetAwaiter().GetResult();
                // Every attempt is recorded; the detail text is the target version on success,
                // otherwise Error, falling back to Output.
                ActionHistory.Record(HistoryAction.Updated, result.Success ? HistoryOutcome.Succeeded : HistoryOutcome.Failed,
                    app.DisplayName, version, app.Publisher, null,
                    result.Success ? "-> " + app.WingetAvailableVersion : result.Error ?? result.Output);
                if (result.Success)
                {
                    updated++;
                    Internals.Log?.Info("Unattended update: {0} {1} -> {2} ({3}) updated.",
                        app.DisplayName, version, app.WingetAvailableVersion, app.WingetPackageId);
                }
                else
                {
                    failed++;
                    Internals.Log?.Info("Unattended update: {0} ({1}) failed with {2}: {3}",
                        app.DisplayName, app.WingetPackageId, result.ExitCode, result.Error ?? result.Output);
                }
            }

            Internals.Log?.Info("Unattended update finished: {0} offered, {1} updated, {2} failed.", offered.Count, updated, failed);

            // A single failure yields 100, even when every upgrade failed; nothing offered yields
            // 0. Example: 3 offered, 2 updated and 1 failed gives 100.
            return Finish(options, failed > 0 ? ApplyExitCode.PartialSuccess : ApplyExitCode.Success, string.Format(
                CultureInfo.CurrentCulture, Resources.Cli_UpdateSummary, offered.Count, updated, failed, Host.LogFilePath),
                failed > 0);
        }

        /// <summary>Assigns the winget packages that exist on the machine to its apps and returns
        /// the apps an update is offered for. One winget call covers all of them.</summary>
        public static List<AppPackage> AssignWingetUpdates(IEnumerable<AppPackage> apps)
        {
            var offered = new List<AppPackage>();
            if (!WingetManager.IsWingetAvailable)
            {
                Internals.Log?.Info("Unattended: winget not available; no update information.");
                return offered;
            }

            // One winget query; every app is then matched against this list in memory.
            var upgrades = WingetManager.GetAvailableUpgrades();
            Internals.Log?.Info("Unattended: winget offers {0} updates.", upgrades.Count);

            // Case-insensitive, so package ids that differ only in case count as the same id.
            var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // True sorts first, so desktop apps are matched before the others; the sort is stable
            // within each group. Each claimed id is passed to all later match calls.
            foreach (AppPackage app in apps.OrderByDescending(a => a.IsDesktopApp))
            {
                WingetManager.WingetPackageInfo? info = WingetManager.FindMatchingUpgrade(
                    app.DisplayName, app.VersionText, upgrades, claimed);
                if (info == null)
                    continue;
                // The id is claimed before the skips below, so a defect or orphaned app, or one
                // already at the offered version, still takes the match without being offered.
                claimed.Add(info.Id);
                // Versions are compared as plain strings, ignoring case. Example: 1.2.0 against
                // 1.2 counts as different, so the update is offered.
                if ((app.IsDefectApp || app.IsOrphanedDesktopApp)
                    || string.Equals(app.VersionText, info.AvailableVersion, StringComparison.OrdinalIgnoreCase))
                    continue;
                app.WingetPackageId = info.Id;
                app.WingetAvailableVersion = info.AvailableVersion;
                offered.Add(app);
            }

            return offered;
        }

        /// <summary>Scans and returns the assessment, or <c>null</c> when it is not available. A
        /// running background scan is awaited.</summary>
        private static ReportSecurity? Assess(IReadOnlyList<AppPackage> apps)
        {
            // Start is called first, then the Running task is waited on synchronously, so a scan
            // already in progress is also waited for.
            SecurityScanService.Instance.Start(apps);
            SecurityScanService.Instance.Running.GetAwaiter().GetResult();

            // The result is read after the wait; null means no assessment, and the scan state is
            // logged to explain it.
            ReportSecurity? security = ReportSecurityBuilder.FromCurrentScan();
            Internals.Log?.Info("Unattended: security state {0}.",
                security != null ? "of " + security.ProgramsChecked + " programs, CVE data of " + security.DatabaseCreatedUtc?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "not available (" + SecurityScanService.Instance.State + ")");
            return security;
        }

        // ---------------------------------------------------------------------
        // Shared
        // ---------------------------------------------------------------------

        /// <summary>Writes through a temp file and moves it into place, so a monitoring pickup never
        /// reads a half-written file.</summary>
        private static bool WriteAtomically(string file, Action<Stream> write)
        {
            // The temp file sits in the same directory as the target, so the move replaces the
            // target in one step.
            string temp = file + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // The using block closes the stream, whose FileShare.None would otherwise block
                // the move.
                using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    write(stream);
                // The overwrite flag replaces an earlier output of the same name.
                File.Move(temp, file, true);
                return true;
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                Internals.Log?.Info("Unattended: {0} not written: {1}", file, e.Message);
                // A failed delete is ignored so that the caller still gets false rather than an
                // exception.
                try { File.Delete(temp); } catch { }
                return false;
            }
        }

        /// <summary>Logs the outcome, shows it unless <c>/Quiet</c>, returns its exit code.</summary>
        private static int Finish(UnattendedOptions options, int exitCode, string message, bool error = false)
        {
            Internals.Log?.Info("Unattended {0}: exit code {1}.", options.Command, exitCode);
            // The box blocks until dismissed; the error flag only chooses between the warning and
            // information icons.
            if (!options.Quiet)
                MessageBoxEx.Show(message, Host.ProductName, System.Windows.MessageBoxButton.OK,
                    error ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);
            return exitCode;
        }

        /// <summary>True when the product is licensed. If not, the key is confirmed with the backend
        /// once and the license asked again.</summary>
        private static bool IsLicensed()
        {
            if (PremiumLicense.IsLicensed)
                return true;
            // One online validation, waited on synchronously; its outcome is read back from
            // PremiumLicense.
            PremiumLicensing.ValidateOnlineAsync().GetAwaiter().GetResult();
            return PremiumLicense.IsLicensed;
        }

        /// <summary>
        /// Used only for the log; any failure falls back to the plain user name, without the domain
        /// part.
        /// </summary>
        private static string CurrentUser()
        {
            try
            {
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                return identity.Name;
            }
            catch (Exception)
            {
                return Environment.UserName;
            }
        }
    }
}
