/*
 * Adds the paid edition's features to a host window reached through an interface. Attach builds
 * the menu entries and the overview, history and security areas, starts the license checks and the
 * tray. After that the host drives this class through callbacks for scan progress, scan end,
 * reloads, removals and closing. Review and security-page requests are held in two flags until the
 * first scan completes, then queued on the dispatcher at idle priority. A profile import stores
 * its scope, which feeds PreferredRemovalType until OnRemovalStarted clears it. Several callbacks
 * return early until Attach has run.
 */
using MelsaRa.AppBuster.CveDb.Updating;
using MelsaRa.AppBuster.Premium.Lib.History;
using MelsaRa.AppBuster.Premium.Lib.KeepRemoved;
using MelsaRa.AppBuster.Premium.Lib.Licensing;
using MelsaRa.AppBuster.Premium.Lib.Overview;
using MelsaRa.AppBuster.Premium.Lib.Profiles;
using MelsaRa.AppBuster.Premium.Lib.UI;
using MelsaRa.AppBuster.Premium.Lib.UI.Dialogs;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Tweaks;
using MelsaRa.AppBuster.LibEngine.Undo;
using MelsaRa.AppBuster.Security;
using MelsaRa.Shared.Lib.UI.Dialogs;
using Microsoft.Win32;
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using Res = MelsaRa.AppBuster.Premium.Lib.Properties.Resources;
using SharedRes = MelsaRa.Shared.Lib.UI.Properties.Resources;
namespace MelsaRa.AppBuster.Premium.Lib.Integration;

/// <summary>
/// Attaches everything the premium edition adds to the main window: the Overview
/// page, the File menu entries (report, inventory export, configuration profile
/// import and export, backups, CVE database), the enforcement entry, the security
/// area and the registration reminder.
/// </summary>
public sealed class PremiumMainWindow
{
    /// <summary>The host window the edition attaches to.</summary>
    private readonly IPremiumMainWindow _Host;
    // A profile decides which apps get preselected after the scan. The request is
    // remembered because the scan may not have finished when it arrives.
    private bool _ReviewPending;
    /// <summary>
    /// A request to open the security page, held like _ReviewPending until ShowPending consumes it
    /// after the first completed scan.
    /// </summary>
    private bool _ShowSecurityPending;
    // The security area: shows the scan progress in the security ribbon button and
    // the vulnerability matches in its page.
    private SecurityArea? _SecurityArea;
    // The profile the apps were imported from, while their scope applies. It is
    // forgotten as soon as a removal starts.
    private ProfileScope? _ImportedProfileScope;
    // The overview area, attached once the host window is available.
    private OverviewArea? _OverviewArea;
    // Everything in this class acts on the premium edition's features - without
    // them there is nothing to do.
    private bool _Attached;
    // Set once the first scan finished: pending requests are shown from then on.
    private bool _ScanCompleted;
    // The File menu points that need the scan: they work on the selected apps, and
    // during the scan the selection is replaced atomically - silently.
    private readonly List<MenuItem> _ScanDependentEntries = [];

    /// <summary>
    /// Only stores the host and rejects null; nothing is added to the window until Attach is
    /// called.
    /// </summary>
    public PremiumMainWindow(IPremiumMainWindow host) => _Host = host ?? throw new ArgumentNullException(nameof(host));

    /// <summary>
    /// Adds the premium interface: the Overview page, the File menu entries and the
    /// security area, then starts the license check and the registration reminder.
    /// </summary>
    public void Attach(bool reviewEnforced, bool showSecurity = false)
    {
        // Both requests are only recorded here; ShowPending acts on them once OnScanCompleted has
        // run.
        _ReviewPending = reviewEnforced;
        _ShowSecurityPending = showSecurity;
        AttachPremiumParts();
        // The continuation runs on the thread pool (TaskScheduler.Default), so the reminder is
        // handed to the window's dispatcher instead of touching the UI directly.
        PremiumLicensing.ValidateOnlineAsync().ContinueWith(t =>
        {
            // A failed check is only logged and no start reminder is shown, because t.Result is
            // read only on the non-faulted branch.
            if (t.IsFaulted)
                Logging.Internals.Log?.Warning("License check failed: {0}", t.Exception?.GetBaseException().Message ?? "unknown error");
            else
            {
                var status = t.Result;
                // ApplicationIdle queues the reminder behind higher-priority dispatcher work such
                // as layout and rendering, so it appears after the window has settled.
                _Host.Window.Dispatcher.BeginInvoke(new Action(() => PremiumRegistration.ShowAtStartIfDue(status)), DispatcherPriority.ApplicationIdle);
            }
        }, TaskScheduler.Default);
        // The startup and post-scan checks can finish after the window appeared;
        // the overview must not keep showing the placeholder then.
        PremiumLicensing.StatusChanged += (_, status) => _Host.Window.Dispatcher.BeginInvoke(new Action(() =>
        {
            // The event can be raised from any thread, hence the dispatcher hop; the null check
            // covers a status change arriving before the overview area exists.
            _OverviewArea?.ShowLicense(status);
        }));
    }

    /// <summary>Shows the registration reminder when this edition closes, if due.</summary>
    public void OnClosing() => PremiumRegistration.ShowAtCloseIfDue(_Host.Window.IsVisible);

    /// <summary>
    /// Decides whether AppBuster closes: with the background functions running, the
    /// window usually goes away while they keep working in the tray.
    /// </summary>
    public bool ConfirmClose(bool exitMenu)
    {
        // The decision combines three inputs: whether the close came from the exit menu, whether
        // the tray process runs, and the keep-running setting.
        CloseAction action = CloseToTray.Decide(exitMenu, Enforcement.IsTrayRunning, PremiumIntegration.Host.Settings.KeepRunningOnClose);
        // A plain close returns without signalling the tray process.
        if (action == CloseAction.Close) return true;
        if (action == CloseAction.Ask)
        {
            // The user chooses between keeping the background functions running in
            // the tray, exiting completely, or cancelling.
            var buttons = new MessageBoxEx.MessageBoxButtonOverride
            {
                Button2 = Res.Tray_Close_KeepRunning,
                Button3 = Res.Tray_Exit_Button,
                Button4 = SharedRes.Button_Cancel,
                DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button2,
                CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button4,
            };
            // The dialog text differs depending on whether the background functions start again at
            // sign-in.
            bool autostart = Enforcement.StartsAtSignIn;
            string text = autostart ? Res.Tray_Close_Text : Res.Tray_Close_Text_NoAutostart;
            var result = MessageBoxEx.Show(text, Res.Tray_Exit_Title,
                buttons, MessageBoxImage.Question, false, false).Item1;
            // The No result is the exit choice: the tray is told to exit as well before the window
            // closes.
            if (result == MessageBoxResult.No)
            {
                // Exiting also ends the background functions.
                Logging.Internals.Log?.Info(autostart
                    ? "Exit: the user ends the background functions too, until the next sign-in."
                    : "Exit: the user ends the background functions too, until AppBuster is opened again (no autostart).");
                Enforcement.SignalTrayExit();
                return true;
            }
            // Yes means keep running; any other result, such as cancel or closing the box, keeps
            // the window open.
            if (result != MessageBoxResult.Yes) return false;
        }
        // Reached for Yes in the Ask case and for any decision other than Close or Ask: the window
        // closes and the tray is told it now runs without it.
        Enforcement.SignalTrayWindowClosed();
        return true;
    }

    /// <summary>
    /// Builds every premium part once. Overview before security matters, because the security area
    /// is seeded with the overview's check state below.
    /// </summary>
    private void AttachPremiumParts()
    {
        // Set first so the host callbacks stop returning early as soon as the parts below exist.
        _Attached = true;
        // The profile commands need the scan: they work on the apps in the
        // selection. During the scan the selection is replaced atomically -
        // silently, no reliable message - so they wait along with the removal.
        var export = CreateMenuItem("MainWindow.Menu.File.CreateReport", Res.Report_Menu, "CmdExportPath", CreateReport_Click);
        var exportInventory = CreateMenuItem("MainWindow.Menu.File.ExportInventory", Res.Menu_File_ExportInventory, "CmdExportPath", ExportInventory_Click);
        // Importing comes first: a one-off profile is the more frequent action than
        // reissuing one that was already built.
        var profileImport = CreateMenuItem("MainWindow.Menu.File.ImportProfile", Res.Menu_File_Profile_Import, "MenuImportPath", ImportProfile_Click);
        var profileExport = CreateMenuItem("MainWindow.Menu.File.ExportProfile", Res.Menu_File_Profile_Export, "CmdExportPath", ExportProfile_Click);
        // Import and export share a submenu of their own.
        var profileGroup = new MenuItem { Header = Res.Menu_File_Profile };
        // The submenu gets its own automation id; the hints and the "what's new" entries find
        // items through such ids.
        AutomationProperties.SetAutomationId(profileGroup, "MainWindow.Menu.File.Profile");
        profileGroup.Items.Add(profileImport);
        profileGroup.Items.Add(profileExport);
        // Only these four entries are disabled during a scan; the submenu itself, backups,
        // enforcement and the CVE entry stay enabled.
        _ScanDependentEntries.AddRange([profileImport, profileExport, exportInventory, export]);
        // Report and inventory export go directly above the output anchor, followed by a
        // separator.
        InsertAbove(_Host.FileMenu, _Host.FileOutputAnchor, [export, exportInventory], separatorAfter: true);
        InsertAbove(_Host.FileMenu, _Host.FileMenuAnchor, [profileGroup], separatorAfter: true);
        var backups = CreateMenuItem("MainWindow.Menu.File.Backups", Res.Menu_Apps_Backups, "MenuUndoPath", Backups_Click);
        // Backups and, later, the CVE entry are both inserted directly above FileDataEnd. Since
        // each insert lands right above the anchor, the result reads backups, CVE database,
        // anchor.
        InsertAbove(_Host.FileMenu, _Host.FileDataEnd, [backups], separatorAfter: false);
        var enforcement = CreateMenuItem("MainWindow.Menu.Actions.Enforcement", Res.Menu_File_Enforcement, "MenuButtonShieldPath", Enforcement_Click);
        InsertAbove(_Host.ActionsMenu, _Host.ActionsMenuAnchor, [enforcement], separatorAfter: false);
        // Kept in a field because the license status, scan and selection callbacks all update it
        // later.
        _OverviewArea = new OverviewArea(_Host);
        _OverviewArea.Attach();
        // The overview shows the license state as soon as it is known, without
        // waiting for the online check.
        PremiumLicensing.EvaluateInBackground().ContinueWith(t => _Host.Window.Dispatcher.BeginInvoke(
            new Action(() => _OverviewArea?.ShowLicense(PremiumLicensing.Known ?? t.Result))),
            TaskContinuationOptions.OnlyOnRanToCompletion);
        // The history area is not kept: nothing in this class calls it again after attaching.
        new HistoryArea(_Host).Attach();
        // A hint names each new feature - without it, a feature that nobody used
        // yet is hard to find.
        foreach (var (property, anchor) in PremiumFeatureHints)
            _Host.AddFeatureHint(property, FeatureHintsVersion40, anchor);
        // Shares the export icon key with the report and inventory entries.
        var dbUpdate = CreateMenuItem("MainWindow.Menu.File.CveDatabase", Res.Menu_File_CveDatabase, "CmdExportPath", CveDatabase_Click);
        InsertAbove(_Host.FileMenu, _Host.FileDataEnd, [dbUpdate], separatorAfter: false);
        // After a database update the matches are recomputed against the new data.
        CveDatabaseStore.Updated += _ => SecurityScanService.Instance.Rematch();
        // Security after the overview: the overview's check state is passed on to
        // the security area below.
        _SecurityArea = new SecurityArea(_Host, false);
        // The false argument is passed as given; the host is shared with the overview and history
        // areas.
        _SecurityArea.Attach();
        // The two check timestamps are linked: while the overview checks the catalog
        // and the online state, the security ribbon button shows the same busy state
        // instead of spinning on its own result refreshes.
        var security = _SecurityArea;
        // Local copies give the lambdas non-null references, while the fields themselves stay
        // nullable.
        var overview = _OverviewArea;
        // A recheck asked for from the security area is carried out by the overview, which owns
        // the check.
        security.RecheckRequested += (_, _) => overview.Recheck();
        overview.CheckStateChanged += () => security.SetCheckState(overview.Checking, overview.CheckedAt);
        // The handler fires only on later changes, so the current state is copied once right away.
        security.SetCheckState(overview.Checking, overview.CheckedAt);
        // The background functions run in the tray, even with the window closed. A lapsed licence
        // turns them off first, and a stale logon task is repaired before the tray is started.
        Task.Run(() =>
        {
            Enforcement.CleanUpWithoutPremium();
            Enforcement.AlignTask();
            Enforcement.EnsureTrayRunning();
        });
    }

    /// <summary>
    /// The heading of the "what's new" section within the "About AppBuster" dialog.
    /// </summary>
    public static string? WhatsNewHeading => Res.PremiumWhatsNew_Heading;
    /// <summary>
    /// Offers the backup sentence only while removal backups are active; null tells the caller
    /// there is nothing to add.
    /// </summary>
    public static string? ForcedUninstallSafety => RemovalBackup.IsActive ? Res.PremiumForced_BackedUp : null;

    /// <summary>
    /// The features the premium edition adds, listed in the "what's new" section;
    /// empty while the edition is not attached.
    /// </summary>
    public IReadOnlyList<WhatsNewFeature> WhatsNewFeatures => _Attached ?
    [
        new("BackupsHistory", Res.PremiumWhatsNew_Backups_Title, Res.PremiumWhatsNew_Backups_Text, ["MainWindow.Menu.File.Backups", "MainWindow.Menu.View.Area.History"]),
        new("Rollback", Res.PremiumWhatsNew_Rollback_Title, Res.PremiumWhatsNew_Rollback_Text, ["MainWindow.Menu.File.InstallLogs"]),
        new("Report", Res.PremiumWhatsNew_Report_Title, Res.PremiumWhatsNew_Report_Text, ["MainWindow.Menu.File.CreateReport"]),
    ] : [];

    /// <summary>Updates the premium menu items and the overview state during a scan.</summary>
    public void UpdateMenuState(bool scanInProgress)
    {
        // Before Attach nothing exists to update.
        if (!_Attached) return;
        _SecurityArea?.SetScanInProgress(scanInProgress);
        // Scheduled both when a scan starts and when it ends, so the overview follows either
        // change.
        _OverviewArea?.Schedule();
        // The scan-dependent entries are disabled for the whole scan and enabled again when it
        // ends.
        foreach (var item in _ScanDependentEntries) item.IsEnabled = !scanInProgress;
    }

    /// <summary>Schedules an overview update after the selection changed.</summary>
    public void OnSummaryChanged() => _OverviewArea?.Schedule();

    /// <summary>
    /// After a scan: starts the security scan, a due CVE database update and the
    /// overview update, then shows what was requested before the scan finished.
    /// </summary>
    public void OnScanCompleted()
    {
        if (!_Attached) return;
        // The security scan always gets the full app list, not the displayed or selected apps.
        SecurityScanService.Instance.Start(_Host.GetAllApps());
        // Starts the CVE update only when it is due; see StartDueCveDatabaseUpdate.
        StartDueCveDatabaseUpdate();
        _OverviewArea?.OnScanCompleted();
        // Set before ShowPending so that any ShowRequested call from now on is carried out at once
        // instead of waiting.
        _ScanCompleted = true;
        ShowPending();
    }

    /// <summary>
    /// Remembers a request to review the enforced apps or to show the security page;
    /// it is carried out at once if the scan already finished, else after it.
    /// </summary>
    public void ShowRequested(bool reviewEnforced, bool showSecurity)
    {
        if (!_Attached) return;
        // The flags are OR-ed, so a later call with false never cancels a request that is still
        // pending.
        _ReviewPending |= reviewEnforced;
        _ShowSecurityPending |= showSecurity;
        // Before the first scan completes the request is only stored; OnScanCompleted will carry
        // it out.
        if (_ScanCompleted) ShowPending();
    }

    private void ShowPending()
    {
        // Each flag is cleared before its work is queued, so a repeated call cannot queue the same
        // page twice.
        if (_ShowSecurityPending)
        {
            _ShowSecurityPending = false;
            // A local copy is captured so the queued action does not read the field again later.
            var security = _SecurityArea;
            _Host.Window.Dispatcher.BeginInvoke(new Action(() =>
            {
                security?.ShowPage();
            }), DispatcherPriority.ApplicationIdle);
        }
        // Both actions use the same dispatcher priority, so they run in queue order: the security
        // page first, then the review.
        if (!_ReviewPending) return;
        _ReviewPending = false;
        // Selecting the enforced apps waits for idle, after the scan's own UI updates.
        _Host.Window.Dispatcher.BeginInvoke(new Action(ReviewEnforcedApps), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// After a reload within a running application: the security area recomputes its
    /// view, as a scan would.
    /// </summary>
    public void OnAppsRefreshed()
    {
        // A reload changes the installed apps, so the security scan is restarted from scratch.
        if (!_Attached) return;
        // The security catalog recomputes its match list from the reloaded apps.
        SecurityScanService.Instance.Start(_Host.GetAllApps());
    }

    /// <summary>
    /// After winget catalog info was merged into the apps: only the matching may
    /// change, not the installed apps.
    /// </summary>
    public void OnWingetUpdatesKnown()
    {
        if (!_Attached) return;
        // Winget data only changes what matches, so a rematch against the known apps is enough.
        SecurityScanService.Instance.Rematch();
    }

    /// <summary>
    /// Starts the automatic CVE database update when it is due and no update is
    /// already running.
    /// </summary>
    private static void StartDueCveDatabaseUpdate()
    {
        // Returns when an update is already running or when none is due. Due depends on the stored
        // database info, the auto-update setting, the current UTC time and the configured delay.
        if (CveDatabaseStore.IsUpdating
            || !CveDatabaseStore.IsAutoUpdateDue(CveDatabaseStore.ReadInfo(),
                PremiumIntegration.Host.Settings.CveDatabaseAutoUpdate,
                DateTimeOffset.UtcNow, CveDatabaseStore.AutoUpdateDelay)) return;
        Logging.Internals.Log?.Info("CVE database: daily automatic update");
        // Reading t.Exception in the continuation marks a failed update as observed; the
        // continuation's result is discarded.
        CveDatabaseStore.UpdateAsync().ContinueWith(t => t.Exception, TaskScheduler.Default);
    }

    /// <summary>
    /// The operation type a fresh selection pre-assigns after importing a
    /// configuration profile: the profile says which scope the removal applies to.
    /// <c>null</c> in the idle state. Only valid while the imported apps are still
    /// selected - the reset in <see cref="OnRemovalStarted"/> makes sure of it.
    /// </summary>
    public AppPackage.RemovalType? PreferredRemovalType => _ImportedProfileScope?.ToRemovalType();

    /// <summary>
    /// The profile's scope applies only until a removal starts; it keeps nothing
    /// between two operations.
    /// </summary>
    public void OnRemovalStarted() => _ImportedProfileScope = null;

    /// <summary>
    /// Selects the installed apps of the enforced profile for review.
    /// </summary>
    private void ReviewEnforcedApps()
    {
        // Without a stored enforcement profile nothing is selected.
        var profile = Enforcement.LoadProfile();
        if (profile == null) return;
        // Only the profile's enforced entries are matched, and the profile path stands in for the
        // file name in the log.
        SelectProfileApps(EnforcementCheck.EnforcedOnly(profile), Enforcement.ProfilePath);
    }

    /// <summary>
    /// Receives both the full and the displayed app lists; the dialog is modal and owned by the
    /// main window.
    /// </summary>
    private void ExportInventory_Click(object sender, RoutedEventArgs e)
        => new InventoryExportDialog(_Host.GetAllApps(), _Host.GetDisplayedApps()) { Owner = _Host.Window }.ShowDialog();

    /// <summary>
    /// The report is built from all scanned apps, not from the selection.
    /// </summary>
    private void CreateReport_Click(object sender, RoutedEventArgs e)
        => new ReportDialog(_Host.GetAllApps()) { Owner = _Host.Window }.ShowDialog();

    /// <summary>
    /// Opens the vulnerability catalog for an update or its status.
    /// </summary>
    private void CveDatabase_Click(object sender, RoutedEventArgs e)
        => new CveDatabaseDialog { Owner = _Host.Window }.ShowDialog();

    /// <summary>Opens the enforcement dialog.</summary>
    private void Enforcement_Click(object sender, RoutedEventArgs e)
        => new EnforcementDialog { Owner = _Host.Window }.ShowDialog();

    /// <summary>Opens the backups dialog.</summary>
    private void Backups_Click(object sender, RoutedEventArgs e)
        => new BackupsDialog(null) { Owner = _Host.Window }.ShowDialog();

    private void ExportProfile_Click(object sender, RoutedEventArgs e)
    {
        // Only the selected apps go into the profile.
        var selection = _Host.GetSelectedApps();
        // With nothing selected an information box is shown and no dialog opens.
        if (selection.Count == 0)
        {
            MessageBoxEx.Show(Res.ProfileExport_NothingSelected, Res.ProfileExport_Title, MessageBoxButton.OK, MessageBoxImage.Information, false);
            return;
        }
        // Passes the current start menu ads state and the imported scope, which is null when no
        // profile is in effect.
        new ProfileExportDialog(selection, IsStartMenuAdsBlocked(), _ImportedProfileScope) { Owner = _Host.Window }.ShowDialog();
    }

    private void ImportProfile_Click(object sender, RoutedEventArgs e)
    {
        // Exactly one JSON profile file can be picked.
        var dialog = new OpenFileDialog
        {
            Title = Res.ProfileImport_OpenDialogTitle,
            DefaultExt = ".json",
            Filter = Res.Profile_FileFilter,
            Multiselect = false,
        };
        // ShowDialog returns a nullable bool; cancel and null both end the import here.
        if (dialog.ShowDialog(_Host.Window) != true) return;

        ConfigurationProfile profile;
        // Only ProfileFormatException is handled here; the message box shows the translated error
        // code and the loader's own message.
        try { profile = ConfigurationProfileSerializer.Load(dialog.FileName); }
        catch (ProfileFormatException ex)
        {
            Logging.Internals.Log?.Info("Configuration profile '{0}' rejected ({1}): {2}", dialog.FileName, ex.Error, ex.Message);
            // The loader's own sentence serves as the details: it is the only place the cause is
            // known (file size, field name, numbers) instead of a generic wording per error code.
            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Res.ProfileImport_Invalid,
                ProfileTexts.ErrorText(ex.Error), ex.Message),
                Res.ProfileImport_Title, MessageBoxButton.OK, MessageBoxImage.Warning, false);
            return;
        }

        // Shares the selection path with ReviewEnforcedApps.
        SelectProfileApps(profile, dialog.FileName);
    }

    /// <summary>
    /// Selects the apps the profile lists after the current scan and shows a summary.
    /// The tweaks are not part of the selection: they are offered with a consent
    /// dialog of their own.
    /// </summary>
    private void SelectProfileApps(ConfigurationProfile profile, string fileName)
    {
        // Matching runs against all scanned apps, regardless of the current filter.
        var match = ProfileMatcher.Match(profile, _Host.GetAllApps());
        Logging.Internals.Log?.Info("Imported configuration profile '{0}': {1} entries, {2} installed apps matched, {3} not found, scope {4}",
            fileName, profile.Apps.Count, match.Matches.Count, match.NotFound.Count, profile.Scope);
        // Each entry missing on this machine is logged one by one, beyond the counts above.
        foreach (var missing in match.NotFound) Logging.Internals.Log?.Info("Profile entry not found on this PC: {0}", missing);

        // An app is only selected on its view: a profile entry may name a hidden app,
        // and a selection deselects as per filter - hidden ones would be left out
        // silently otherwise. The hidden filter is released to show them.
        _Host.ShowAllApps();
        // Distinct drops repeats when more than one profile entry matches the same app.
        var distinct = match.Matches.Select(m => m.App).Distinct().ToList();
        // The apps that could not be selected are returned.
        var notSelectable = _Host.SelectOnly(distinct);
        // For example, 5 distinct matched apps with 1 that cannot be selected gives 4 selected.
        int selected = distinct.Count - notSelectable.Count;
        // The scope applies to the fresh selection - but only if it can act on one app:
        // with nothing selected there is no pre-assigned type.
        _ImportedProfileScope = selected > 0 ? profile.Scope : null;
        // The summary comes before the tweak question, so the user sees the selection result
        // first.
        MessageBoxEx.Show(BuildImportSummary(match, selected, notSelectable), Res.ProfileImport_Title,
            MessageBoxButton.OK, MessageBoxImage.Information, false);

        // The start menu ads tweak is offered separately, with its own consent.
        if (profile.Tweaks?.BlockStartMenuAds == true && !IsStartMenuAdsBlocked())
        {
            // Asked only when the profile asks for blocking and it is not blocked yet. Yes opens
            // the host's own dialog; nothing is changed here directly.
            if (MessageBoxEx.Show(Res.ProfileImport_StartMenuAds, Res.ProfileImport_Title, MessageBoxButton.YesNo, MessageBoxImage.Question, false) == MessageBoxResult.Yes)
                PremiumIntegration.Host.ShowStartMenuAdsDialog(_Host.Window);
        }
    }

    /// <summary>
    /// Starts with the selected count, or a none-selected sentence, then adds up to three groups:
    /// not found, not silently removable, and hidden.
    /// </summary>
    private static string BuildImportSummary(ProfileMatchResult match, int selectedCount, IReadOnlyCollection<AppPackage> notSelectable)
    {
        var text = new StringBuilder(selectedCount > 0
            ? string.Format(CultureInfo.CurrentCulture, Res.ProfileImport_Selected, selectedCount, Res.Menu_Actions_RemoveSelectedApp)
            : Res.ProfileImport_NoneSelected);
        // Not-found entries are named by Name, then FamilyName, then ProductCode; an entry with
        // none of them becomes empty and is dropped by AppendGroup.
        AppendGroup(text, Res.ProfileImport_NotFound, match.NotFound.Select(e => e.Name ?? e.FamilyName ?? e.ProductCode ?? string.Empty));
        // Apps already listed under hidden are left out of this group (compared with ==), so the
        // same app is not listed twice.
        AppendGroup(text, Res.ProfileImport_NotSilent, match.NotSilentlyRemovable.Where(m => !notSelectable.Any(app => app == m.App)).Select(m => m.App.DisplayName ?? string.Empty));
        AppendGroup(text, Res.ProfileImport_Hidden, notSelectable.Select(app => app.DisplayName ?? string.Empty));
        return text.ToString();
    }

    private static void AppendGroup(StringBuilder text, string format, IEnumerable<string> names)
    {
        // Blank names and duplicates are dropped; a group left empty adds no text at all.
        var distinctNames = names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        if (distinctNames.Count == 0) return;
        // With 12 names the first 10 are shown followed by ", …"; with exactly 10 there is no
        // ellipsis.
        string shown = string.Join(", ", distinctNames.Take(ImportSummaryMaxNames));
        if (distinctNames.Count > ImportSummaryMaxNames) shown += ", …";
        // Two line breaks separate each group from the text before it; the format receives the
        // joined names as a single argument.
        text.AppendLine().AppendLine().Append(string.Format(CultureInfo.CurrentCulture, format, shown));
    }

    /// <summary>
    /// The most names any one summary group lists.
    /// </summary>
    private const int ImportSummaryMaxNames = 10;

    /// <summary>Whether the start menu ads are blocked for the session user.</summary>
    private static bool IsStartMenuAdsBlocked()
    {
        // Any failure to read the state counts as not blocked, so callers always get an answer.
        try
        {
            // The using declaration disposes the blocker when the method leaves, on the return
            // path as well as the exception path.
            using var blocker = StartMenuAdsBlocker.ForSessionUser();
            return blocker.GetState() == StartMenuAdsState.Blocked;
        }
        catch (Exception ex)
        {
            // The only tweak the profile export offers: an unreadable key means no
            // nag, not a dead export dialog.
            Logging.Internals.Log?.Info("Start menu ads state not available: {0}", ex.Message);
            return false;
        }
    }

    /// <summary>Feature hints with the version that introduced them.</summary>
    private static readonly Version FeatureHintsVersion40 = new(4, 0);

    // The anchor is an automation id of a point in the menu.
    internal static readonly (string Property, string Anchor)[] PremiumFeatureHints =
    [
        ("Premium.Backups", "MainWindow.Menu.File.Backups"),
        ("Premium.CreateReport", "MainWindow.Menu.File.CreateReport"),
        ("Premium.History", "MainWindow.Menu.View.Area.History"),
    ];

    /// <summary>
    /// Inserts the entries directly above the anchor item - or at the top of the
    /// menu if the anchor is not in it.
    /// </summary>
    private static void InsertAbove(MenuItem menu, Control anchor, IReadOnlyList<MenuItem> entries, bool separatorAfter)
    {
        // The entries are inserted into the menu's live item collection, in the order given.
        var items = menu.Items;
        // IndexOf returns -1 for a missing anchor, which Math.Max turns into 0, the top of the
        // menu.
        int position = Math.Max(0, items.IndexOf(anchor));
        // position++ keeps the entries in their given order and leaves position pointing at the
        // anchor.
        foreach (var entry in entries) items.Insert(position++, entry);
        // The separator lands between the last entry and the anchor.
        if (separatorAfter) items.Insert(position, new Separator());
    }

    /// <summary>
    /// Creates a menu item with an icon and an automation id.
    /// </summary>
    internal static MenuItem CreateMenuItem(string automationId, string header, string iconTemplateKey, RoutedEventHandler click)
    {
        // The 16 by 16 content control serves as the icon host; its template supplies the drawing.
        var template = new System.Windows.Controls.ContentControl { Width = 16, Height = 16 };
        // A resource reference resolves the key from the element tree, so the icon follows the
        // theme's templates instead of a fixed copy.
        template.SetResourceReference(System.Windows.Controls.ContentControl.ContentTemplateProperty, iconTemplateKey);
        var item = new MenuItem { Header = header, Icon = template };
        AutomationProperties.SetAutomationId(item, automationId);
        item.Click += click;
        return item;
    }

    /// <summary>
    /// Key identifies the feature; EntryAutomationIds names the menu points it is reached through.
    /// </summary>
    public sealed record WhatsNewFeature(string Key, string Title, string Text, string[] EntryAutomationIds);
}
