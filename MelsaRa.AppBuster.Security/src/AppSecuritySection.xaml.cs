/*
 * Code-behind of the security section on an app's detail page. It looks up this app in the shared
 * SecurityScanService report, builds an AppSecurityModel and copies the model's values into the
 * named XAML elements. The section refreshes once on construction and again whenever the service
 * raises Changed. It unsubscribes when the control is unloaded. The update button hands the app to
 * SecurityArea.Current, and does nothing while no area is current.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.Security.Properties;
using MelsaRa.AppBuster.Sbom;

namespace MelsaRa.AppBuster.Security
{
    /// <summary>
    /// Der Sicherheits-Abschnitt der App-Detailseite: die Lückenzahl, der
    /// Update-Hinweis und die Treffer mit ihrer Herkunft. Liest aus
    /// dem gerätegemeinsamen Stand von <see cref="SecurityScanService"/> und stellt
    /// sich auf dessen Neubefüllung ein.
    /// </summary>
    public partial class AppSecuritySection : UserControl
    {
        /// <summary>
        /// The app this section shows: the key for looking up its assessment and the target of the
        /// update button.
        /// </summary>
        private readonly AppPackage _App;

        /// <summary>Baut den Abschnitt für <paramref name="app"/>; er aktualisert sich selbst.</summary>
        public AppSecuritySection(AppPackage app)
        {
            InitializeComponent();
            _App = app;

            // Refreshing before subscribing shows the current state at once. The Unloaded handler
            // removes the subscription so the service no longer holds a reference to this control.
            this.Refresh();
            SecurityScanService.Instance.Changed += this.Service_Changed;
            Unloaded += (_, _) => SecurityScanService.Instance.Changed -= this.Service_Changed;
        }

        /// <summary>
        /// BeginInvoke queues Refresh on the control's own Dispatcher, so the UI elements are
        /// touched only on their thread, whatever thread raised Changed.
        /// </summary>
        private void Service_Changed() => this.Dispatcher.BeginInvoke(new System.Action(this.Refresh));

        /// <summary>
        /// Startet die winget-Aktualisierung dieser App über den gemeinsamen Weg
        /// des Sicherheitsbereichs.
        /// </summary>
        private void Update_Click(object sender, RoutedEventArgs e) =>
            SecurityArea.Current?.StartUpdate([this._App]);

        private void Refresh()
        {
            SecurityScanService service = SecurityScanService.Instance;
            // An app counts as assessed only when a report exists and its library analysis is no
            // longer pending. Until then, an app without hits gets the not-assessed message
            // instead of the "none found" message.
            bool assessed = service.Report is not null && !service.Report.LibrariesPending;
            AppSecurityModel model = AppSecurityModel.From(service.Report?.Find(this._App), assessed, SecurityIntegration.Host.WingetUsable);

            this.TitleText.Text = model.Title; // z. B. „Sicherheitslücken (3)“
            this.MessageText.Text = model.Message ?? string.Empty;
            this.MessageText.Visibility = model.Message is null ? Visibility.Collapsed : Visibility.Visible;

            this.UpdateBanner.Visibility = model.UpdateText is null ? Visibility.Collapsed : Visibility.Visible;
            this.UpdateText.Text = model.UpdateText ?? string.Empty;
            // The Good or Partial palette color is reused at alpha 38 of 255, about 15 percent, as
            // a faint banner tint. The cast requires both palette entries to be SolidColorBrush.
            Color tone = ((SolidColorBrush)(model.UpdateFixesAll ? SeverityPalette.Good : SeverityPalette.Partial)).Color;
            this.UpdateBanner.Background = new SolidColorBrush(Color.FromArgb(38, tone.R, tone.G, tone.B));

            // The table is collapsed when there are no rows, which includes every message-only
            // model.
            this.TableScroll.Visibility = model.Rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            this.Rows.ItemsSource = model.Rows;
        }
    }
}
