/*
 * Plans and carries out the undo of one installation log. Plan asks IRollbackSystem what is still
 * there and gives each remaining created item a target with its block verdict; Remove takes away
 * the chosen, unblocked targets of a plan and reports them by id like a forced removal; those that
 * need administrator rights go to the elevated broker, whose side is RemoveInThisProcess.
 */
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.Forced;
using MelsaRa.AppBuster.LibEngine.History;
using MelsaRa.AppBuster.LibEngine.Recording;
using MelsaRa.AppBuster.LibEngine.Undo;
using Microsoft.Win32;
using System.IO;

namespace MelsaRa.AppBuster.Premium.Lib.Recording;

/// <summary>The rollback decision over an installation log, and the removal it allows.</summary>
public static class LogRollback
{
    /// <summary>
    /// Created items still in place become targets; created items that are gone count as already
    /// gone, and changes or deletions the log saw are not undone.
    /// </summary>
    public static RollbackPlan Plan(InstallationLog log, IRollbackSystem system)
    {
        var plan = new RollbackPlan(log);
        // Read once per plan: the install locations come from every uninstall entry of the machine.
        IReadOnlyList<KeyValuePair<RegistryKeyRef, string>> locations = system.InstallLocations();
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        foreach (InstallationLogEntry entry in log.Entries)
        {
            if (entry.Action != LogAction.Created)
            {
                plan.NotUndone++;
                continue;
            }
            if (!Exists(entry, system))
            {
                plan.AlreadyGone++;
                continue;
            }
            var target = new RollbackTarget(KindOf(entry.Kind), entry.Path, entry.Value)
            {
                Files = entry.Files,
                SubKeys = entry.SubKeys,
                View = entry.View,
            };
            Classify(target, system, locations, windows);
            plan.Targets.Add(target);
        }
        return plan;
    }

    /// <summary>Removes the plan's targets with the given ids; blocked or unknown ids are skipped.</summary>
    public static ForcedRemovalResult Remove(RollbackPlan plan, IReadOnlyCollection<string> ids)
    {
        var result = new ForcedRemovalResult();
        foreach (string id in ids)
        {
            RollbackTarget? target = plan.Removable.FirstOrDefault(t => t.Id == id);
            if (target == null)
            {
                result.Skipped.Add(id);
                continue;
            }
            try
            {
                RemoveTarget(target);
                result.Removed.Add(id);
            }
            catch (Exception ex)
            {
                result.Failed[id] = ex.Message;
            }
        }
        return result;
    }

    /// <summary>
    /// As <see cref="Remove(RollbackPlan, IReadOnlyCollection{string})"/>, but the chosen targets that
    /// need administrator rights go to the elevated broker first when an elevation service is given.
    /// A rollback that removed or failed anything is noted in the action history.
    /// </summary>
    /// <exception cref="ElevationDeclinedException">The UAC prompt was declined; nothing was removed.</exception>
    public static ForcedRemovalResult Remove(RollbackPlan plan, IReadOnlyCollection<string> ids, IElevationService? elevation)
    {
        List<RollbackTarget> elevated = elevation == null ? [] : plan.Removable.Where(t => t.NeedsAdministrator && ids.Contains(t.Id)).ToList();
        if (elevated.Count == 0)
        {
            return RecordRollback(plan, Remove(plan, ids));
        }
        ForcedRemovalResult brokered = elevation!.ExecuteAsync(new RemoveLogRollbackTargetsCommand { Targets = elevated.Select(t => t.ToDto()).ToList() })
            .GetAwaiter().GetResult().RemovalResult(elevated.Select(t => t.Id));
        ForcedRemovalResult result = Remove(plan, ids.Except(elevated.Select(t => t.Id)).ToList());
        result.Removed.AddRange(brokered.Removed);
        result.Skipped.AddRange(brokered.Skipped);
        foreach (KeyValuePair<string, string> failed in brokered.Failed)
        {
            result.Failed[failed.Key] = failed.Value;
        }
        return RecordRollback(plan, result);
    }

    private static ForcedRemovalResult RecordRollback(RollbackPlan plan, ForcedRemovalResult result)
    {
        if (result.Removed.Count > 0 || result.Failed.Count > 0)
        {
            ActionHistory.Record(HistoryAction.RolledBack, result.Outcome(),
                string.IsNullOrWhiteSpace(plan.Log.ProgramName) ? plan.Log.Name : plan.Log.ProgramName, plan.Log.Version, plan.Log.Publisher, detail: result.Removed.Count + " removed");
        }
        return result;
    }

    /// <summary>The elevated broker's side: removes the targets handed over and names them by their ids.</summary>
    public static ForcedRemovalResult RemoveInThisProcess(IReadOnlyList<LogRollbackTargetDto> targets)
    {
        var result = new ForcedRemovalResult();
        foreach (LogRollbackTargetDto dto in targets)
        {
            var target = new RollbackTarget(dto.Kind, dto.Path, dto.Value) { View = dto.View };
            try
            {
                RemoveTarget(target);
                result.Removed.Add(target.Id);
            }
            catch (Exception ex)
            {
                result.Failed[target.Id] = ex.Message;
            }
        }
        return result;
    }

    /// <summary>"HKLM\path" or "HKCU\path" as a key of the view it was recorded in.</summary>
    public static RegistryKeyRef KeyOf(string path, RegistryView view = RegistryView.Default)
    {
        int slash = path.IndexOf('\\');
        RegistryHive hive = path.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase) ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
        return new RegistryKeyRef(hive, view, slash < 0 ? string.Empty : path[(slash + 1)..]);
    }

    private static LogRollbackTargetKind KindOf(LogEntryKind kind) => kind switch
    {
        LogEntryKind.Folder => LogRollbackTargetKind.Folder,
        LogEntryKind.File => LogRollbackTargetKind.File,
        LogEntryKind.Shortcut => LogRollbackTargetKind.Shortcut,
        LogEntryKind.UninstallEntry => LogRollbackTargetKind.UninstallEntry,
        LogEntryKind.Service => LogRollbackTargetKind.Service,
        _ => LogRollbackTargetKind.Autostart,
    };

    private static bool Exists(InstallationLogEntry entry, IRollbackSystem system) => entry.Kind switch
    {
        LogEntryKind.Folder => system.DirectoryExists(entry.Path),
        LogEntryKind.File or LogEntryKind.Shortcut => system.FileExists(entry.Path),
        LogEntryKind.UninstallEntry => system.KeyExists(KeyOf(entry.Path, entry.View)),
        LogEntryKind.Service => system.ServiceImagePath(entry.Value ?? string.Empty) != null,
        _ => entry.Value != null && system.RunValues(KeyOf(entry.Path, entry.View)).ContainsKey(entry.Value),
    };

    private static void Classify(RollbackTarget target, IRollbackSystem system,
        IReadOnlyList<KeyValuePair<RegistryKeyRef, string>> locations, string windows)
    {
        switch (target.Kind)
        {
            case LogRollbackTargetKind.Folder:
            case LogRollbackTargetKind.File:
            case LogRollbackTargetKind.Shortcut:
                KeyValuePair<RegistryKeyRef, string> other = locations
                    .FirstOrDefault(l => ForcedSafety.IsSameOrBelow(l.Value, target.Path) && !ForcedSafety.IsSameOrBelow(target.Path, l.Value));
                bool inProfile = system.UserProfile.Length > 0 && ForcedSafety.IsSameOrBelow(target.Path, system.UserProfile);
                target.Block =
                    system.ContainsProgramFiles(target.Path) || (windows.Length > 0 && ForcedSafety.IsSameOrBelow(target.Path, windows)) ? RollbackBlock.ProtectedLocation :
                    system.ShortcutFolders.Any(f => ForcedSafety.IsSameOrBelow(f, target.Path)) || (inProfile && ForcedSafety.IsSameOrBelow(system.UserProfile, target.Path)) ? RollbackBlock.SharedFolder :
                    other.Key != null ? RollbackBlock.SharedWithOtherProgram :
                    target.Kind != LogRollbackTargetKind.Shortcut && inProfile && !target.Path.Contains(@"\AppData\", StringComparison.OrdinalIgnoreCase) ? RollbackBlock.UserContent :
                    RollbackBlock.None;
                target.BlockDetail = other.Key?.ToString();
                target.NeedsAdministrator = !inProfile;
                break;
            case LogRollbackTargetKind.UninstallEntry:
                RegistryKeyRef key = KeyOf(target.Path, target.View);
                target.Block = key.Path.Contains(@"\Uninstall\", StringComparison.OrdinalIgnoreCase) ? RollbackBlock.None : RollbackBlock.SystemKey;
                target.NeedsAdministrator = key.Hive == RegistryHive.LocalMachine;
                break;
            case LogRollbackTargetKind.Service:
                string image = Environment.ExpandEnvironmentVariables(system.ServiceImagePath(target.Value ?? string.Empty) ?? string.Empty).Trim('"');
                target.Block = windows.Length > 0 && image.StartsWith(windows, StringComparison.OrdinalIgnoreCase) ? RollbackBlock.WindowsComponent : RollbackBlock.None;
                target.NeedsAdministrator = true;
                break;
            default:
                target.NeedsAdministrator = KeyOf(target.Path, target.View).Hive == RegistryHive.LocalMachine;
                break;
        }
    }

    private static void RemoveTarget(RollbackTarget target)
    {
        switch (target.Kind)
        {
            case LogRollbackTargetKind.Folder:
            case LogRollbackTargetKind.Directory:
                Directory.Delete(target.Path, true);
                break;
            case LogRollbackTargetKind.File:
            case LogRollbackTargetKind.Shortcut:
                File.Delete(target.Path);
                break;
            case LogRollbackTargetKind.Service:
                using (var sc = System.Diagnostics.Process.Start("sc.exe", "delete \"" + target.Value + "\""))
                {
                    sc.WaitForExit();
                    if (sc.ExitCode != 0)
                    {
                        throw new InvalidOperationException("sc.exe delete ended with " + sc.ExitCode + ".");
                    }
                }
                break;
            default:
                RegistryKeyRef key = KeyOf(target.Path, target.View);
                using (RegistryKey root = RegistryKey.OpenBaseKey(key.Hive, key.View))
                {
                    if (target.Kind == LogRollbackTargetKind.Autostart)
                    {
                        using RegistryKey? run = root.OpenSubKey(key.Path, true);
                        run?.DeleteValue(target.Value!, false);
                    }
                    else
                    {
                        root.DeleteSubKeyTree(key.Path, false);
                    }
                }
                break;
        }
    }
}
