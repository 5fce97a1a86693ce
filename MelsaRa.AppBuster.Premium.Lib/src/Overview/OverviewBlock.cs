namespace MelsaRa.AppBuster.Premium.Lib.Overview;

/// <summary>One overview block. It states a fact in plain language and offers exactly one action.
/// <paramref name="Statement"/> is the sentence form of <paramref name="Value"/>.</summary>
public sealed record OverviewBlock(string Id, string Glyph, string Title, string Value, string Statement,
    OverviewAction Action)
{
    /// <summary>True when the value needs the user's attention.</summary>
    public bool Alert { get; init; }
}
