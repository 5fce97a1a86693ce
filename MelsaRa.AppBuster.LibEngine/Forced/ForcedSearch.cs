/*
 * Finds leftovers of a program by name or by folder and removes chosen ones. Search first checks
 * the query and, if it is unusable, returns a problem with no findings; otherwise it collects
 * uninstall entries, folders under the program roots and shortcuts, with a reason and confidence
 * each, and Folder marks folders that must not be removed. Remove calls Search again and acts only
 * on ids that are still found and unblocked, sorting each into Removed, Failed or Skipped before
 * noting the result in the action history.
 */
using MelsaRa.AppBuster.LibEngine.History;

namespace MelsaRa.AppBuster.LibEngine.Forced;

///<summary>Finds what a program left behind (uninstall entries, folders, shortcuts) and removes the chosen findings.</summary>
public static class ForcedSearch
{
    /// <summary>
    /// A trimmed name shorter than this, such as "Zip" (3 letters), returns NameTooShort before
    /// anything is searched.
    /// </summary>
    private const int MinNameLength = 4;
    /// <summary>
    /// Matched against the whole trimmed name ignoring case, so "windows" is refused but "Windows
    /// Tool" is searched.
    /// </summary>
    private static readonly string[] _GeneralNames = ["Microsoft", "Windows", "Program", "Programs", "Common Files", "Program Files", "System", "Software", "Update", "Setup", "Temp", "Users"];

    public static ForcedSearchResult Search(ForcedQuery query, IForcedSources sources)
    {
        string text = query.Text.Trim();
        var findings = new List<ForcedFinding>();
        // Read once and reused both for matching and for the shared-folder check in Folder.
        IReadOnlyList<ForcedUninstallEntry> entries = sources.UninstallEntries();

        if (!query.IsFolder)
        {
            if (text.Length < MinNameLength)
                return new(query, ForcedQueryProblem.NameTooShort, findings);
            if (_GeneralNames.Contains(text, StringComparer.OrdinalIgnoreCase))
                return new(query, ForcedQueryProblem.NameTooGeneral, findings);

            var exact = entries.Where(e => e.DisplayName.Equals(text, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (ForcedUninstallEntry e in entries.Where(e => e.DisplayName.Contains(text, StringComparison.OrdinalIgnoreCase)))
            {
                bool isExact = exact.Contains(e);
                // Example for "Acme": a lone entry named "Acme" gets ExactProgramName with High,
                // "Acme Tools" gets ProgramNameContains with Medium; two entries both named "Acme"
                // each get ExactProgramNameAmbiguous with Medium.
                findings.Add(Entry(e, !isExact ? ForcedReason.ProgramNameContains : exact.Count > 1 ? ForcedReason.ExactProgramNameAmbiguous : ForcedReason.ExactProgramName,
                    isExact && exact.Count == 1 ? ForcedConfidence.High : ForcedConfidence.Medium));
                // Only exact matches add their install folder; the BelongsToInstallLocation reason
                // makes Folder skip the shared-with-other-program check.
                if (isExact && Directory.Exists(e.InstallLocation))
                    findings.Add(Folder(e.InstallLocation, ForcedReason.BelongsToInstallLocation, ForcedConfidence.High, entries, sources));
            }
            // Only the direct subfolders of each root are compared: for "Acme", "acme" is
            // FolderNameEquals with High, "AcmeSuite" is FolderNameStarts with Medium, "MyAcme" is
            // not found.
            foreach (string root in sources.ProgramRoots().Where(Directory.Exists))
                foreach (string folder in Directory.EnumerateDirectories(root))
                {
                    string name = Path.GetFileName(folder);
                    if (name.Equals(text, StringComparison.OrdinalIgnoreCase))
                        findings.Add(Folder(folder, ForcedReason.FolderNameEquals, ForcedConfidence.High, entries, sources));
                    else if (name.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                        findings.Add(Folder(folder, ForcedReason.FolderNameStarts, ForcedConfidence.Medium, entries, sources));
                }
            AddShortcuts(findings, text, null, sources);
        }
        else
        {
            if (!Directory.Exists(text))
                return new(query, ForcedQueryProblem.FolderNotFound, findings);
            // Refused when the folder is or holds Program Files or Windows, or is a program root
            // or holds one; a subfolder of a root passes.
            if (sources.ContainsProgramFiles(text) || sources.ProgramRoots().Any(r => ForcedSafety.IsSameOrBelow(r, text)))
                return new(query, ForcedQueryProblem.FolderProtected, findings);
            // A folder with no file anywhere below it is refused.
            if (!Directory.EnumerateFiles(text, "*", SearchOption.AllDirectories).Any())
                return new(query, ForcedQueryProblem.FolderIsNoProgram, findings);

            // Passing the folder as ownFolder keeps entries installed inside it from blocking it.
            findings.Add(Folder(text, ForcedReason.SelectedFolderContents, ForcedConfidence.High, entries, sources, ownFolder: text));
            // The length check leaves out entries with no install location.
            foreach (ForcedUninstallEntry e in entries.Where(e => e.InstallLocation.Length > 0 && ForcedSafety.IsSameOrBelow(e.InstallLocation, text)))
                findings.Add(Entry(e, ForcedReason.EntryInSelectedFolder, ForcedConfidence.High));
            // Trimming first keeps GetFileName from returning empty: "D:\Tools\Acme\" gives
            // "Acme".
            AddShortcuts(findings, Path.GetFileName(Path.TrimEndingDirectorySeparator(text)), text, sources);
        }

        // One thing found in two ways is listed once, with its first (strongest) reason.
        return new(query, ForcedQueryProblem.None, findings.DistinctBy(f => f.Id, StringComparer.OrdinalIgnoreCase).ToList());
    }

    ///<summary>
    ///Searches again and removes the findings with the given ids that are still found and not blocked;
    ///beforeRemoval receives those findings first (e.g. to back them up) and may stop the removal by throwing.
    ///</summary>
    public static ForcedRemovalResult Remove(ForcedQuery query, IReadOnlyCollection<string> ids, IForcedSources sources,
        Action<IReadOnlyList<ForcedFinding>>? beforeRemoval = null)
    {
        var result = new ForcedRemovalResult();
        Dictionary<string, ForcedFinding> current = Search(query, sources).Findings.ToDictionary(f => f.Id, StringComparer.OrdinalIgnoreCase);
        // Called only when at least one requested id is still found and unblocked; if it throws,
        // nothing is deleted and nothing is recorded.
        if (beforeRemoval != null
            && ids.Select(id => current.GetValueOrDefault(id)).OfType<ForcedFinding>().Where(f => !f.IsBlocked).ToList() is { Count: > 0 } chosen)
            beforeRemoval(chosen);
        foreach (string id in ids)
        {
            // Ids that the new search no longer finds, or finds blocked, are skipped rather than
            // failed.
            if (!current.TryGetValue(id, out ForcedFinding? finding) || finding.IsBlocked)
            {
                result.Skipped.Add(id);
                continue;
            }
            try
            {
                switch (finding.Kind)
                {
                    case ForcedFindingKind.Folder:
                        Directory.Delete(finding.Target, true);
                        break;
                    case ForcedFindingKind.UninstallEntry:
                        sources.DeleteKey(finding.Key!);
                        break;
                    default:
                        // Search produces only entries, folders and shortcuts, so here this
                        // handles shortcut files.
                        File.Delete(finding.Target);
                        break;
                }
                result.Removed.Add(id);
            }
            catch (Exception e)
            {
                // One failure is noted and the loop goes on with the other ids.
                result.Failed[id] = e.Message;
            }
        }
        RecordRemoval(query, result);
        return result;
    }

    ///<summary>Notes a removal that removed or failed anything in the action history; the elevated broker's removals are noted by the caller.</summary>
    public static void RecordRemoval(ForcedQuery query, ForcedRemovalResult result)
    {
        // A removal that only skipped ids leaves no history entry.
        if (result.Removed.Count > 0 || result.Failed.Count > 0)
            ActionHistory.Record(HistoryAction.ForcedRemoval, result.Outcome(), query.Text, detail: result.Removed.Count + " removed");
    }

    /// <summary>
    /// The key's text is the Target, so the finding's Id differs per key.
    /// </summary>
    private static ForcedFinding Entry(ForcedUninstallEntry e, ForcedReason reason, ForcedConfidence confidence) => new()
    {
        Kind = ForcedFindingKind.UninstallEntry,
        Name = e.DisplayName,
        Target = e.Key.ToString(),
        Key = e.Key,
        Reason = reason,
        Confidence = confidence,
    };

    ///<summary>A folder finding; blocked when it is a protected location or holds the install folder of a program the query did not name.</summary>
    private static ForcedFinding Folder(string folder, ForcedReason reason, ForcedConfidence confidence,
        IReadOnlyList<ForcedUninstallEntry> entries, IForcedSources sources, string? ownFolder = null)
    {
        // The first entry installed at or below the folder blocks it, except entries inside
        // ownFolder; for BelongsToInstallLocation no entry blocks. For a name query, a same-named
        // folder holding that program's own install folder is found here as shared, but the
        // unblocked BelongsToInstallLocation finding added earlier wins the dedupe when both paths
        // are written alike.
        ForcedUninstallEntry? other = entries.FirstOrDefault(e => e.InstallLocation.Length > 0
            && ForcedSafety.IsSameOrBelow(e.InstallLocation, folder)
            && !(ownFolder != null && ForcedSafety.IsSameOrBelow(e.InstallLocation, ownFolder))
            && reason != ForcedReason.BelongsToInstallLocation);
        // ProtectedLocation takes precedence; BlockDetail still names the other program whenever
        // one was found.
        return new()
        {
            Kind = ForcedFindingKind.Folder,
            Target = folder,
            Reason = reason,
            Confidence = confidence,
            Block = sources.ContainsProgramFiles(folder) ? ForcedBlock.ProtectedLocation : other != null ? ForcedBlock.SharedWithOtherProgram : ForcedBlock.None,
            BlockDetail = other?.DisplayName,
        };
    }

    ///<summary>Shortcuts named like the program, or pointing nowhere else than the chosen folder's name.</summary>
    private static void AddShortcuts(List<ForcedFinding> findings, string name, string? folder, IForcedSources sources)
    {
        foreach (string shortcuts in sources.ShortcutFolders().Where(Directory.Exists))
            foreach (string file in Directory.EnumerateFiles(shortcuts, "*.lnk", SearchOption.AllDirectories))
            {
                string fileName = Path.GetFileNameWithoutExtension(file);
                // Prefix match on the shortcut name; confidence is High only when the name equals
                // exactly, and for folder queries every match carries SelectedFolderContents.
                if (fileName.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                    findings.Add(new ForcedFinding
                    {
                        Kind = ForcedFindingKind.Shortcut,
                        Target = file,
                        Reason = folder != null ? ForcedReason.SelectedFolderContents : fileName.Equals(name, StringComparison.OrdinalIgnoreCase) ? ForcedReason.FolderNameEquals : ForcedReason.FolderNameStarts,
                        Confidence = fileName.Equals(name, StringComparison.OrdinalIgnoreCase) ? ForcedConfidence.High : ForcedConfidence.Medium,
                    });
            }
    }
}
