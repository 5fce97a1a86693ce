/*
 * Runs the paid-edition offer from one button. If the edition is already installed, it is started
 * at once; otherwise a resolve step chooses between opening a web page and downloading a file. A
 * downloaded file has its signature checked. An MSI then goes through InstallPremiumAsync, and any
 * other file is launched directly. InstallPremiumAsync checks the MSI again while holding it open,
 * installs it, finds the installed executable and checks its signature before StartAndClose starts
 * it. The download service and cancellation source live for one click only, and the two flags
 * drive both the UI state and the close guard.
 */
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Promotion;
using MelsaRa.AppBuster.WinApp.Properties;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.AppBuster.WinApp.Globals;

namespace MelsaRa.AppBuster.WinApp.UI.Dialogs
{
    /// <summary>
    /// The "Upgrade to Premium" dialog: downloads AppBuster Premium, verifies
    /// it, installs it and starts it.
    /// </summary>
    public partial class PremiumOfferDialog : Window
    {
        /// <summary>Downloads, verifies and cleans up the installer; null when no download is running.</summary>
        private UpgradeDownloadService? _DownloadService;
        /// <summary>Cancels the download; null when no download is running.</summary>
        private CancellationTokenSource? _Cts;

        /// <summary>True while the download is running, including its verification.</summary>
        private bool _IsDownloading;

        /// <summary>
        /// True while the MSI installation runs. Closing the window is blocked during
        /// the MSI installation.
        /// </summary>
        private bool _IsInstalling;

        /// <summary>The Windows error code for a canceled operation, e.g. a refused UAC prompt.</summary>
        private const int ErrorCancelled = 1223;

        public PremiumOfferDialog()
        {
            InitializeComponent();
            this.CenterWindow();

            // Or-ing keeps a cancel already set by any other Closing handler. Only the install
            // phase blocks closing; closing is not refused while a download runs.
            Closing += (_, e) => e.Cancel |= _IsInstalling;
        }

        /// <summary>
        /// Downloads and installs AppBuster Premium. The dialog stays open while downloading.
        /// </summary>
        private async void GetPremiumButton_Click(object sender, RoutedEventArgs e)
        {
            // _IsDownloading is set only once the download itself starts. Disabling the button
            // right after this check is what guards the earlier lookup and resolve steps against a
            // second click.
            if (_IsDownloading)
                return;

            GetPremiumButton.IsEnabled = false;

            // FindExecutable runs off the UI thread. A non-null path means the edition is already
            // present, so it is started without any download and the rest of the click is skipped.
            var existing = await Task.Run(UpgradeOfferInstallation.FindExecutable);
            if (existing != null)
            {
                Internals.Log?.Info("Premium offer: ALRITRA AppBuster Premium is installed already, starting it.");
                StartAndClose(existing);
                return;
            }

            // Each attempt gets a fresh service and cancellation source. The finally block
            // disposes both and nulls the fields, which also turns the Cancel button into a no-op
            // afterwards.
            _DownloadService = new UpgradeDownloadService(SharedGlobals.PremiumOfferStagingPath);
            _Cts = new CancellationTokenSource();
            string? downloaded = null;
            try
            {
                UpgradeResolveResult resolved = await _DownloadService.ResolveUpgradeUriAsync(SharedGlobals.GetPremiumOfferURI(), _Cts.Token);

                // A failed resolve and a non-binary target both end the offer with DialogResult
                // true. The first opens the home page, the second opens the resolved address in
                // the browser.
                if (!resolved.Succeeded)
                {
                    Internals.Log?.Warning("Premium offer: '{0}' did not answer with success; opening the home page.", resolved.ResolvedUri);
                    SharedGlobals.OpenHomePage();
                    DialogResult = true;
                    Close();
                    return;
                }

                if (!resolved.IsBinaryDownload)
                {
                    Browser.OpenURI(resolved.ResolvedUri.ToString());
                    DialogResult = true;
                    Close();
                    return;
                }

                _IsDownloading = true;
                SetDownloadMode(true);
                DownloadStatusText.Text = Properties.Resources.PremiumOffer_DownloadStarting;
                // Progress<T> is created here on the UI thread, so each report is posted back to
                // that thread and ShowProgress can update the controls.
                var progress = new Progress<(long Received, long Total)>(p => ShowProgress(p.Received, p.Total));
                downloaded = await _DownloadService.DownloadAsync(resolved, progress, _Cts.Token);

                DownloadStatusText.Text = Properties.Resources.PremiumOffer_VerifyingSignature;
                // The background lambda captures locals, so it keeps using this attempt's service
                // and file rather than whatever the fields hold when it runs.
                var downloadService = _DownloadService;
                var file = downloaded;
                var signed = await Task.Run(() => downloadService.VerifySignature(file));
                // A bad signature removes the download through Cleanup and returns the dialog to
                // its offer state instead of closing it.
                if (!signed)
                {
                    downloadService.Cleanup();
                    Internals.Log?.Warning("Premium offer: the download '{0}' is not signed by ALRITRA Software; removed.", file);
                    MessageBoxEx.Show(Properties.Resources.PremiumOffer_Error_InvalidSignature, "ALRITRA AppBuster",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    ResetDownloadUI();
                    return;
                }

                // Only MSI packages take the guarded install path. Any other file is handed to
                // LaunchInstaller, and the dialog closes right after that call.
                if (resolved.IsMsi)
                {
                    await InstallPremiumAsync(file, downloadService);
                }
                else
                {
                    Internals.Log?.Info("Premium offer: starting the downloaded installer '{0}'.", downloaded);
                    downloadService.LaunchInstaller(downloaded, false);
                    DialogResult = true;
                    Close();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation removes any partial file and resets the UI without showing a
                // message. It is caught ahead of the general handlers so it never reports as an
                // error.
                _DownloadService?.Cleanup();
                ResetDownloadUI();
            }
            catch (UntrustedDomainException ex)
            {
                // An untrusted-domain failure shows its own message and, unlike the other failure
                // paths, does not call Cleanup.
                Internals.Log?.Warning("Premium offer: {0}", ex.Message);
                MessageBoxEx.Show(Properties.Resources.PremiumOffer_Error_InvalidDomain, "ALRITRA AppBuster",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                ResetDownloadUI();
            }
            catch (Exception ex) when (downloaded != null)
            {
                // The filter on downloaded means this is reached only after the file is complete,
                // e.g. when opening, verifying or installing the MSI throws. The file is kept and
                // its path is shown in the message.
                Internals.Log?.Error("Premium offer: setting up '{0}' failed: {1}", downloaded, ex.Message);
                MessageBoxEx.Show(string.Format(Properties.Resources.PremiumOffer_Error_InstallFailed, ex.Message, downloaded),
                    "ALRITRA AppBuster", MessageBoxButton.OK, MessageBoxImage.Error);
                ResetDownloadUI();
            }
            catch (Exception ex)
            {
                // Any other failure happened before the file was complete, so the partial download
                // is removed.
                Internals.Log?.Error("Premium offer: the download failed: {0}", ex.Message);
                _DownloadService?.Cleanup();
                MessageBoxEx.Show(Properties.Resources.PremiumOffer_Error_DownloadFailed, "ALRITRA AppBuster",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                ResetDownloadUI();
            }
            finally
            {
                // Runs on every exit path, including the early Close calls, so no service or token
                // outlives the click.
                _DownloadService?.Dispose();
                _DownloadService = null;
                _Cts?.Dispose();
                _Cts = null;
            }
        }

        /// <summary>
        /// Runs the MSI installation, through the elevated broker unless this process is an
        /// administrator; null when the user declined the UAC prompt.
        /// </summary>
        private static async Task<MsiInstallResult?> RunMsiexecAsync(string msi)
        {
            var command = new InstallUpgradeOfferCommand { Package = msi };
            ResultResponse response;
            try
            {
                response = App.ElevationService is { } elevation
                    ? await elevation.ExecuteAsync(command)
                    : await Task.Run(() => UpgradeOfferBrokerInstall.HandleInBroker(command));
            }
            catch (ElevationDeclinedException)
            {
                return null;
            }
            return new MsiInstallResult { Success = response.Success, ExitCode = response.ExitCode, RebootRequired = response.RestartRequired, LogFilePath = response.Output };
        }

        /// <summary>
        /// Installs the verified MSI, checks the installation and starts Premium.
        /// </summary>
        private async Task InstallPremiumAsync(string msi, UpgradeDownloadService service)
        {
            // Set first, so the Closing handler refuses to close the window for the whole install.
            // The Cancel button is hidden because the token is not passed on past this point.
            _IsInstalling = true;
            CancelDownloadButton.Visibility = Visibility.Collapsed;
            DownloadProgressBar.IsIndeterminate = true;
            DownloadStatusText.Text = Properties.Resources.PremiumOffer_InstallingStarting;

            MsiInstallResult? result = null;
            bool signed;
            try
            {
                // The file must not change between its verification and its installation.
                using (new FileStream(msi, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The stream is opened with FileShare.Read, so other code can read the file
                    // but cannot write or delete it. The signature checked here is therefore the
                    // one installed while the stream stays open; the click handler's earlier check
                    // ran before this lock.
                    signed = await Task.Run(() => service.VerifySignature(msi));
                    if (signed)
                        result = await RunMsiexecAsync(msi);
                }
            }
            finally
            {
                // Cleared before any Close call below, since the Closing handler would otherwise
                // cancel those closes. An exception thrown above still reaches the click handler's
                // filtered catch, because downloaded is set by then.
                _IsInstalling = false;
                DownloadProgressBar.IsIndeterminate = false;
            }

            if (!signed)
            {
                service.Cleanup();
                Internals.Log?.Warning("Premium offer: the MSI '{0}' changed after its check; removed.", msi);
                MessageBoxEx.Show(Properties.Resources.PremiumOffer_Error_InvalidSignature, "ALRITRA AppBuster",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                ResetDownloadUI();
                return;
            }

            // A null result takes the quiet path: the download is removed and the offer is reset
            // without a message.
            if (result == null)
            {
                service.Cleanup();
                ResetDownloadUI();
                return;
            }

            // On failure the MSI is kept and its path goes into the message. The exit code and log
            // path go only to the log.
            if (!result.Success)
            {
                Internals.Log?.Error("Premium offer: installing ALRITRA AppBuster Premium failed. msiexec exit code: {0}. Verbose log: {1}",
                    result.ExitCode, result.LogFilePath ?? "(none)");
                MessageBoxEx.Show(string.Format(Properties.Resources.PremiumOffer_Error_MsiInstallFailed, msi),
                    "ALRITRA AppBuster", MessageBoxButton.OK, MessageBoxImage.Error);
                ResetDownloadUI();
                return;
            }

            Internals.Log?.Info("Premium offer: ALRITRA AppBuster Premium installed (msiexec exit code {0}{1}).",
                result.ExitCode, result.RebootRequired ? ", restart required" : string.Empty);
            // The installer is removed as soon as it has installed, before the executable is
            // looked up.
            service.Cleanup();

            DownloadStatusText.Text = Properties.Resources.PremiumOffer_VerifyingInstallation;
            // The executable is looked up again rather than taken from the install result. If it
            // is missing, the dialog still closes, only with a warning.
            var installed = await Task.Run(UpgradeOfferInstallation.FindExecutable);
            if (installed == null)
            {
                Internals.Log?.Warning("Premium offer: ALRITRA AppBuster Premium is installed, but its EXE was not found.");
                MessageBoxEx.Show(Properties.Resources.PremiumOffer_Error_InstallNotFound, "ALRITRA AppBuster",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                DialogResult = true;
                Close();
                return;
            }

            DownloadStatusText.Text = Properties.Resources.PremiumOffer_VerifyingSignature;
            // The installed executable gets its own signature check. On failure the dialog closes
            // without starting anything.
            if (!await Task.Run(() => service.VerifySignature(installed)))
            {
                Internals.Log?.Warning("Premium offer: the installed '{0}' is not signed by ALRITRA Software; not started.", installed);
                MessageBoxEx.Show(Properties.Resources.PremiumOffer_Error_InvalidSignature, "ALRITRA AppBuster",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                DialogResult = true;
                Close();
                return;
            }

            Internals.Log?.Info("Premium offer: starting the installed '{0}'.", installed);
            StartAndClose(installed);
        }

        /// <summary>Executes the installation through the elevated broker.</summary>
        private static async Task<MsiInstallResult> RunInBrokerAsync(IElevationService elevation, string msi)
        {
            Internals.Log?.Info("Premium offer: installing ALRITRA AppBuster Premium through the elevated broker.");
            // The broker's Output is reported as the log file path and RestartRequired as
            // RebootRequired. Error is logged only when the command failed and an error text is
            // present.
            var response = await elevation.ExecuteAsync(new InstallUpgradeOfferCommand { Package = msi });
            if (!response.Success && response.Error != null)
                Internals.Log?.Warning("Premium offer: the broker reports: {0}", response.Error);

            return new MsiInstallResult
            {
                Success = response.Success,
                ExitCode = response.ExitCode,
                RebootRequired = response.RestartRequired,
                LogFilePath = response.Output,
            };
        }

        /// <summary>Starts AppBuster Premium and closes the dialog.</summary>
        private void StartAndClose(string executable)
        {
            try
            {
                // A start failure is only logged. The dialog closes with DialogResult true either
                // way.
                UpgradeOfferInstallation.Start(executable);
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Premium offer: starting '{0}' failed: {1}", executable, ex.Message);
            }

            DialogResult = true;
            Close();
        }

        /// <summary>Displays the download progress.</summary>
        private void ShowProgress(long received, long total)
        {
            // A non-positive total means the length is unknown, so only the received count is
            // shown and the bar keeps its value. Integer division truncates: 1,000 of 3,000 bytes
            // gives 100000 / 3000 = 33.
            if (total > 0)
            {
                int percent = (int)(received * 100 / total);
                DownloadProgressBar.Value = percent;
                DownloadStatusText.Text = string.Format(Properties.Resources.PremiumOffer_DownloadProgress,
                    percent, FormatBytes(received), FormatBytes(total));
            }
            else
            {
                DownloadStatusText.Text = string.Format(Properties.Resources.PremiumOffer_DownloadProgressNoTotal, FormatBytes(received));
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CancelDownloadButton_Click(object sender, RoutedEventArgs e)
        {
            _Cts?.Cancel();
        }

        /// <summary>Shows the progress panel while downloading, and the usual buttons otherwise.</summary>
        private void SetDownloadMode(bool downloading)
        {
            // Download mode swaps the do-not-show checkbox and Close button for the progress panel
            // and Cancel button. The title-bar close is guarded only by the Closing handler, and
            // only during install.
            DownloadProgressPanel.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
            CancelDownloadButton.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
            DoNotShowAgain.Visibility = downloading ? Visibility.Collapsed : Visibility.Visible;
            CloseButton.Visibility = downloading ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Clears the progress UI and lets the offer be made again.</summary>
        private void ResetDownloadUI()
        {
            // Clearing _IsDownloading and re-enabling the button together let the next click start
            // a new attempt.
            _IsDownloading = false;
            SetDownloadMode(false);
            DownloadProgressBar.IsIndeterminate = false;
            DownloadProgressBar.Value = 0;
            DownloadStatusText.Text = string.Empty;
            GetPremiumButton.IsEnabled = true;
        }

        /// <summary>Formats a byte count for display.</summary>
        private static string FormatBytes(long bytes)
        {
            // Uses binary units: 1536 gives 1.5 KB and 5242880 gives 5.0 MB. F1 formats with the
            // current culture, so the decimal mark may differ.
            if (bytes < 1024)
                return $"{bytes} B";
            if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / (1024.0 * 1024.0):F1} MB";
        }
    }
}
