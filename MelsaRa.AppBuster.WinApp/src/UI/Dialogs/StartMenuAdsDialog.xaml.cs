/*
 * Explains what blocking Start menu ads covers, shows the current blocking state for the session
 * user and lets the user toggle it. The constructor fills two bullet sections from resource text,
 * creates the blocker, ties its disposal to the window closing, and then renders the state. Each
 * click on the action button reads the state afresh, blocks or restores, and renders again,
 * reporting any failure in a message box. Licensed users also get an extra control in the
 * extension section.
 */
using MelsaRa.AppBuster.LibEngine.Tweaks;
using MelsaRa.AppBuster.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.AppBuster.WinApp.UI.Dialogs;

/// <summary>
/// Interaction logic for StartMenuAdsDialog.xaml.
/// </summary>
public partial class StartMenuAdsDialog : Window
{
    /// <summary>
    /// Created for the session user in the constructor and disposed when the window closes.
    /// </summary>
    readonly StartMenuAdsBlocker _Blocker;

    /// <summary>
    /// Initializes a new instance of the <see cref="StartMenuAdsDialog"/> class.
    /// </summary>
    public StartMenuAdsDialog()
    {
        InitializeComponent();

        BuildBulletSection(
            Properties.Resources.StartMenuAds_CanDo,
            CanDoHeading,
            CanDoList);

        BuildBulletSection(
            Properties.Resources.StartMenuAds_CannotDo,
            CannotDoHeading,
            CannotDoList);

        _Blocker = StartMenuAdsBlocker.ForSessionUser();

        // Disposing on Closed keeps the blocker usable for every click while the window is open.
        Closed += (_, _) => _Blocker.Dispose();

        // Names the affected account when the session user is not the account this process runs
        // as.
        if (_Blocker.IsDifferentFromProcessUser)
        {
            OtherUserText.Text = string.Format(
                Properties.Resources.StartMenuAds_OtherUser,
                _Blocker.UserName);
            OtherUserText.Visibility = Visibility.Visible;
        }

        UpdateState();
        OnPremiumInit();

        WindowEx.CenterWindow(this);
    }

    /// <summary>
    /// Adds the premium extension section when a premium license is present.
    /// </summary>
    private void OnPremiumInit()
    {
        if (!Premium.Lib.Licensing.PremiumLicense.IsLicensed)
        {
            return;
        }

        ExtensionSection.Content = new Premium.Lib.UI.Controls.ConsumerPolicyControl();
    }

    /// <summary>
    /// Builds one section out of a bullet list resource.
    /// </summary>
    /// <param name="text">Heading on the first line, then bullet lines.</param>
    /// <param name="heading">Takes the heading.</param>
    /// <param name="list">Takes the bullet points.</param>
    static void BuildBulletSection(string text, TextBlock heading, ItemsControl list)
    {
        // Removing carriage returns first lets CRLF and LF text split the same way.
        string[] lines = text.Replace("\r", string.Empty).Split('\n');
        TextBlockHelper.SetFormattedText(heading, (lines.Length > 0 ? lines[0] : string.Empty));

        List<string> bullets = [];

        // Text wrapped over more than one line belongs to the point it started, so
        // each point stays a single item of its own.
        foreach (string line in lines.Skip(1))
        {
            string value = line.Trim();

            if (value == string.Empty)
            {
                continue;
            }

            // Example: after the heading, the lines "• First", "  goes on", an empty line and "•
            // Second" become the two items "First goes on" and "Second".
            if (value.StartsWith("•"))
            {
                bullets.Add(value.TrimStart('•').Trim());
            }
            else if (bullets.Count > 0)
            {
                bullets[^1] += " " + value;
            }
            else
            {
                // A plain line that comes before any bullet becomes an item of its own rather than
                // being dropped.
                bullets.Add(value);
            }
        }

        list.ItemsSource = bullets;
    }

    /// <summary>
    /// Renders the current state into the info panel and the action button.
    /// </summary>
    void UpdateState()
    {
        StartMenuAdsState state = _Blocker.GetState();

        // Any state other than Blocked or PartiallyBlocked is shown as not blocked.
        StatePanel.Text = state switch
        {
            StartMenuAdsState.Blocked => Properties.Resources.StartMenuAds_State_Blocked,
            StartMenuAdsState.PartiallyBlocked => Properties.Resources.StartMenuAds_State_PartiallyBlocked,
            _ => Properties.Resources.StartMenuAds_State_NotBlocked,
        };

        // Only a partial block is shown as a warning.
        StatePanel.Status = state == StartMenuAdsState.PartiallyBlocked
            ? Shared.Lib.UI.Controls.InfoPanelStatus.Warning
            : Shared.Lib.UI.Controls.InfoPanelStatus.Information;

        // Only a full block offers Allow; a partial block offers Block.
        ActionButton.Content = state == StartMenuAdsState.Blocked
            ? Properties.Resources.StartMenuAds_Allow
            : Properties.Resources.StartMenuAds_Block;
    }

    void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The state is read again instead of trusting the button text, so the action follows
            // the settings as they are at the time of the click.
            if (_Blocker.GetState() == StartMenuAdsState.Blocked)
            {
                _Blocker.Restore();
            }
            else
            {
                _Blocker.Block();
            }
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, and only its message goes to the user.
            Shared.Lib.Base.Logging.Internals.Log?.Error("Changing the Start menu ads settings failed: {0}", ex.ToString());
            MessageBoxEx.Show(
                string.Format(Properties.Resources.StartMenuAds_Error, ex.Message),
                "AppBuster",
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                false);
        }

        // Runs after a failure too, so the panel and button show whatever state the settings are
        // now in.
        UpdateState();
    }

    void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
