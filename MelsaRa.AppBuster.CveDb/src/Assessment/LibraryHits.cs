using MelsaRa.AppBuster.CveDb.Matching;

namespace MelsaRa.AppBuster.CveDb.Assessment;

/// <summary>The CVEs matching one library of a program.</summary>
public sealed record LibraryHits(SoftwareComponent Library, IReadOnlyList<CveHit> Hits);
