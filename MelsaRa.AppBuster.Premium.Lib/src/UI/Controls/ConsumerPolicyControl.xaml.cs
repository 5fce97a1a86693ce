/*
 * Shows the consumer-experiences policy state on supported editions and toggles it on click. The
 * constructor decides visibility from the edition ID and reads the state once. Each click re-reads
 * the state, calls MachinePolicies.Apply to set or remove the policy, and then refreshes the
 * status text and button whatever the outcome. The button is flagged as needing elevation in the
 * same case where Apply routes through the host's elevation service: a non-administrator with a
 * service present.
 */
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Properties;
using MelsaRa.AppBuster.Premium.Lib.Tweaks;
using MelsaRa.Shared.Lib.Base.Dialogs;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.AppBuster.Premium.Lib.UI.Controls
{
    /// <summary>
    /// Optional consumer-experiences policy (Enterprise / Education only): sets or removes the
    /// <c>DisableWindowsConsumerFeatures</c> machine policy via one elevated broker call.
    /// </summary>
    public partial class ConsumerPolicyControl : UserControl
    {
        /// <summary>
        /// Used here only to read the state; changes go through MachinePolicies.Apply, which builds
        /// its own policy object.
        /// </summary>
        private readonly ConsumerFeaturesPolicy _Policy = ConsumerFeaturesPolicy.ForLocalMachine();

        public ConsumerPolicyControl()
        {
            InitializeComponent();
            Dialog.SetRequiresElevation(PolicyButton, !UserRole.IsAdministrator && PremiumIntegration.Host.ElevationService != null);
            // On an unsupported edition, or when the edition cannot be read, the control stays
            // collapsed as declared in XAML and never reads the policy.
            if (ConsumerFeaturesPolicy.IsSupportedEdition(ConsumerFeaturesPolicy.CurrentEditionId()))
            {
                Visibility = Visibility.Visible;
                UpdatePolicyState();
            }
        }

        /// <summary>Reads the current state and updates the status line and button labels.</summary>
        private void UpdatePolicyState()
        {
            ConsumerFeaturesPolicyState state;
            try
            {
                state = _Policy.GetState();
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Info("Reading the consumer experiences policy failed: {0}", ex.Message);
                // A failed read is shown as managed, which disables the button, so no change is
                // attempted on a state that could not be read.
                state = ConsumerFeaturesPolicyState.Managed;
            }
            PolicyStateText.Text = state switch
            {
                ConsumerFeaturesPolicyState.SetByAppBuster => Properties.Resources.ConsumerPolicy_State_Set,
                ConsumerFeaturesPolicyState.Managed => Properties.Resources.ConsumerPolicy_State_Managed,
                _ => Properties.Resources.ConsumerPolicy_State_NotSet
            };
            PolicyButton.Content = state == ConsumerFeaturesPolicyState.SetByAppBuster ? Properties.Resources.ConsumerPolicy_Remove : Properties.Resources.ConsumerPolicy_Set;
            // Managed states cannot be changed from here, since Set would refuse them and Restore
            // would do nothing.
            PolicyButton.IsEnabled = state != ConsumerFeaturesPolicyState.Managed;
        }

        private void PolicyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Set while not set by AppBuster (not set / managed); remove when AppBuster set it.
                var enable = _Policy.GetState() != ConsumerFeaturesPolicyState.SetByAppBuster;
                MachinePolicies.Apply(MachinePolicies.ConsumerFeatures, enable);
            }
            catch (ElevationDeclinedException)
            {
                Logging.Internals.Log?.Info("Consumer experiences policy unchanged: the UAC prompt was declined.");
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Changing the consumer experiences policy failed: {0}", ex.ToString());
                MessageBoxEx.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.ConsumerPolicy_Error, ex.Message),
                    PremiumIntegration.Host.ProductName, MessageBoxButton.OK, MessageBoxImage.Error, false);
            }
            // Runs after success, a declined prompt or an error alike, so the labels show what the
            // registry holds now.
            UpdatePolicyState();
        }
    }
}
