/*
 * Fills its text once at construction from the stored database's metadata and feed status, then
 * runs updates through RunAsync. RunAsync starts from the button, or at open when the store
 * already has an update running. Progress comes through the store's static Progress event. That
 * event may fire off the UI thread, because the update runs under Task.Run, so the handler posts
 * to the dispatcher. Two flags tie the handlers together. _Running blocks a second run and turns
 * closing into cancellation. _CloseWhenDone makes RunAsync's finally close the window once the
 * update has ended.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MelsaRa.AppBuster.CveDb.Updating;
using MelsaRa.AppBuster.Security.Properties;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.AppBuster.Security
{
    /// <summary>The CVE database dialog: current state, download and update.</summary>
    /// <remarks>
    /// It shows the current state, the source and the location, offers the daily
    /// update as a checkbox where the integration offers it, and closes itself when
    /// an update it was asked to close after completes.
    /// </remarks>
    public partial class CveDatabaseDialog : Window
    {
        /// <summary>
        /// True from the start of RunAsync until its finally; while set, Cancel and window closing
        /// request cancellation instead of closing at once.
        /// </summary>
        private bool _Running = false;
        /// <summary>
        /// Once set, RunAsync skips the success result and the error box and closes the window in
        /// its finally.
        /// </summary>
        private bool _CloseWhenDone = false;

        [SuppressMessage("Style", "IDE0060:Unused private method (Visual-Studio-Constructor)")]
        public CveDatabaseDialog()
        {
            InitializeComponent();

            var info = CveDatabaseStore.ReadInfo();

            // A null info means no database is stored, which selects the download heading and
            // button text instead of the update ones.
            HeadingText.Text = info == null ? Properties.Resources.CveDatabase_HeadingDownload : Properties.Resources.CveDatabase_HeadingUpdate;
            UpdateButton.Content = info == null ? Properties.Resources.CveDatabase_Button_Download : Properties.Resources.CveDatabase_Button_Update;
            DescriptionText.Text = Properties.Resources.CveDatabase_Description;
            CurrentText.Text = CurrentState(info, CveDatabaseStore.ReadFeedStatus(), DateTimeOffset.UtcNow);
            DownloadText.Text = Properties.Resources.CveDatabase_DownloadPrepared;
            SourceText.Text = $"{CveDatabaseStore.SourceHost} (CVE List, CISA KEV, FIRST EPSS)";
            LocationText.Text = CveDatabaseStore.Folder;
            // Setting IsChecked here raises Checked before the window is loaded; the IsLoaded
            // check in AutoUpdateCheckBox_Changed keeps this from writing the setting back.
            AutoUpdateCheckBox.IsChecked = SecurityIntegration.Host.CveDatabaseAutoUpdate;
            AutoUpdateCheckBox.Visibility = SecurityIntegration.Host.CveDatabaseAutoUpdateOffered ? Visibility.Visible : Visibility.Collapsed;

            CveDatabaseStore.Progress += Store_Progress;
            // Progress is static, so without this unsubscribe the store would keep a reference to
            // the closed window and keep posting to it.
            Closed += (_, _) => CveDatabaseStore.Progress -= Store_Progress;
            Closing += Dialog_Closing;

            this.CenterWindow();

            // UpdateAsync returns the task already running, so RunAsync joins it and shows its
            // progress and result instead of starting another. Not awaiting is acceptable because
            // RunAsync catches its own exceptions.
            if (CveDatabaseStore.IsUpdating)
            {
                _ = RunAsync();
            }
        }

        /// <summary>
        /// Without a feed status only the creation time and CVE count are shown, never the validity
        /// suffix.
        /// </summary>
        internal static string CurrentState(CveDatabaseInfo info)
            => CurrentState(info, null, DateTimeOffset.UtcNow);

        internal static string CurrentState(CveDatabaseInfo info, CveFeedStatus feed, DateTimeOffset now)
        {
            if(info == null)
            {
                return Properties.Resources.CveDatabase_CurrentNone;
            }
            var text = string.Format(
                CultureInfo.CurrentCulture,
                Properties.Resources.CveDatabase_CurrentState,
                info.Created.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
                info.Cves);
            // No status, or a status without ValidUntil, leaves just the creation text. Creation
            // uses the "g" format (date and time); validity uses "d" (date only).
            if(feed?.ValidUntil == null)
            {
                return text;
            }
            var validUntil = feed.ValidUntil.Value.ToLocalTime().ToString("d", CultureInfo.CurrentCulture);
            // When IsExpired(now) reports true, the expiry notice goes on its own line; otherwise
            // the confirmation is appended after " · " on the same line.
            return feed.IsExpired(now)
                ? text + Environment.NewLine + string.Format(CultureInfo.CurrentCulture, Properties.Resources.CveDatabase_FeedExpired, validUntil)
                : text + " · " + string.Format(CultureInfo.CurrentCulture, Properties.Resources.CveDatabase_FeedConfirmed, validUntil);
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            await RunAsync();
        }

        private async Task RunAsync()
        {
            // The button is disabled during a run, but the constructor can also call RunAsync, so
            // this guard keeps the two from overlapping.
            if(_Running)
            {
                return;
            }
            _Running = true;
            UpdateButton.IsEnabled = false;
            ProgressPanel.Visibility = Visibility.Visible;
            UpdateProgress.IsIndeterminate = true;
            StatusText.Text = string.Empty;
            try
            {
                var info = await CveDatabaseStore.UpdateAsync();
                // The feed status is read again here, so the line shows the state after this run
                // rather than the one from construction.
                CurrentText.Text = CurrentState(info, CveDatabaseStore.ReadFeedStatus(), DateTimeOffset.UtcNow);
                StatusText.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.CveDatabase_Done, info.Cves);
                if(!_CloseWhenDone)
                {
                    // For a dialog shown with ShowDialog, setting DialogResult closes it and
                    // reports true to the caller.
                    DialogResult = true;
                }
            }
            catch(OperationCanceledException)
            {
                StatusText.Text = Properties.Resources.CveDatabase_Cancelled;
            }
            catch(Exception ex)
            {
                StatusText.Text = string.Empty;
                // While closing, no error box is shown; the store has already logged the failure.
                if(!_CloseWhenDone)
                {
                    MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.CveDatabase_Error, ex.Message),
                                      Properties.Resources.CveDatabase_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                _Running = false;
                UpdateButton.IsEnabled = true;
                UpdateProgress.IsIndeterminate = false;
                // _Running is cleared before Close, so Dialog_Closing lets this close through
                // instead of cancelling again.
                if(_CloseWhenDone)
                {
                    Close();
                }
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if(_Running)
            {
                _CloseWhenDone = true; //  update finishes (or is cancelled), then close
                // Cancel only signals the token; the window stays open until RunAsync's finally
                // closes it.
                CveDatabaseStore.Cancel();
            }
            else
            {
                Close();
            }
        }

        private void Dialog_Closing(object sender, CancelEventArgs e)
        {
            if(_Running)
            {
                // Title-bar or keyboard closing is refused while running; the real close comes
                // later from RunAsync's finally.
                e.Cancel = true;
                _CloseWhenDone = true;
                CveDatabaseStore.Cancel();
            }
        }

        private void AutoUpdateCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if(!IsLoaded)
            {
                return;
            }
            // IsChecked is a bool?, so only true switches the daily update on.
            SecurityIntegration.Host.SetCveDatabaseAutoUpdate(AutoUpdateCheckBox.IsChecked == true);
        }

        private void LicenseLink_Click(object sender, RoutedEventArgs e)
            => CveLicenseDialog.ShowFor(this);

        private void Store_Progress(CveDatabaseUpdateProgress p)
        {
            // BeginInvoke queues the update without waiting, so the updating thread is never
            // blocked on the UI thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                StatusText.Text = StageText(p);
                if(p.TotalBytes > 0)
                {
                    UpdateProgress.IsIndeterminate = false;
                    // For example, 5 MiB of 20 MiB gives 25; Math.Min caps the value at 100 if
                    // Bytes ever exceeds TotalBytes.
                    UpdateProgress.Value = Math.Min(100.0, 100.0 * p.Bytes / p.TotalBytes);
                }
                else
                {
                    // With no known total the bar falls back to indeterminate.
                    UpdateProgress.IsIndeterminate = true;
                }
            }));
        }

        /// <summary>
        /// Download stages get a source label with MiB figures (bytes / 1048576, so 3145728 of
        /// 12582912 shows as 3.0 of 12.0). Other known stages get a fixed message, and unknown
        /// stages get an empty string.
        /// </summary>
        internal static string StageText(CveDatabaseUpdateProgress p)
        {
            string source = p.Stage switch
            {
                CveDatabaseUpdateStage.DownloadingCveList => "CVE List",
                CveDatabaseUpdateStage.DownloadingKev => "CISA KEV",
                CveDatabaseUpdateStage.DownloadingEpss => "FIRST EPSS",
                CveDatabaseUpdateStage.DownloadingDatabase => Properties.Resources.CveDatabase_Title,
                _ => null
            };
            // A null source means the stage is not a download.
            if(source != null)
            {
                return p.TotalBytes > 0
                    ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.CveDatabase_Stage_DownloadingOf, source, p.Bytes / 1048576.0, p.TotalBytes / 1048576.0)
                    : string.Format(CultureInfo.CurrentCulture, Properties.Resources.CveDatabase_Stage_Downloading, source, p.Bytes / 1048576.0);
            }
            return p.Stage switch
            {
                CveDatabaseUpdateStage.FindingRelease => Properties.Resources.CveDatabase_Stage_FindingRelease,
                CveDatabaseUpdateStage.Parsing => string.Format(CultureInfo.CurrentCulture, Properties.Resources.CveDatabase_Stage_Building, p.Records),
                CveDatabaseUpdateStage.Indexing => Properties.Resources.CveDatabase_Stage_Indexing,
                CveDatabaseUpdateStage.Verifying => Properties.Resources.CveDatabase_Stage_Verifying,
                _ => string.Empty
            };
        }
    }
}
