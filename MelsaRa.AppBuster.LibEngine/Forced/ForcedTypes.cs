using MelsaRa.AppBuster.LibEngine.Undo;

namespace MelsaRa.AppBuster.LibEngine.Forced;

///<summary>What to search leftovers of: a program name, or a folder the program lived in.</summary>
public sealed record ForcedQuery(string Text, bool IsFolder)
{
    public static ForcedQuery ForName(string name) => new(name, false);
    public static ForcedQuery ForFolder(string folder) => new(folder, true);
    public override string ToString() => (IsFolder ? "folder " : "name ") + Text;
}

public enum ForcedQueryProblem
{
    None,
    NameTooShort,
    NameTooGeneral,
    FolderNotFound,
    FolderProtected,
    FolderIsNoProgram
}

public enum ForcedFindingKind
{
    UninstallEntry,
    InstallerRegistration,
    Folder,
    Shortcut,
    Service,
    ScheduledTask,
    RegistryKey
}

///<summary>Why a finding was taken to belong to the program.</summary>
public enum ForcedReason
{
    ExactProgramName,
    ExactProgramNameAmbiguous,
    ProgramNameContains,
    EntryInSelectedFolder,
    InstallerOfMatchedEntry,
    SelectedFolderContents,
    BelongsToInstallLocation,
    FolderNameEquals,
    FolderNameStarts,
    KeyParamPointsIntoFolder,
    BroadKeyNameEquals,
    EntryOfOtherVendor,
    OptionalLocationFolder
}

///<summary>Why a finding may not be removed.</summary>
public enum ForcedBlock
{
    None,
    ProtectedLocation,
    SharedWithOtherProgram,
    SharedComponent,
    UserContent,
    ReservedName
}

public enum ForcedConfidence
{
    Low,
    Medium,
    High
}

///<summary>One thing a program left behind.</summary>
public sealed class ForcedFinding
{
    public ForcedFindingKind Kind { get; init; }
    ///<summary>Display name (of an uninstall entry or service); empty for files and folders.</summary>
    public string Name { get; init; } = string.Empty;
    ///<summary>Path of the file or folder, or the registry key.</summary>
    public string Target { get; init; } = string.Empty;
    public ForcedReason Reason { get; init; }
    public ForcedConfidence Confidence { get; init; }
    public ForcedBlock Block { get; init; }
    ///<summary>The other program or component a blocked finding is shared with.</summary>
    public string? BlockDetail { get; init; }
    ///<summary>The registry key of an uninstall entry.</summary>
    public RegistryKeyRef? Key { get; init; }

    ///<summary>The same in every search of the same machine state, so a removal can name findings by it.</summary>
    public string Id => Kind + ":" + Target;
    public bool IsBlocked => Block != ForcedBlock.None;
    ///<summary>Only sure findings that may be removed are ticked at first.</summary>
    public bool IsPreselected => !IsBlocked && Confidence == ForcedConfidence.High;
}

public sealed class ForcedSearchResult
{
    public ForcedSearchResult(ForcedQuery query, ForcedQueryProblem problem, List<ForcedFinding> findings)
    {
        Query = query;
        Problem = problem;
        Findings = findings;
    }

    public ForcedQuery Query { get; }
    public ForcedQueryProblem Problem { get; }
    public List<ForcedFinding> Findings { get; }
}

public sealed class ForcedRemovalResult
{
    ///<summary>Ids removed.</summary>
    public List<string> Removed { get; } = [];
    ///<summary>Id and error text of each finding whose removal failed.</summary>
    public Dictionary<string, string> Failed { get; } = [];
    ///<summary>Ids not found again (or now blocked), so left alone.</summary>
    public List<string> Skipped { get; } = [];

    ///<summary>As noted in the action history: succeeded when nothing failed or was skipped, partial when something was removed, else failed.</summary>
    public History.HistoryOutcome Outcome()
        => Failed.Count == 0 && Skipped.Count == 0 ? History.HistoryOutcome.Succeeded : Removed.Count > 0 ? History.HistoryOutcome.Partial : History.HistoryOutcome.Failed;
}

///<summary>An Uninstall registry entry as the forced search sees it.</summary>
public sealed record ForcedUninstallEntry(RegistryKeyRef Key, string DisplayName, string InstallLocation);

///<summary>Where the forced search looks, and how it removes registry keys; the live machine or a test's stand-in.</summary>
public interface IForcedSources
{
    IReadOnlyList<ForcedUninstallEntry> UninstallEntries();
    ///<summary>Folders whose subfolders are program or data folders (Program Files, ProgramData, AppData).</summary>
    IReadOnlyList<string> ProgramRoots();
    ///<summary>Folders holding shortcuts (Start menu, Desktop).</summary>
    IReadOnlyList<string> ShortcutFolders();
    ///<summary>True when the path is or holds a Program Files folder, a root that is never removed.</summary>
    bool ContainsProgramFiles(string path);
    void DeleteKey(RegistryKeyRef key);
}

public static class ForcedSafety
{
    ///<summary>True when path is folder or lies below it; compared as full paths, ignoring case and a trailing separator.</summary>
    public static bool IsSameOrBelow(string path, string folder)
    {
        string p = Normalize(path), f = Normalize(folder);
        return p.Equals(f, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string path) => Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar);
}
