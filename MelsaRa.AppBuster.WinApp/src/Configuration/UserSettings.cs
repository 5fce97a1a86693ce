/*
 * Holds the per-user preferences as an object that XmlSerializer reads and writes under a Settings
 * root, on top of BasicUserSettings and the update and log setting interfaces. Property
 * initializers supply the defaults, which stay in force for any element the file lacks. The config
 * path is built in two cached steps: LocalApplicationData resolves the per-user local folder once
 * per process and appends a fixed company and app segment, then GetConfigFilename adds the file
 * name once per instance and logs whether the file exists.
 */
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace MelsaRa.AppBuster.WinApp.Configuration
{
    [XmlRoot("Settings")]
    public class UserSettings : BasicUserSettings, IUpdateSettings, ILogSettings, IPremiumSettings
    {
        /// <summary>
        /// Static, so XmlSerializer neither writes nor reads it; one value is shared by every
        /// instance in the process and is true again on each start.
        /// </summary>
        public static bool AllowExportToNotepad = true;

        #region ILogSettings Members

        /// <summary>
        /// These explicit interface members forward to base.LogEnabled, so code holding an
        /// ILogSettings and code using the class read and write one stored value.
        /// </summary>
        bool ILogSettings.LogEnabled
        {
            get { return base.LogEnabled; }
            set { base.LogEnabled = value; }
        }

        /// <summary>
        /// No diagnostic log exists here: both flags always read false, the setter throws away what
        /// it is given, and the location is null.
        /// </summary>
        bool ILogSettings.HasDiagnosticLog => false;
        bool ILogSettings.DiagnosticLogEnabled { get => false; set { } }
        string? ILogSettings.DiagnosticLogLocation => null;

        #endregion ILogSettings Members

        /// <summary>The premium part saves the settings it changed through the program's own save.</summary>
        void IPremiumSettings.Save() => AppConfig.SaveUserSettings();

        private static string _LocalApplicationData;
        /// <summary>
        /// Per-instance cache for the config path; as a private field it is left out of the XML.
        /// </summary>
        private string _ConfigFilename;

        public bool GroupByCategory
        {
            get;
            set;
        }

        public bool ShowOnlyAppsWithRecommendation
        {
            get; set;
        }

        public bool ShowSystemApps { get; set; }

        public bool ShowFrameworkApps { get; set; }

        public bool ShowAvailableAppsForInstall { get; set; }

        public bool ShowHiddenApps { get; set; }

        public bool FilterMicrosoftApps { get; set; }

        /// <summary>
        /// With no stored value this is Card, the enum's first member.
        /// </summary>
        public AppListViewMode AppListViewMode { get; set; }
        public bool DoNotShowPremiumOffer { get; set; }
        public bool CveCheckEnabled { get; set; }
        public bool DoNotAskSecurityCheck { get; set; }
        /// <summary>
        /// Stays Open, the first member, until an answer is stored.
        /// </summary>
        public RecordingConsent RecordingConsent { get; set; }
        public string? LastSeenVersion { get; set; }
        public DateTime? FeatureHintsSinceUtc { get; set; }
        public bool DoNotShowProductCards { get; set; }
        public bool NewsletterSubscribed { get; set; }
        public DateTime? LastUpdateCheckUtc { get; set; }
        public string? UpdateAvailableVersion { get; set; }

        public bool EnforcementEnabled { get; set; }
        public string? EnforcementLastWindowsBuild { get; set; }
        public bool BackgroundRecordingEnabled { get; set; }
        public DateTime? LastManualUpdateCheckUtc { get; set; }

        /// <summary>
        /// Captures any XML elements this build doesn't recognize (written by a
        /// newer or differently-editioned release) and writes them back on save,
        /// so downgrading the tool doesn't wipe settings added by later versions.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[]? UnknownElements { get; set; }

        public static string LocalApplicationData
        {
            get
            {
                // Only the first read fills the cache; later reads return the same string without
                // asking the environment again.
                if (_LocalApplicationData == null)
                {
                    _LocalApplicationData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                    _LocalApplicationData = AddCompanyAndAppFolder(_LocalApplicationData);
                }
                return _LocalApplicationData;
            }
        }

        private static string AddCompanyAndAppFolder(string folder)
        {
            // The interpolation joins only constant literals, so the segment is always the same
            // two nested folders with a leading and a trailing separator; how it attaches to
            // folder is left to FileOps.PathCombine.
            return FileOps.PathCombine(folder, $"\\{"MelsaRa"}\\{"IxlaRa"}\\");
        }

        public override string GetConfigFilename()
        {
            // Computed on the first call per instance, so the existence check is logged only once
            // per object.
            if (_ConfigFilename == null)
            {
                _ConfigFilename = Path.Combine(UserSettings.LocalApplicationData, "IxlaRa.cfg");
                // The null-conditional call skips logging when no logger is set, while the path is
                // still cached and returned.
                Internals.Log?.Info($"Configuration filename: {_ConfigFilename} - exists: {File.Exists(_ConfigFilename)}");
            }

            return _ConfigFilename;
        }

        /// <summary>
        /// In addition as an end user I want to be able to enable/disable the following application Categories further.
        /// </summary>
        public bool ShowDesktopApps { get; set; } = true;

        /// <summary>
        /// These category switches default to true, so on a new file every category is listed until
        /// the user turns one off.
        /// </summary>
        public bool ShowWindowsApps { get; set; } = true;

        public bool ShowOrphanedApps { get; set; } = true;

        public bool ShowOrphanedDesktopApps { get; set; } = true;

        public bool ShowStagedRemnants { get; set; } = true;

        public bool WingetFeatureEnabled { get; set; } = true;

        /// <summary>
        /// The names match AppColumn members; without a stored value Version, InstalledFor and Type
        /// stay hidden and the other seven columns show.
        /// </summary>
        public string[] HiddenAppColumns { get; set; } = ["Version", "InstalledFor", "Type"];

        #region "Newly Discovered Applications"

        /// <summary>
        /// Indicates if new applications since last start of the tool should be shown
        /// </summary>
        public bool RecordInstallations { get; set; } = true;

        /// <summary>
        /// Per-context recurring feature hints (first-click disclosures tied to a
        /// specific control or page) are shown until dismissed; hints already seen
        /// are tracked by id so they don't repeat.
        /// </summary>
        public bool ShowFeatureHints { get; set; } = true;

        /// <summary>
        /// Both start as empty arrays, so a file without these elements gives empty id lists rather
        /// than null.
        /// </summary>
        public string[] SeenFeatureHints { get; set; } = Array.Empty<string>();
        public string[] NoticedFeatureHints { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Indicates if on App start there should be a check if there are new or changed applications installed
        /// </summary>
        public bool CheckForNewOrChangedApplications { get; set; } = true;

        /// <summary>
        /// Contains the list of applications the last time the user executed the tool. This will be used if <see cref="CheckForNewOrChangedApplications"/> is set to true.
        /// </summary>
        public List<string> InstalledApplications { get; set; } = new List<string>();

        #endregion

        public bool UpdateCheckEnabled { get; set; } = true;

        /// <summary>Whether vulnerability findings may refresh the bundled/cached signed catalog automatically.</summary>
        public bool CveDatabaseAutoUpdate { get; set; } = true;

        /// <summary>Whether uninstall/delete/cleanup actions create a snapshot for 1-click restore. On by default.</summary>
        public bool RemovalBackupEnabled { get; set; } = true;

        /// <summary>On window close, hide to the system tray and keep the app running instead of exiting.</summary>
        public bool KeepRunningOnClose { get; set; } = true;

        /// <summary>Launch IxlaRa automatically when the signed-in user logs on (per-user scheduled task). On by default.</summary>
        public bool StartAtSignIn { get; set; } = true;
    }
}
