/*
 * Shows whether keep-removed enforcement is on and lets the user switch it with one button.
 * UpdateState derives the panel text and the button caption from the profile that Enforcement
 * loads. It runs after construction and after every button click, whatever the outcome. Turning on
 * goes through a file picker, loads and validates the chosen profile, and only then passes the
 * file path to Enforcement.TurnOn, while turning off needs no input. Errors from either path are
 * logged and shown by the click handler.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.KeepRemoved;
using MelsaRa.AppBuster.Premium.Lib.Profiles;
using MelsaRa.AppBuster.Premium.Lib.Properties;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.AppBuster.Premium.Lib.UI.Dialogs;

/// <summary>
/// The dialog for "Keep removed apps removed" (see <see cref="Enforcement"/>): it shows whether
/// enforcement is on and which profile it uses, and lets the user turn it on with a profile or off.
/// </summary>
public partial class EnforcementDialog : Window
{
    public EnforcementDialog()
    {
        InitializeComponent();

        this.UpdateState();

        MelsaRa.Shared.Lib.UI.Support.WindowEx.CenterWindow(this);
    }

    private void UpdateState()
    {
            // The profile is loaded only when enforcement reports on. A null profile, whether
            // enforcement is off or LoadProfile returned null, shows the off state.
            ConfigurationProfile? Profile = Enforcement.IsOn ? Enforcement.LoadProfile() : null;

        if (Profile == null)
        {
            this.StatePanel.Text = Properties.Resources.Enforcement_State_Off;
            this.StatePanel.Status = MelsaRa.Shared.Lib.UI.Controls.InfoPanelStatus.Default;
            this.ActionButton.Content = Properties.Resources.Enforcement_TurnOn;

            return;
        }

        // The panel names the profile by its Description, or by the profile's file name when the
        // description is blank, and shows the count of enforced apps.
        this.StatePanel.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Enforcement_State_On,
                                             string.IsNullOrWhiteSpace(Profile.Description)
                                                 ? Path.GetFileName(Enforcement.ProfilePath)
                                                 : Profile.Description,
                                             EnforcementCheck.CountEnforcedApps(Profile));
        this.StatePanel.Status = MelsaRa.Shared.Lib.UI.Controls.InfoPanelStatus.Default;
        this.ActionButton.Content = Properties.Resources.Enforcement_TurnOff;
    }

    private void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The branch is chosen from Enforcement.IsOn at the time of the click, not from the
            // button caption.
            if (Enforcement.IsOn)
            {
                Enforcement.TurnOff("turned off by the user", true);
            }
            else
            {
                this.TurnOn();
            }
        }
        catch (Exception Ex)
        {
            // Errors from TurnOff, from Enforcement.TurnOn and from profile loading (other than
            // format errors) all end up here.
            Internals.Log?.Error("Changing keep removed apps removed failed: {0}", Ex.ToString());

            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Enforcement_Error, Ex.Message),
                               PremiumIntegration.Host.ProductName,
                               MessageBoxButton.OK,
                               MessageBoxImage.Error);
        }

        // This runs after success, cancellation and failure alike, so the caption follows
        // Enforcement's current state.
        this.UpdateState();
    }

    private void TurnOn()
    {
        OpenFileDialog Dialog = new OpenFileDialog
                  {
                      Title = Properties.Resources.ProfileImport_OpenDialogTitle,
                      DefaultExt = ".json",
                      Filter = Properties.Resources.Profile_FileFilter,
                      Multiselect = false
                  };

        // Cancelling the picker returns without any change.
        if (Dialog.ShowDialog(this) != true)
        {
            return;
        }

        ConfigurationProfile Profile;

        try
        {
            // Only ProfileFormatException is handled here. Other load errors reach the catch in
            // the click handler.
            Profile = ConfigurationProfileSerializer.Load(Dialog.FileName);
        }
        catch (ProfileFormatException Ex)
        {
            Internals.Log?.Info("Enforcement profile '{0}' rejected ({1}): {2}", Dialog.FileName, Ex.Error, Ex.Message);

            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.ProfileImport_Invalid,
                                             ProfileTexts.ErrorText(Ex.Error), Ex.Message),
                               Properties.Resources.Enforcement_Title,
                               MessageBoxButton.OK,
                               MessageBoxImage.Warning);

            return;
        }

        // A profile that loads but has no enforced entries is rejected with an information
        // message, and enforcement stays off.
        if (!EnforcementCheck.HasEnforcedEntries(Profile))
        {
            MessageBoxEx.Show(Properties.Resources.Enforcement_NoEnforcedEntries,
                               Properties.Resources.Enforcement_Title,
                               MessageBoxButton.OK,
                               MessageBoxImage.Information);

            return;
        }

        // Enforcement receives the file path, not the loaded profile. The profile loaded here
        // serves only for validation.
        Enforcement.TurnOn(Dialog.FileName);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
