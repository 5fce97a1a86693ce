/*
 * Builds a SettingsModel page by page over a clone of the user's settings, shows it through the
 * shared SettingsDialog, and packs the outcome into a Result. Every row reads and writes that one
 * clone through Getter and Setter lambdas, so all pages share a single working copy. Pages are
 * added in a fixed order: general, updates, winget, recording, the Premium autostart page, then
 * logging. Helper methods collect the Premium rows into lists before their group is added. After
 * the dialog closes, the change flags are computed against the original settings and stay false
 * unless the dialog was confirmed.
 */
using MelsaRa.AppBuster.LibEngine.Support;
using MelsaRa.AppBuster.Premium.Lib.Licensing;
using MelsaRa.AppBuster.Premium.Lib.Profiles;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Properties;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Settings;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using PremiumResources = MelsaRa.AppBuster.Premium.Lib.Properties.Resources;
using MelsaRa.AppBuster.WinApp.Globals;

namespace MelsaRa.AppBuster.WinApp.UI.Dialogs
{
    /// <summary>
    /// The app's settings dialog. Every page is assembled from the shared
    /// MelsaRa.Shared.Lib.UI.Settings catalogue; the dialog edits a clone
    /// of the settings and hands that clone back in the result.
    /// </summary>
    public static class AppSettingsDialog
    {
        /// <summary>The autostart page's glyph (Segoe MDL2 \uE7E8).</summary>
        private static readonly string AutostartGlyph = '\uE7E8'.ToString();

        /// <summary>The winget page's glyph (Segoe MDL2 \uE896).</summary>
        private static readonly string WingetGlyph = '\uE896'.ToString();

        /// <summary>The recording page's glyph (Segoe MDL2 \uE81C).</summary>
        private static readonly string RecordingGlyph = '\uE81C'.ToString();

        /// <summary>
        /// Outcome of Show. Every flag other than Confirmed is combined with Confirmed, so a caller
        /// can test a flag without checking Confirmed as well.
        /// </summary>
        public sealed class Result
        {
            /// <summary>
            /// Holds exactly what SettingsDialog.Show returned.
            /// </summary>
            public bool Confirmed { get; init; }
            /// <summary>
            /// The working copy. It is returned even when the dialog was not confirmed, so it may
            /// hold edits the user cancelled.
            /// </summary>
            public UserSettings NewUserSettings { get; init; }
            /// <summary>
            /// True only when the dialog was confirmed and IsIdentical reports that the working
            /// copy differs from the original.
            /// </summary>
            public bool HaveSettingsChanged { get; init; }
            /// <summary>
            /// Taken from the general page's own tracking rather than from comparing the two
            /// settings objects.
            /// </summary>
            public bool LanguageChanged { get; init; }

            /// <summary>The user switched the view mode setting.</summary>
            public bool AppViewModeChanged { get; init; }

            /// <summary>The winget feature toggle was switched.</summary>
            public bool WingetFeatureChanged { get; init; }
        }

        /// <summary>
        /// Appends the autostart page to the model. Show calls it after the recording page is added
        /// and before the log page, which fixes where the autostart page appears.
        /// </summary>
        private static void OnPremiumPages(SettingsModel model, UserSettings edited)
        {
            var autostart = new SettingsPage(
                "autostart",
                PremiumResources.Settings_Autostart_Title,
                AutostartGlyph);
            autostart.AddParagraph(PremiumResources.Settings_Autostart_Info);
            autostart.AddGroup(
                new SettingsToggle
                {
                    Key = "autostart.enabled",
                    Title = PremiumResources.Settings_Autostart_Enabled,
                    Description = PremiumResources.Settings_Autostart_Enabled_Hint,
                    Getter = () => edited.StartAtSignIn,
                    Setter = value =>
                        edited.StartAtSignIn = value
                });
            model.Pages.Add(autostart);
        }

        /// <summary>
        /// The recording page's Premium rows, after the plain Enabled row the
        /// page already has. Background recording is only enabled with a
        /// Premium license and with recording switched on; otherwise the row
        /// shows the reason.
        /// </summary>
        private static void OnPremiumRecordingItems(List<SettingsItem> items, UserSettings edited)
        {
            // Explain checks the license first. Without a license it returns the Premium message
            // whatever RecordInstallations holds. With a license and recording off it gives the
            // needs-recording message. With a license and recording on it gives null, the one case
            // where EnabledWhen is true.
            items.Add(new SettingsToggle
            {
                Key = "recording.background",
                Title = PremiumResources.Tray_Recording_Setting,
                Description = PremiumResources.Tray_Recording_Setting_Hint,
                Getter = () => edited.BackgroundRecordingEnabled,
                Setter = value =>
                    edited.BackgroundRecordingEnabled = value,
                EnabledWhen = () => PremiumLicense.IsLicensed && edited.RecordInstallations,
                Explain = () => PremiumLicense.IsLicensed
                    ? (edited.RecordInstallations
                        ? null
                        : PremiumResources.Tray_Recording_NeedsRecording)
                    : PremiumResources.Tray_Recording_NeedsPremium
            });
        }

        /// <summary>
        /// The General page's Premium rows: keep running when the main window
        /// is closed.
        /// </summary>
        private static void OnPremiumGeneralItems(List<SettingsItem> items, UserSettings edited)
        {
            items.Add(new SettingsToggle
            {
                Key = "general.keeprunningonclose",
                Title = PremiumResources.Tray_Close_Setting,
                Description = PremiumResources.Tray_Close_Setting_Hint,
                Getter = () => edited.KeepRunningOnClose,
                Setter = value =>
                    edited.KeepRunningOnClose = value
            });
        }

        /// <summary>
        /// Shows the dialog modally over the given owner and returns what came
        /// out of it. Works on a clone of the passed settings and only hands
        /// that clone back; the passed settings object is never modified.
        /// </summary>
        public static Result Show(
            Window owner,
            UserSettings settings,
            Func<Task> checkForUpdateNow = null,
            string initialPage = null)
        {
            // Every Setter below writes into this clone, and the final comparison depends on the
            // original staying a separate object.
            var edited = settings.Clone<UserSettings>();

            var model = new SettingsModel
            {
                InitialPageKey = initialPage,
                Title = Resources.SettingsDialog_Title,
                HelpID = 102
            };
            // The returned general page is kept so that rows can be added to its Page and its
            // LanguageChanged and ViewModeChanged flags can be read after the dialog closes.
            var general = model.AddGeneralPage(
                edited,
                SharedGlobals.Localizations,
                new GeneralSettingsPageOptions
                {
                    Hosting = AppConfig.Hosting,
                    ViewModes = GeneralSettingsPage.AllViewModes
                });

            // The policy is read once, when the page is built. While it turns
            // the hints off, the toggle shows off and is disabled, but the
            // stored value in the working copy is kept.
            bool hintsOffByPolicy = FeatureHintPolicy.IsTurnedOff();

            general.Page.AddGroup(
                new SettingsToggle
                {
                    Key = "general.featurehints",
                    Title = Resources.Settings_FeatureHints,
                    Description = Resources.Settings_FeatureHints_Hint,
                    Getter = () => edited.ShowFeatureHints && !hintsOffByPolicy,
                    Setter = value =>
                        edited.ShowFeatureHints = value,
                    EnabledWhen = () => !hintsOffByPolicy,
                    Explain = () => hintsOffByPolicy
                        ? Resources.Settings_FeatureHints_Policy : null
                });

            // The helper fills this list, and a group is added only when it produced rows, so an
            // empty list adds no empty group.
            var generalItems = new List<SettingsItem>();
            OnPremiumGeneralItems(generalItems, edited);
            if(generalItems.Count > 0)
            {
                general.Page.AddGroup(generalItems.ToArray());
            }

            model.AddUpdatePage(
                edited,
                new UpdateSettingsPageOptions
                {
                    GetLastCheckUtc = () => AppConfig.UserSettings.LastUpdateCheckUtc,
                    GetAvailableVersion = () => System.Version.TryParse(AppConfig.UserSettings.UpdateAvailableVersion, out var availableVersion)
                        ? availableVersion : null,
                    CheckNow = checkForUpdateNow == null ? null : async openDialog =>
                    {
                        await checkForUpdateNow();
                        openDialog.Refresh();
                    }
                });

            var wingetPage = new SettingsPage(
                "winget",
                Resources.Settings_Tab_Winget,
                WingetGlyph);
            wingetPage.AddParagraph(Resources.Settings_Tab_Winget_Info);
            wingetPage.AddGroup(
                new SettingsToggle
                {
                    Key = "winget.enabled",
                    Title = Resources.Settings_Winget_Enable,
                    Description = Resources.Settings_Winget_Enable_Hint,
                    Getter = () => edited.WingetFeatureEnabled,
                    Setter = value =>
                        edited.WingetFeatureEnabled = value,
                    EnabledWhen = () => AppConfig.IsWingetAvailable,
                    Explain = () => AppConfig.IsWingetAvailable
                        ? null : Resources.Settings_Winget_NotInstalled
                });
            model.Pages.Add(wingetPage);

            var recordingPage = new SettingsPage(
                "recording",
                Resources.InstallLog_Title,
                RecordingGlyph);
            recordingPage.AddParagraph(Resources.InstallLog_Description);
            // The plain Enabled row comes first and OnPremiumRecordingItems appends after it. The
            // background row's EnabledWhen and Explain read the RecordInstallations value that
            // this row sets.
            var recordingItems = new List<SettingsItem>
            {
                new SettingsToggle
                {
                    Key = "recording.enabled",
                    Title = Resources.InstallLog_Enabled,
                    Description = Resources.InstallLog_Retention,
                    Getter = () => edited.RecordInstallations,
                    Setter = value =>
                        edited.RecordInstallations = value
                }
            };
            OnPremiumRecordingItems(recordingItems, edited);
            recordingPage.AddGroup(recordingItems.ToArray());
            model.Pages.Add(recordingPage);

            OnPremiumPages(model, edited);

            // Last page: the stock log settings.
            model.AddLogPage(edited);

            // Blocks until the dialog closes, and ok gates every flag in the result.
            bool ok = SettingsDialog.Show(model, owner);

            return new Result
            {
                Confirmed = ok,
                NewUserSettings = edited,
                HaveSettingsChanged = ok && !settings.IsIdentical(edited),
                LanguageChanged = ok && general.LanguageChanged,

                AppViewModeChanged = ok && general.ViewModeChanged,
                WingetFeatureChanged = ok && (settings.WingetFeatureEnabled != edited.WingetFeatureEnabled),
            };
        }
    }
}
