using System.Text.Json;
using System.Text.Json.Serialization;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Forced;

namespace MelsaRa.AppBuster.LibEngine.Elevation;

///<summary>A call that needs administrator rights; the elevated broker runs it and answers with a <see cref="ResultResponse"/>.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "command")]
[JsonDerivedType(typeof(SetMachinePolicyCommand), "setMachinePolicy")]
[JsonDerivedType(typeof(CreateSystemRestorePointCommand), "createSystemRestorePoint")]
[JsonDerivedType(typeof(InstallUpgradeOfferCommand), "installUpgradeOffer")]
[JsonDerivedType(typeof(RemoveLogRollbackTargetsCommand), "removeLogRollbackTargets")]
[JsonDerivedType(typeof(ForcedRemovalCommand), "forcedRemoval")]
[JsonDerivedType(typeof(RemovePackageCommand), "removePackage")]
[JsonDerivedType(typeof(ScheduleRemovalOnRebootCommand), "scheduleRemovalOnReboot")]
[JsonDerivedType(typeof(CloseProcessesCommand), "closeProcesses")]
[JsonDerivedType(typeof(RestoreBackupCommand), "restoreBackup")]
[JsonDerivedType(typeof(RemoveLeftoverCommand), "removeLeftover")]
public abstract class ElevationCommand
{
}

///<summary>Sets (Enable) or removes a named machine policy.</summary>
public sealed class SetMachinePolicyCommand : ElevationCommand
{
    public string Policy { get; set; } = string.Empty;
    public bool Enable { get; set; }
}

///<summary>Creates a system restore point.</summary>
public sealed class CreateSystemRestorePointCommand : ElevationCommand
{
}

///<summary>Installs the offered edition from the MSI package at Package.</summary>
public sealed class InstallUpgradeOfferCommand : ElevationCommand
{
    public string Package { get; set; } = string.Empty;
}

///<summary>Removes the rollback targets; the answer carries a <see cref="ForcedRemovalResult"/> by target id.</summary>
public sealed class RemoveLogRollbackTargetsCommand : ElevationCommand
{
    public List<LogRollbackTargetDto> Targets { get; set; } = [];
}

///<summary>Searches the query again and removes the findings with the ids; the answer carries a <see cref="ForcedRemovalResult"/>.</summary>
public sealed class ForcedRemovalCommand : ElevationCommand
{
    public string Text { get; set; } = string.Empty;
    public bool IsFolder { get; set; }
    public List<string> Ids { get; set; } = [];
}

///<summary>Removes a Store package for all users or the machine; a failure answers with the exit code of the removal.</summary>
public sealed class RemovePackageCommand : ElevationCommand
{
    public string Fullname { get; set; } = string.Empty;
    public string? FamilyName { get; set; }
    public AppPackage.RemovalType RemovalType { get; set; }
}

///<summary>Queues the folder, its files first, for deletion at the next restart.</summary>
public sealed class ScheduleRemovalOnRebootCommand : ElevationCommand
{
    public string Folder { get; set; } = string.Empty;
}

///<summary>Removes a leftover: what remains of its folder and its Uninstall entries.</summary>
public sealed class RemoveLeftoverCommand : ElevationCommand
{
    public string? Folder { get; set; }
    public List<Undo.RegistryKeyRef> Keys { get; set; } = [];
}

///<summary>Closes, or else ends, the processes with these ids.</summary>
public sealed class CloseProcessesCommand : ElevationCommand
{
    public List<int> Pids { get; set; } = [];
}

///<summary>Restores the backup of this name from the machine store; a refusal answers with its reason in Output.</summary>
public sealed class RestoreBackupCommand : ElevationCommand
{
    public string Name { get; set; } = string.Empty;
    public bool ProceedWithConflicts { get; set; }
}

///<summary>The broker's answer to a command.</summary>
public sealed class ResultResponse
{
    public bool Success { get; set; }
    public int ExitCode { get; set; }
    public string? Output { get; set; }
    public string? Error { get; set; }
    public bool RestartRequired { get; set; }

    private static readonly JsonSerializerOptions _PopulateOptions = new() { PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate };

    ///<summary>The answer to a removal command: its result, by id, in Output.</summary>
    public static ResultResponse ForRemoval(ForcedRemovalResult result) => new() { Success = true, Output = JsonSerializer.Serialize(result) };

    ///<summary>The removal result in Output; when the command failed, each of the ids failed with its error.</summary>
    public ForcedRemovalResult RemovalResult(IEnumerable<string> ids)
    {
        if (Success && Output is not null)
            return JsonSerializer.Deserialize<ForcedRemovalResult>(Output, _PopulateOptions)!;
        var result = new ForcedRemovalResult();
        foreach (string id in ids)
            result.Failed[id] = Error ?? "The elevated broker did not remove it.";
        return result;
    }
}

///<summary>The user declined the UAC prompt that starts the elevated broker.</summary>
public sealed class ElevationDeclinedException : Exception
{
    public ElevationDeclinedException() : base("The elevation prompt was declined.")
    {
    }
}

///<summary>What a rollback target is.</summary>
public enum LogRollbackTargetKind
{
    Folder,
    Directory,
    File,
    Shortcut,
    RegistryKey,
    UninstallEntry,
    Service,
    Autostart,
}

///<summary>A rollback target as it is handed to the elevated side.</summary>
public sealed class LogRollbackTargetDto
{
    public LogRollbackTargetKind Kind { get; set; }
    public string Path { get; set; } = string.Empty;
    public string? Value { get; set; }
    public Microsoft.Win32.RegistryView View { get; set; }
}
