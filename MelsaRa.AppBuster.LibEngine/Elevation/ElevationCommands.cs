using System.Text.Json.Serialization;

namespace MelsaRa.AppBuster.LibEngine.Elevation;

///<summary>A call that needs administrator rights; the elevated broker runs it and answers with a <see cref="ResultResponse"/>.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "command")]
[JsonDerivedType(typeof(SetMachinePolicyCommand), "setMachinePolicy")]
[JsonDerivedType(typeof(CreateSystemRestorePointCommand), "createSystemRestorePoint")]
[JsonDerivedType(typeof(InstallUpgradeOfferCommand), "installUpgradeOffer")]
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

///<summary>The broker's answer to a command.</summary>
public sealed class ResultResponse
{
    public bool Success { get; set; }
    public int ExitCode { get; set; }
    public string? Output { get; set; }
    public string? Error { get; set; }
    public bool RestartRequired { get; set; }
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
