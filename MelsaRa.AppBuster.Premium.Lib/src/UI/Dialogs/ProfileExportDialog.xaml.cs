/*
 * Collects profile settings for a given list of apps and writes them to a file the user picks. The
 * constructor preselects the scope from an imported scope or the session's last choice, and offers
 * the Start menu ad option only when ads are blocked now. On Export, ProfileBuilder.Build turns
 * the apps into a profile plus a list of skipped apps, and the enforce flag is set on that
 * profile. After the save dialog, the serializer writes the profile, and the dialog closes with a
 * true result only when the save succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Profiles;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.Shared.Lib.Base;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.AppBuster.Premium.Lib.UI.Dialogs;

/// <summary>
/// The export dialog: given the apps to put into the profile, it asks for
/// the scope and any description, then writes the JSON file.
/// </summary>
public partial class ProfileExportDialog : Window
{
    private readonly IReadOnlyList<AppPackage> _Apps;

    /// <summary>
    /// Remember the last choice for the session.
    /// </summary>
    private static ProfileScope _LastScope = ProfileScope.AllUsers;
    /// <summary>
    /// Static, so every instance in the process shares it; both remembered values are written only
    /// after the user confirms the save dialog, so cancelling there keeps the earlier choices.
    /// </summary>
    private static bool _LastEnforce = false;

    public ProfileExportDialog(IReadOnlyList<AppPackage> apps, bool startMenuAdsBlocked,
        ProfileScope? importedScope = null)
    {
        InitializeComponent();
        _Apps = apps;

        // A scope taken from an imported profile wins over the session's last choice.
        ProfileScope scopeChoice = importedScope ?? _LastScope;

        DescriptionText.Text = string.Format(CultureInfo.CurrentCulture,
            Properties.Resources.ProfileExport_Description, apps.Count);

        // All three radios are set from the same value, so the one matching scopeChoice starts
        // checked.
        ScopeCurrentUser.IsChecked = (scopeChoice == ProfileScope.CurrentUser);
        ScopeAllUsers.IsChecked = (scopeChoice == ProfileScope.AllUsers);
        ScopeMachine.IsChecked = (scopeChoice == ProfileScope.Machine);

        // When ads are not blocked now, the box is both disabled and unchecked, and
        // ExportButton_Click then leaves the setting out of the profile.
        StartMenuAdsCheckBox.IsEnabled = startMenuAdsBlocked;
        StartMenuAdsCheckBox.IsChecked = startMenuAdsBlocked;
        EnforceCheckBox.IsChecked = _LastEnforce;

        WindowEx.CenterWindow(this);
    }

    private ProfileScope SelectedScope
    {
        get
        {
            // If neither Current user nor Machine is checked, All users is the fallback, the same
            // as the session default.
            if ((ScopeCurrentUser.IsChecked == true)) return ProfileScope.CurrentUser;
            if ((ScopeMachine.IsChecked == true)) return ProfileScope.Machine;
            return ProfileScope.AllUsers;
        }
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        ProfileScope scope = SelectedScope;
        bool enforce = (EnforceCheckBox.IsChecked == true);

        // Only claim the Start menu ads when the toggle can be on and is on.
        bool? startMenuAdsBlocked =
            (StartMenuAdsCheckBox.IsEnabled && (StartMenuAdsCheckBox.IsChecked == true)) ? true : null;

        // The profile is built before the save dialog opens; Build takes no enforce flag, so it is
        // set on the result afterwards.
        ProfileBuildResult result = ProfileBuilder.Build(
            _Apps,
            scope,
            PremiumIntegration.Host.ProductNameLong + " " + PremiumIntegration.Host.ProductVersion,
            DateTimeOffset.Now,
            DescriptionBox.Text,
            startMenuAdsBlocked);

        result.Profile.Enforce = enforce;

        SaveFileDialog dlg = new()
        {
            Title = Properties.Resources.ProfileExport_SaveDialogTitle,
            FileName = "AppBuster-profile_" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            DefaultExt = ".json",
            Filter = Properties.Resources.Profile_FileFilter,
            AddExtension = true,
            OverwritePrompt = true,
        };
        // Cancel in the save dialog leaves this dialog open, with nothing written or remembered.
        if (dlg.ShowDialog(this) != true) return;

        // Remember the choices for the session.
        _LastScope = scope;
        _LastEnforce = enforce;

        Logging.Internals.Log?.Info(
            "Exporting configuration profile: {0} apps ({1} skipped), scope {2}, enforce {3}, Start menu ads {4}, file: {5}",
            result.Profile.Apps.Count, result.Skipped.Count, scope, enforce,
            startMenuAdsBlocked?.ToString() ?? "unchanged", dlg.FileName);

        foreach (AppPackage skipped in result.Skipped)
        {
            Logging.Internals.Log?.Info("Not in the profile (leftover or no identity): {0} [{1}]",
                skipped.DisplayName, skipped.ComponentType);
        }

        try
        {
            // The inner finally clears the wait cursor before any message box appears, whether
            // Save returns or throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                ConfigurationProfileSerializer.Save(result.Profile, dlg.FileName);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            string message = string.Format(CultureInfo.CurrentCulture,
                Properties.Resources.ProfileExport_Success, result.Profile.Apps.Count, dlg.FileName);
            if (result.Skipped.Count > 0)
            {
                message += Environment.NewLine + Environment.NewLine +
                    string.Format(CultureInfo.CurrentCulture,
                        Properties.Resources.ProfileExport_Skipped, result.Skipped.Count);
            }

            MessageBoxEx.Show(message, Properties.Resources.ProfileExport_Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            // Only a successful save sets DialogResult, which closes the dialog; after an error it
            // stays open for another try.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error("Exporting the configuration profile failed: {0}", ex.ToString());
            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.ProfileExport_Error, ex.Message),
                Properties.Resources.ProfileExport_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
