using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.Security;

namespace MelsaRa.AppBuster.Premium.Lib.Integration
{
    /// <summary>
    /// The services the proprietary product offers to the shared UI in
    /// <c>IxlaRa.Premium_Lib</c>: product identity, persistence paths, settings and licence
    /// queries.
    ///
    /// The interface lives here, in the shared code, because the UI reads it; the <b>implementation</b>
    /// lives in the proprietary code and is registered there.
    /// </summary>
    public interface IPremiumHost
    {
        /// <summary>The product name, for display.</summary>
        string ProductName { get; }

        /// <summary>The versioned product name.</summary>
        string ProductNameLong { get; }

        /// <summary>The product version.</summary>
        string ProductVersion { get; }

        /// <summary>The directory for local state: settings, live update, logs.</summary>
        string DataPath { get; }

        /// <summary>A pack URI of the application icon, for the dialogs.</summary>
        string ApplicationIconUri { get; }

        /// <summary>The installed apps.</summary>
        AppPackageList AppPackageList { get; }

        /// <summary>The settings.</summary>
        IPremiumSettings Settings { get; }

        /// <summary>The disk log file (<c>AppBuster.log</c>). Unattended runs name it in their own
        /// protocol, since console output rarely outlives the session that produced it.</summary>
        string LogFilePath { get; }

        /// <summary>True when winget can be used by this account.</summary>
        bool WingetUsable { get; }

        /// <summary>True when no restore point is to be created.</summary>
        bool NoRestorePoint { get; }

        /// <summary>Asks before AppBuster changes this very machine — the restore point dialog:
        /// creates the point and returns true, or declines creating one and returns false. The owner
        /// can cancel the whole action, which is <c>OperationCanceledException</c>.
        ///
        /// Only the interactive GUI uses it, where the owner has the window in front of them.
        /// The unattended commands change the machine through <see cref="ElevationService"/>
        /// directly, and must not depend on a response dialog coming and being answered.</summary>
        bool AskToCreateRestorePoint();

        /// <summary>Self-elevation (UAC). Null when the application is already elevated.</summary>
        IElevationService? ElevationService { get; }

        /// <summary>True when the application runs with user rights in the user's own session. An
        /// administrator consents through UAC then.</summary>
        bool StartsWithUserRights { get; }

        /// <summary>Shows the one-time start menu ad.</summary>
        void ShowStartMenuAdsDialog(Window owner);

        /// <summary>Opens the store page.</summary>
        void OpenBuyNow();

        /// <summary>Opens the home page.</summary>
        void OpenHomePage();

        /// <summary>Opens the online help.</summary>
        void OpenOnlineHelp();
    }

    /// <summary>The main window as the proprietary integration sees it: the shared base window plus
    /// the hook points the premium menus are inserted at.</summary>
    public interface IPremiumMainWindow : ISecurityMainWindow
    {
        /// <summary>The File menu.</summary>
        MenuItem FileMenu { get; }

        /// <summary>Menu item after which export entries are inserted into <see cref="FileMenu"/>.</summary>
        MenuItem FileMenuAnchor { get; }

        /// <summary>Menu item after which the output entries (print, print preview) are inserted
        /// into <see cref="FileMenu"/>.</summary>
        MenuItem FileOutputAnchor { get; }

        /// <summary>The end separator of the <c>DATA</c> section of <see cref="FileMenu"/>; file
        /// entries (import) directly after it join that section and thus that section's group.</summary>
        Control FileDataEnd { get; }

        /// <summary>The Actions menu.</summary>
        MenuItem ActionsMenu { get; }

        /// <summary>The item of <see cref="ActionsMenu"/> before which own action entries are
        /// inserted as a group.</summary>
        MenuItem ActionsMenuAnchor { get; }

        /// <summary>Shows a one-time hint next to the menu entry named by
        /// <paramref name="entryAutomationId"/>, unless the user knows it or the installed version is
        /// not newer than <paramref name="introducedIn"/>.</summary>
        void AddFeatureHint(string key, System.Version introducedIn, string entryAutomationId);

        /// <summary>Shows the single content area of a premium area as if its entry had been clicked.</summary>
        void ShowArea(HostArea area);

        /// <summary>A summary of the displayed list.</summary>
        HostSummary GetSummary();

        /// <summary>Reloads the package list from the system and redisplays it, keeping the
        /// installation log.</summary>
        void RefreshApps();

        /// <summary>The apps in the current display order, with the current sub-filter applied.
        /// Empty before the first file system scan.</summary>
        System.Collections.Generic.IReadOnlyList<MelsaRa.AppBuster.LibEngine.App.AppPackage> GetDisplayedApps();

        /// <summary>The apps ticked in the list, in display order. Empty before the first file
        /// system scan.</summary>
        System.Collections.Generic.IReadOnlyList<MelsaRa.AppBuster.LibEngine.App.AppPackage> GetSelectedApps();
    }

    /// <summary>An area of the proprietary application.</summary>
    public enum HostArea
    {
        /// <summary>Installed apps.</summary>
        Apps,

        /// <summary>Winget updates.</summary>
        Updates,

        /// <summary>Obsolete programs.</summary>
        Cleanup
    }

    /// <summary>Persistent settings. Owned by the proprietary application.</summary>
    public interface IPremiumSettings
    {
        /// <summary>Protect also applies counter-measures, as it does on launch.</summary>
        bool EnforcementEnabled { get; set; }

        /// <summary>The Windows build <see cref="EnforcementEnabled"/> last refreshed and whether
        /// Windows was updated since the introductions were applied: Windows Updates overwrite
        /// configured network addresses with old ones again.</summary>
        string? EnforcementLastWindowsBuild { get; set; }

        /// <summary>Update the online catalog of security counter-measures in the background.</summary>
        bool CveDatabaseAutoUpdate { get; set; }

        /// <summary>Back up <c>.cmd</c>/<c>.bat</c> uninstallers before removing.</summary>
        bool RemovalBackupEnabled { get; set; }

        /// <summary>Always record installations and removals, independent of the "Activity log"
        /// entry in the tray menu.</summary>
        bool BackgroundRecordingEnabled { get; set; }

        /// <summary>Keep running in the tray when the window is closed. False = closing quits the
        /// application.</summary>
        bool KeepRunningOnClose { get; set; }

        /// <summary>Run automatically at sign-in. Takes the option out of the Ask state.</summary>
        bool StartAtSignIn { get; set; }

        /// <summary>When the security catalog was last checked. Time based updating skipped a check
        /// run during which AppBuster was always closed; the catalog went stale, so a check that is
        /// more frequent than a day only catches up when the last one is a day back. Day based,
        /// because AppBuster starts many times a day and the last check must survive a restart.
        /// Null when there never was one.</summary>
        System.DateTime? LastManualUpdateCheckUtc { get; set; }

        /// <summary>True when the daily online update checks are allowed. <c>/update</c> switched
        /// them off for this run; a manual update of the security database is still allowed, since
        /// leaving the catalog stale would leave the scan findings with no CVE names at all.</summary>
        bool UpdateCheckEnabled { get; }

        /// <summary>True when installations are recorded, the user setting combined with the
        /// administrator's policy and <c>/norecord</c>.</summary>
        bool RecordInstallations { get; }

        /// <summary>Saves the settings.</summary>
        void Save();
    }
}
