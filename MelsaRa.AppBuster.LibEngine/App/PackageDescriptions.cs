using MelsaRa.AppBuster.LibEngine.Undo;

namespace MelsaRa.AppBuster.LibEngine.App;

///<summary>What an orphaned entry is; ResourceKeyPrefix names the strings that describe it.</summary>
public sealed record OrphanedClassification(string ResourceKeyPrefix)
{
    ///<summary>The kinds of orphaned entries that are known; any other is Default.</summary>
    private static readonly string[] _Kinds = ["ActiveSync", "AdobeAcrobatReaderDC", "ChromiumSandbox", "ChromiumSandboxODM",
        "ChromiumSandboxPRN", "ChromiumSandboxXRF", "MyAnalyticsAddin", "VivaInsightsAddin", "WindowsIECompat"];

    ///<summary>
    /// The kind whose name the entry's display name or unique (key) name carries, letters and
    /// digits only and in any case; the longest such name wins, none gives Default.
    ///</summary>
    public static OrphanedClassification Of(string displayName, string fullname)
    {
        string names = new string((displayName + "|" + fullname).Where(c => char.IsLetterOrDigit(c) || c == '|').ToArray());
        string kind = _Kinds.Where(k => names.Contains(k, StringComparison.OrdinalIgnoreCase)).MaxBy(k => k.Length) ?? "Default";
        return new OrphanedClassification("Orphaned_" + kind);
    }
}

///<summary>What a removal takes away.</summary>
public sealed record RemovalDescription(RemovalKind Kind);
