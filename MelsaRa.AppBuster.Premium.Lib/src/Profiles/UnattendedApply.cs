/*
 * Applies a profile file without the main window and turns the outcome into a process exit code.
 * Run checks administrator rights, then the license, then loads the profile. It then initialises
 * the app list for the current user's SID, asks about a restore point, and hands the profile to
 * ProfileApplier, with EngineActions doing the removals and settings. Each return goes through
 * Finish so the exit code is logged, and any unexpected exception becomes ExitFailed. The quiet
 * flag only suppresses message boxes; logging happens either way.
 */
using System;
using System.Linq;
using System.Windows;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.Support;
using MelsaRa.AppBuster.LibEngine.Tweaks;
using MelsaRa.AppBuster.LibEngine.Undo;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Licensing;
using MelsaRa.AppBuster.Premium.Lib.Properties;
using MelsaRa.AppBuster.Premium.Lib.UI;
using MelsaRa.AppBuster.Premium.Lib.Undo;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.AppBuster.Premium.Lib.Profiles;

/// <summary>
/// Runs a profile silently, without the main window: the endpoint provisioning path. It writes
/// to the log and answers the deployment tool with an exit code (0 done, 3010 done with a restart
/// pending, otherwise one of the ProfilesCommandLine error codes).
/// </summary>
public static class UnattendedApply
{
    private static IPremiumHost Host => PremiumIntegration.Host;

    /// <param name="quiet">Don't show any message box.</param>
    public static int Run(string? file, bool quiet)
    {
        // Worked out once and passed both to ProfileApplier and to EngineActions, so per-user
        // settings are skipped under SYSTEM.
        var runningAsSystem = IsRunningAsSystem();
        Internals.Log?.Info("Unattended apply of '{0}' (quiet: {1}, no restore point: {2}, running as SYSTEM: {3}, log: {4})",
            file, quiet, Host.NoRestorePoint, runningAsSystem, Host.LogFilePath);

        try
        {
            // Starting as SYSTEM is fine. It only disables the per-user settings, which
            // would reach the wrong profile.
            if (!UserRole.IsAdministrator)
            {
                Internals.Log?.Info("Unattended apply refused: AppBuster does not run with administrator rights.");
                ShowError(quiet, Resources.Apply_ElevationRequired);
                return Finish(ProfilesCommandLine.ExitNoElevation);
            }
            // Checked only after elevation. IsLicensed may block on an online validation.
            if (!IsLicensed())
            {
                Internals.Log?.Info("Unattended apply refused: {0}", PremiumLicense.Source);
                ShowError(quiet, Resources.Apply_NotLicensed);
                return Finish(ProfilesCommandLine.ExitNotLicensed);
            }
            // The licence may have been validated online just now.
            RemovalRestore.ConfigureBackup();

            ConfigurationProfile profile;
            try
            {
                // Only ProfileFormatException is mapped to ExitInvalidFile. Any other exception
                // from Load reaches the outer catch and yields ExitFailed.
                profile = ConfigurationProfileSerializer.Load(file!);
            }
            catch (ProfileFormatException error)
            {
                Internals.Log?.Info("Unattended apply refused: invalid profile ({0}): {1}", error.Error, error.Message);
                ShowError(quiet, string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Resources.ProfileImport_Invalid, ProfileTexts.ErrorText(error.Error), error.Message));
                return Finish(ProfilesCommandLine.ExitInvalidFile);
            }

            Internals.Log?.Info("Profile: {0} apps, scope {1}, written by {2} at {3}, description: {4}",
                profile.Apps.Count, profile.Scope, profile.CreatedBy ?? "-",
                profile.CreatedAt?.ToString("u", System.Globalization.CultureInfo.InvariantCulture) ?? "-",
                profile.Description ?? "-");

            // The list must be initialised before Apply reads it. The SID is null when the
            // identity has no user SID.
            Host.AppPackageList.Init(System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value);

            // A false answer stops the run before anything is removed.
            if (!Host.AskToCreateRestorePoint())
            {
                Internals.Log?.Info("Unattended apply cancelled at the restore point question.");
                return Finish(ProfilesCommandLine.ExitCancelled);
            }

            var result = ProfileApplier.Apply(profile, Host.AppPackageList, runningAsSystem, new EngineActions(runningAsSystem));

            foreach (var warning in result.Warnings)
            {
                Internals.Log?.Warning("Unattended apply: {0}", warning);
            }
            foreach (var entry in result.Entries)
            {
                Internals.Log?.Info("Unattended apply: {0}", entry);
            }

            // Partial takes precedence: a partial run that also needs a restart returns
            // ExitPartial, not the restart code.
            var exitCode = result.IsPartial ? ProfilesCommandLine.ExitPartial
                         : result.RestartRequired ? ProfilesCommandLine.ExitRestartRequired
                         : ProfilesCommandLine.ExitSucceeded;

            // The removed count includes RemovedRestartRequired entries, so "restart required" is
            // a subset of "removed".
            Internals.Log?.Info("Unattended apply finished: removed {0}, restart required {1}, not found {2}, skipped (not silent) {3}, failed {4}, settings applied {5}, settings skipped {6}.",
                result.Count(ProfileApplyOutcome.Removed) + result.Count(ProfileApplyOutcome.RemovedRestartRequired),
                result.Count(ProfileApplyOutcome.RemovedRestartRequired),
                result.Count(ProfileApplyOutcome.NotFound),
                result.Count(ProfileApplyOutcome.SkippedNotSilent),
                result.Count(ProfileApplyOutcome.Failed),
                result.Count(ProfileApplyOutcome.SettingApplied),
                result.Count(ProfileApplyOutcome.SettingSkipped));

            if (!quiet)
            {
                // The summary uses a warning icon for a partial run and an information icon
                // otherwise.
                MessageBoxEx.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.Apply_Summary,
                        result.Count(ProfileApplyOutcome.Removed) + result.Count(ProfileApplyOutcome.RemovedRestartRequired),
                        result.Count(ProfileApplyOutcome.NotFound),
                        result.Count(ProfileApplyOutcome.SkippedNotSilent),
                        result.Count(ProfileApplyOutcome.Failed),
                        Host.LogFilePath),
                    Host.ProductName, MessageBoxButton.OK,
                    result.IsPartial ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }

            return Finish(exitCode);
        }
        catch (Exception error)
        {
            // The full exception text goes to the log, while the message box shows only the
            // message.
            Internals.Log?.Error("Unattended apply failed: {0}", error.ToString());
            ShowError(quiet, error.Message);
            return Finish(ProfilesCommandLine.ExitFailed);
        }
    }

    private static int Finish(int exitCode)
    {
        Internals.Log?.Info("Unattended apply: exit code {0}.", exitCode);
        return exitCode;
    }

    private static void ShowError(bool quiet, string message)
    {
        if (!quiet)
        {
            MessageBoxEx.Show(message, Host.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Uses the cached license state first. If it is not licensed, it waits synchronously for
    /// online validation and then reads the state again.
    /// </summary>
    private static bool IsLicensed()
    {
        if (PremiumLicense.IsLicensed)
        {
            return true;
        }
        PremiumLicensing.ValidateOnlineAsync().GetAwaiter().GetResult();
        return PremiumLicense.IsLicensed;
    }

    /// <summary>True when this process runs as LocalSystem.</summary>
    private static bool IsRunningAsSystem()
    {
        // Any failure while reading the identity is treated as not running as SYSTEM.
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return identity.IsSystem;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Callbacks ProfileApplier uses to act on the machine, fixed to the SYSTEM flag worked out in
    /// Run.
    /// </summary>
    private sealed class EngineActions : IProfileApplyActions
    {
        private readonly bool _RunningAsSystem;

        public EngineActions(bool runningAsSystem) => _RunningAsSystem = runningAsSystem;

        /// <summary>
        /// Passes no elevation, because Run has already required administrator rights, and runs the
        /// quiet uninstaller, as nobody answers an uninstaller's window here. While a removal backup
        /// is active the app is saved first; a failed backup throws and the app is not removed. The
        /// return value is the app's RestartRequired flag after the uninstall.
        /// </summary>
        public bool Remove(AppPackage app, AppPackage.RemovalType removalType)
        {
            RemovalBackup.Current?.SaveBefore(app);
            app.Uninstall(removalType, elevation: null, quiet: true);
            return app.RestartRequired;
        }

        // Running as SYSTEM there is no signed-in user to reach: HKCU under the SYSTEM hive is not
        // theirs, and there is no profile for the Start menu setting.
        public string? SetStartMenuAdsBlocked(bool blocked)
        {
            // A returned text is the reason the setting was skipped; null means it was applied.
            if (_RunningAsSystem)
            {
                return "it is a per-user setting and there is no signed-in user when running as SYSTEM";
            }
            // The blocker is disposed when the method returns.
            using var blocker = StartMenuAdsBlocker.ForSessionUser();
            if (blocked)
            {
                blocker.Block();
            }
            else
            {
                blocker.Restore();
            }
            return null;
        }

        public void SetFeatureHintsShown(bool show) => FeatureHintPolicy.Set(show);
    }
}
