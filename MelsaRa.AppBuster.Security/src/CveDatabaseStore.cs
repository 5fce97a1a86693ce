/*
 * A process-wide static store for the CVE database. Paths come from the host's data path, and the
 * feed configuration is resolved lazily once. UpdateAsync runs RunFeedAsync on the thread pool, or
 * hands back the update already running; _Lock keeps _Running and _Cancel consistent. Cancel and
 * DeleteAsync signal the running update's CancellationTokenSource. RunFeedAsync also tries a named
 * session semaphore without waiting, so a second process skips its update instead of queueing.
 * Progress goes from the feed updater through Reporter to the static Progress event, on the
 * updating thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.AppBuster.CveDb;
using MelsaRa.AppBuster.CveDb.Updating;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.Security
{
    /// <summary>The CVE database file in the AppBuster data folder.</summary>
    /// <remarks>
    /// One file (<c>cve.db</c>), downloaded from the signed AppBuster CVE feed.
    /// The only online source is the signed feed.
    /// </remarks>
    public static class CveDatabaseStore
    {
        /// <summary>
        /// DeleteAsync uses this name as the prefix pattern "cve.db*", so any file whose name
        /// begins with it is removed too.
        /// </summary>
        public const string DatabaseFileName = "cve.db";

        /// <summary>
        /// Every read or swap of _Running and _Cancel happens under this lock.
        /// </summary>
        private static readonly object _Lock = new object();
        /// <summary>
        /// Keeps the last started update even after it completes; IsCompleted tells a running one
        /// from a finished one.
        /// </summary>
        private static Task<CveDatabaseInfo> _Running;
        /// <summary>
        /// Replaced, with the old one disposed, each time a new update starts.
        /// </summary>
        private static CancellationTokenSource _Cancel;

        /// <summary>Cross-process serialization of the download.</summary>
        /// <remarks>
        /// Besides the in-process serialization (<see cref="_Lock"/>), a named Local
        /// semaphore lets only one process of the session download at a time; an update
        /// started while another process is downloading is skipped.
        /// </remarks>
        internal const string UpdateSemaphoreName = @"Local\IxlaRa.CveDatabase.Update";

        /// <summary>
        /// Raised on the updating thread, so UI subscribers must marshal to their dispatcher.
        /// </summary>
        public static event Action<CveDatabaseUpdateProgress> Progress;
        /// <summary>
        /// Raised only when a new database was installed, not when the feed was already current.
        /// </summary>
        public static event Action<CveDatabaseInfo> Updated;

        /// <summary>
        /// Recomputed on each access from the host's data path.
        /// </summary>
        public static string Folder => Path.Combine(SecurityIntegration.Host.DataPath, "cve");
        public static string DatabasePath => Path.Combine(Folder, DatabaseFileName);
        public static string LicensePath => Path.Combine(Folder, "CVE-LICENSE.txt");

        /// <summary>The effective signed feed configuration.</summary>
        internal static CveFeedOptions Feed => _Feed.Value;

        /// <summary>True when a non-production feed is configured.</summary>
        public static bool UsesTestFeed => !ReferenceEquals(Feed, CveFeedDefaults.Production);

        /// <summary>Host name of the feed, shown in the CVE dialog.</summary>
        public static string SourceHost => Feed.ManifestUrl.Host;
        public static bool IsUpdating
        {
            get
            {
                lock(_Lock)
                {
                    // A faulted or cancelled task counts as completed, so this is false once a run
                    // has ended in any way.
                    return _Running != null && !_Running.IsCompleted;
                }
            }
        }

        /// <summary>The metadata of the stored database, or null when there is none.</summary>
        public static CveDatabaseInfo ReadInfo()
            => CveDatabaseInfo.TryRead(DatabasePath);

        /// <summary>Feed validity of the stored database (which release and until when it is confirmed).</summary>
        public static CveFeedStatus ReadFeedStatus()
            => CveFeedUpdater.ReadStatus(DatabasePath);

        // ------------------------------------------------------------ configuration

        /// <summary>Validated feed options from environment-style values.</summary>
        /// <remarks>An invalid override is logged and ignored.</remarks>
        internal static CveFeedOptions ReadFeedOptions(Func<string, string> environment)
        {
            // FromEnvironment returns options even when it reports an error; the error is only
            // logged here.
            var options = CveFeedUpdater.FromEnvironment(environment, out var error);
            if(error != null)
            {
                Internals.Log?.Info("CVE database: feed configuration ignored: {0}", error);
            }
            return options;
        }

        /// <summary>The effective signed feed configuration: production.</summary>
        private static CveFeedOptions LoadFeedOptions()
        {
            // Called through the _Feed Lazy, so this runs once per process, on the first access to
            // Feed.
            return CveFeedDefaults.Production;
        }

        /// <summary>Starts an update (at most one at a time) from the signed feed.</summary>
        public static Task<CveDatabaseInfo> UpdateAsync()
        {
            lock(_Lock)
            {
                if(_Running != null && !_Running.IsCompleted)
                {
                    // A second caller gets the same task, so both observe one download and one
                    // result.
                    return _Running;
                }
                // The check above guarantees the previous source's task has completed before the
                // source is disposed.
                _Cancel?.Dispose();
                _Cancel = new CancellationTokenSource();
                var token = _Cancel.Token; // captured: the task must stay usable after the store has disposed the source
                // Feed is read once here, so the whole run uses one configuration.
                var feed = Feed;
                // Because the token is also passed to Task.Run, a cancellation before the work
                // starts cancels the task without running it.
                _Running = Task.Run(() => RunFeedAsync(feed, token), token);
                return _Running;
            }
        }

        /// <summary>Deletes the complete local CVE database and its companion files.</summary>
        /// <remarks>
        /// Switching CVE integration off also removes the downloaded feed database, so an
        /// explicit opt-out leaves no online-derived data on disk. An active update is
        /// cancelled first and awaited so it does not re-create the file. Missing files
        /// are not an error.
        /// </remarks>
        public static async Task DeleteAsync()
        {
            Task running;
            lock(_Lock)
            {
                // The token is cancelled and the task taken under the lock. The await happens
                // outside it, because C# forbids await inside a lock and holding the lock would
                // block other callers.
                _Cancel?.Cancel();
                running = _Running;
            }
            if(running != null)
            {
                // Any outcome is accepted here, because the only aim is to be sure the run has
                // ended.
                try
                {
                    await running.ConfigureAwait(false);
                }
                catch(Exception)
                {
                    // Cancelled or faulted: the update no longer writes the files.
                }
            }

            // Without the folder there is nothing to delete; the folder itself is never removed.
            if(!Directory.Exists(Folder))
            {
                return;
            }
            int deleted = 0;
            // The license file does not match "cve.db*", so it is added separately. ToList fixes
            // the list before any deletion changes the directory.
            foreach(var file in Directory.EnumerateFiles(Folder, "cve.db*")
                                         .Append(LicensePath).ToList())
            {
                try
                {
                    // The existence check is needed because LicensePath is added whether or not it
                    // exists; deleted counts only files actually removed.
                    if(File.Exists(file))
                    {
                        File.Delete(file);
                        deleted++;
                    }
                }
                catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException)
                {
                    // IO and access failures are logged per file so the rest are still deleted;
                    // other exception types leave the loop.
                    Internals.Log?.Info("CVE database: {0} not deleted: {1}", Path.GetFileName(file), ex.Message);
                }
            }
            Internals.Log?.Info("CVE database: deleted ({0} files), the check was switched off", deleted);
        }

        /// <summary>Cancels an update that is running.</summary>
        public static void Cancel()
        {
            lock(_Lock)
            {
                // This only signals the token; the task ends when the updater observes it, and
                // nothing is reset here.
                _Cancel?.Cancel();
            }
        }

        /// <summary>An update is needed when there is none yet, or it is at least a day old.</summary>
        /// <param name="info">The stored database, or null</param>
        /// <param name="autoUpdate">True: the integration wants the automatic daily update</param>
        /// <param name="now">Now</param>
        /// <param name="delay">Randomized start delay (at most <see cref="MaxAutoUpdateDelay"/>)</param>
        public static bool IsAutoUpdateDue(CveDatabaseInfo info, bool autoUpdate, DateTimeOffset now, TimeSpan delay = default)
            => autoUpdate && (info == null || now - info.Created >= TimeSpan.FromDays(1) + delay);

        /// <summary>Longest randomized wait before an installation's first daily attempt.</summary>
        /// <remarks>
        /// Avoids every installation checking the feed at the same instant after the
        /// daily rollover.
        /// </remarks>
        public static readonly TimeSpan MaxAutoUpdateDelay = TimeSpan.FromHours(4);

        /// <summary>One random wait in [0, <see cref="MaxAutoUpdateDelay"/>], constant per session.</summary>
        public static TimeSpan AutoUpdateDelay => _AutoUpdateDelay;

        private static readonly Lazy<CveFeedOptions> _Feed = new Lazy<CveFeedOptions>(LoadFeedOptions);
        /// <summary>
        /// Computed once when the type initialises: NextDouble is in [0, 1), times 240 minutes, so
        /// 0.25 gives a 60-minute delay.
        /// </summary>
        private static readonly TimeSpan _AutoUpdateDelay = TimeSpan.FromMinutes(Random.Shared.NextDouble() * MaxAutoUpdateDelay.TotalMinutes);

        /// <summary>Downloads the signed feed database, the single online path.</summary>
        private static async Task<CveDatabaseInfo> RunFeedAsync(CveFeedOptions feed, CancellationToken token)
        {
            // With initial and maximum count 1, this opens the semaphore if another process
            // created it. The Local\ prefix limits it to the current session.
            using var gate = new Semaphore(1, 1, UpdateSemaphoreName);
            // A timeout of 0 returns false at once when another process holds the count, so this
            // run never waits.
            if(!gate.WaitOne(0))
            {
                Internals.Log?.Info("CVE database: another AppBuster process is updating it; this update is skipped");
                // With a stored database the skip returns its metadata; without one it throws, so
                // the caller sees an error. This path returns before the try, so it never releases
                // a count it did not take.
                return ReadInfo() ?? throw new InvalidOperationException("Another AppBuster process is loading the CVE database. Please try again in a moment.");
            }
            Internals.Log?.Info("CVE database: update started (signed feed {0})", feed.ManifestUrl);
            try
            {
                var result = await new CveFeedUpdater(DatabasePath, feed).UpdateAsync(new Reporter(), token).ConfigureAwait(false);
                var info = result.Info;
                // When Updated is false the feed was already current, and the stored metadata is
                // still returned.
                if(result.Updated)
                {
                    // The delta suffix is argument {6}, placed early in the message, so the
                    // argument order does not follow the placeholder order.
                    Internals.Log?.Info("CVE database: feed version {0} installed{6}, valid until {1:u}, release {2}, {3} CVEs, {4} KEV, {5:0.0} MB",
                            result.Version ?? "?", result.ValidUntil, info.Release ?? "?", info.Cves, info.KevCves, info.SizeBytes / 1048576.0,
                            result.FromDelta ? " from a delta" : "");
                    if(result.DeltaError != null)
                    {
                        Internals.Log?.Info("CVE database: delta not usable, full database loaded instead: {0}", result.DeltaError);
                    }
                    // Raised only after the log entry and only on success; subscribers run on this
                    // pool thread.
                    Updated?.Invoke(info);
                }
                else
                {
                    Internals.Log?.Info("CVE database: feed version {0} is current, valid until {1:u}", result.Version ?? "?", result.ValidUntil);
                }
                return info;
            }
            catch(OperationCanceledException)
            {
                Internals.Log?.Info("CVE database: update cancelled, previous database kept");
                // Rethrowing makes the shared task cancelled, which the dialog reports as a
                // cancelled update.
                throw;
            }
            catch(Exception ex)
            {
                Internals.Log?.Info("CVE database: feed update failed, previous database kept: {0}: {1}", ex.GetType().Name, ex.Message);
                throw;
            }
            finally
            {
                // Released in finally, so a failed or cancelled run does not block other
                // processes; the using then disposes the handle.
                gate.Release();
            }
        }

        private sealed class Reporter : IProgress<CveDatabaseUpdateProgress>
        {
            public void Report(CveDatabaseUpdateProgress value)
            {
                // Invoked synchronously on the thread that reports, with no marshalling.
                Progress?.Invoke(value);
            }
        }
    }
}
