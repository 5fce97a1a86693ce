// Stand-in for the maker's library MelsaRa.Shared.Lib.Products / Install (app updates). The update server is a server this
// stand-in cannot reach: every check ends as failed with that reason, and no update is ever offered.
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace MelsaRa.Shared.Lib.Install
{
    using MelsaRa.Shared.Lib.Products.Controls.AppUpdate;

    /// <summary>Checks the update feed of one program and tells what it found.</summary>
    public class AppUpdater(Uri feedBaseUri, Version installedVersion)
    {
        public Uri FeedBaseUri { get; } = feedBaseUri;
        public Version InstalledVersion { get; } = installedVersion;
        public Version? AvailableVersion { get; private set; }
        public AppUpdateState State { get; private set; } = AppUpdateState.NotChecked;
        public AppUpdateOutcome? LastOutcome { get; private set; }
        public Exception? LastError { get; private set; }

        /// <summary>The running copy can replace its own files only where it may write to its folder.</summary>
        public bool CanSelfUpdate
        {
            get
            {
                try
                {
                    string probe = Path.Combine(AppContext.BaseDirectory, ".update-probe-" + Environment.ProcessId);
                    File.WriteAllText(probe, string.Empty);
                    File.Delete(probe);
                    return true;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    return false;
                }
            }
        }

        public bool CanApplyAvailableUpdate => State == AppUpdateState.UpdateAvailable && AvailableVersion != null && CanSelfUpdate;

        /// <summary>Asks the update server: it cannot be reached.</summary>
        public Task CheckAsync()
        {
            AvailableVersion = null;
            LastError = new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                "The update server ({0}) cannot be reached.", FeedBaseUri));
            LastOutcome = AppUpdateOutcome.Failed;
            State = AppUpdateState.Failed;
            return Task.CompletedTask;
        }

        /// <summary>Opens the download page of the feed in the browser.</summary>
        public void OpenDownloadPage() =>
            Process.Start(new ProcessStartInfo(FeedBaseUri.ToString()) { UseShellExecute = true });
    }
}

namespace MelsaRa.Shared.Lib.Products.Controls.AppUpdate
{
    using MelsaRa.Shared.Lib.Install;

    public enum AppUpdateState { NotChecked, UpToDate, UpdateAvailable, Failed }

    public enum AppUpdateOutcome { UpToDate, UpdateAvailable, Failed, Cancelled }

    /// <summary>What the update pill shows and does for one updater.</summary>
    public class AppUpdateViewModel(AppUpdater updater)
    {
        public AppUpdater Updater { get; } = updater;

        public event EventHandler? Changed;

        public async Task CheckNowAsync(bool quiet = true)
        {
            await Updater.CheckAsync();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Applies a found update: opens its download page (this stand-in never finds one).</summary>
        public Task ClickAsync()
        {
            if (Updater.CanApplyAvailableUpdate) Updater.OpenDownloadPage();
            return Task.CompletedTask;
        }

        public static string FormatVersion(Version? version) =>
            version == null ? string.Empty : version.Build >= 0 ? version.ToString(3) : version.ToString();

        public static string? DescribeError(Exception? error) => error?.Message;
    }
}
