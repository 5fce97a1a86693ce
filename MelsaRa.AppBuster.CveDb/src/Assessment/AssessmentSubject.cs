/*
 * An input record pairing a program fingerprint with its library fingerprints, a caller-chosen key
 * and the update source's offered version; its Key, Program and OfferedVersion have same-named
 * counterparts on ProgramAssessment.
 */
using MelsaRa.AppBuster.CveDb.Matching;

namespace MelsaRa.AppBuster.CveDb.Assessment;

/// <summary>
/// One thing to assess: a program and the libraries it is known to use, each a fingerprint from any
/// feed. <see cref="Key"/> names the program in the report and is returned untouched, so a caller can
/// tell results apart without the engine holding a reference to its own objects.
/// </summary>
public sealed record AssessmentSubject
{
    public required object Key { get; init; }
    public required SoftwareComponent Program { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so readers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<SoftwareComponent> Libraries { get; init; } = [];

    /// <summary>
    /// The version the update data offered for this program, in that source's own words, when it
    /// offered one. The update data matches by product and name, which says nothing about a version;
    /// this is what lets it be said whether there is anything to take.
    /// </summary>
    public string? OfferedVersion { get; init; }
}
