/*
 * Lists the stages that building the CVE database reports as progress.
 */
namespace MelsaRa.AppBuster.CveDb.Import;

/// <summary>
/// Stages of building the CVE database, reported as progress.
/// </summary>
public enum CveDbBuildStage
{
    ReadingKev,
    ReadingEpss,
    Unpacking,
    ReadingCveList,
    Indexing,
    Done,
}
