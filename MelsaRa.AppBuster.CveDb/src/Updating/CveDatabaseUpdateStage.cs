/*
 * Lists the phases a database update reports as progress: finding a release, downloads, building,
 * indexing, verifying and done.
 */
namespace MelsaRa.AppBuster.CveDb.Updating;

/// <summary>
/// Phases of a database update, reported as progress.
/// </summary>
public enum CveDatabaseUpdateStage
{
    FindingRelease,
    DownloadingCveList,
    DownloadingKev,
    DownloadingEpss,
    DownloadingDatabase,
    Building,
    Indexing,
    Verifying,
    Done,
}
