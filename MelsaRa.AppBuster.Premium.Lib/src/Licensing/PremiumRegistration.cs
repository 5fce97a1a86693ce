/*
 * Decides when the registration wizard is due from the license status, and shows it through
 * PremiumLicensing.UseClient. UseClient waits for a pending online check and re-evaluates the
 * license afterwards. ShownThisSession is set before the wizard opens, and both the start and
 * close reminders check it, so they show the wizard at most once per run. The About dialog and the
 * support export read Status plus the client-backed serial number and activation count. These fall
 * back to empty values when registration is not possible.
 */
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.License.RegWizardLib.Logic;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.AppBuster.Premium.Lib.Licensing;

/// <summary>
/// The registration wizard for the Premium license.
///
/// It is shown at application start when the trial is about to run out or no valid license exists, and at close
/// shortly before the trial ends. It appears at most once per session.
/// </summary>
public static class PremiumRegistration
{
    /// <summary>Trial days left at or below which the startup reminder appears.</summary>
    public const int StartReminderDays = 3;

    /// <summary>Trial days left at or below which the close reminder appears.</summary>
    public const int CloseReminderDays = 7;

    /// <summary>
    /// The wizard has been shown in this session, so no reminder shows it a second time.
    /// </summary>
    public static bool ShownThisSession { get; private set; }

    /// <summary>
    /// Shows the registration wizard. centerScreen is for the close reminder, when the main window is no longer shown.
    /// </summary>
    public static void ShowWizard(bool centerScreen = false)
    {
        // Status here may block until the stored license is evaluated, though it is used only for
        // the log line.
        if (!PremiumLicensing.CanRegister)
        {
            Log?.Info("Registration wizard not shown: {0}", PremiumLicensing.Status.Describe());
            return;
        }

        // Set before the client call, so the session counts as shown even when the wizard fails to
        // open.
        ShownThisSession = true;

        IPremiumHost host = PremiumIntegration.Host;

        PremiumLicensing.UseClient(client =>
        {
            RegWizardInfo wizardInfo = new(client)
            {
                AllowOverdueTrial = true,
                BuyNowCallback = host.OpenBuyNow,
                OpenHomePageCallback = host.OpenHomePage,
                ProductIcon = host.ApplicationIconUri,
                ProductName = host.ProductNameLong,

                // The revision is an internal build counter and is left out of the reported version.
                ProductVersion = WithoutRevision(host.ProductVersion),
            };

            // ShowDialog blocks until the wizard is closed. UseClient then re-evaluates the
            // license and raises StatusChanged if the wizard changed it.
            new RegWizard(wizardInfo, () => { }).ShowDialog(centerScreen);
        },
        "the registration wizard");
    }

    /// <summary>
    /// Decides whether the startup reminder appears for the given license status. It appears when the trial has
    /// StartReminderDays or fewer days left, when the trial has expired, or when there is no valid license.
    /// </summary>
    public static bool IsDueAtStart(LicenseStatus status)
        => status.State switch
        {
            LicenseState.Unlicensed or LicenseState.TrialExpired => true,
            LicenseState.Trial => status.TrialDaysLeft <= StartReminderDays,
            _ => false,
        };

    /// <summary>Decides whether the close reminder appears for the given license status. It appears when the trial has CloseReminderDays or fewer days left.</summary>
    public static bool IsDueAtClose(LicenseStatus status)
        => status.State == LicenseState.Trial && status.TrialDaysLeft <= CloseReminderDays;

    /// <summary>
    /// Shows the startup wizard when it is due. It appears at most once per session and only when registration is possible.
    /// </summary>
    public static void ShowAtStartIfDue(LicenseStatus status)
    {
        // Checked before the status, so a second call in the same session returns at once.
        if (ShownThisSession || !PremiumLicensing.CanRegister)
            return;

        if (IsDueAtStart(status))
            ShowWizard();
    }

    /// <summary>
    /// Shows the close wizard when it is due and has not been shown in this session. It is centered on screen when the
    /// main window is not visible.
    /// </summary>
    public static void ShowAtCloseIfDue(bool mainWindowVisible)
    {
        if (ShownThisSession || !PremiumLicensing.CanRegister)
            return;

        // Unlike the start reminder, the status is read here and may block until evaluated. A
        // trial with 7 days left shows the wizard; one with 8 does not.
        if (IsDueAtClose(PremiumLicensing.Status))
            ShowWizard(centerScreen: !mainWindowVisible);
    }

    /// <summary>
    /// Fills the license part of the About dialog from the Premium license. Other states keep the unlicensed display.
    /// </summary>
    public static void FillAboutParameters(AboutDialog.Parameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        LicenseStatus status = PremiumLicensing.Status;

        // Any state other than the three below leaves parameters as they were.
        switch (status.State)
        {
            case LicenseState.Trial:
            // An expired trial uses the trial display with its past end date, converted from UTC
            // to local time.
            case LicenseState.TrialExpired:
                parameters.LicenseValidity = AboutDialog.Parameters.LicenseValidityEnum.TrialValid;
                parameters.LicenseEndTimeLocal = status.EndTimeUtc?.ToLocalTime();
                break;

            case LicenseState.Licensed:
                parameters.LicenseValidity = AboutDialog.Parameters.LicenseValidityEnum.LicenseValid;
                // Empty when the client cannot be read, because SerialNoWithDashes returns an
                // empty string on failure.
                parameters.LicenseSerialNoWithDashes = PremiumLicensing.SerialNoWithDashes();
                parameters.LicenseEndTimeLocal = null;
                parameters.RevokeLicenseCallback = Revoke;
                break;
        }
    }

    /// <summary>
    /// Adds license details to the support export.
    /// </summary>
    public static void AddSupportText(SupportText supportText)
    {
        ArgumentNullException.ThrowIfNull(supportText);

        // Activations queries the client under Gate and gives null when it cannot be read, which
        // drops the Activations line.
        foreach ((string name, string value) in SupportLines(PremiumLicensing.Status, PremiumLicensing.Activations()))
            supportText.AddText(name, value);
    }

    /// <summary>
    /// Builds the support export lines for a license status. It can be tested without the client.
    /// </summary>
    internal static IEnumerable<(string, string)> SupportLines(
        LicenseStatus status, (int current, int max)? activations)
    {
        yield return ("Edition", "Premium");
        yield return ("License state", status.Describe());

        // Lines are produced lazily in this order. For example, (2, 3) adds the line "2 of 3"
        // between the state and the product ID.
        if (activations.HasValue)
            yield return ("Activations", $"{activations.Value.current} of {activations.Value.max}");

        yield return ("Product ID", PremiumProduct.ProductID.ToString());
    }

    /// <summary>
    /// Revokes the license. The revoke button in the About dialog calls this.
    /// </summary>
    public static void Revoke()
        => PremiumLicensing.UseClient(client => client.RevokeLicense(), "revoking the license");

    /// <summary>Returns the version without its revision, or null when it cannot be parsed.</summary>
    internal static Version WithoutRevision(string version)
    {
        if (!Version.TryParse(version, out Version parsed))
            return null;

        return new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
    }
}
