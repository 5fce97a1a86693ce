namespace MelsaRa.AppBuster.LibEngine.Winget;

///<summary>Why a winget upgrade failed.</summary>
public enum WingetUpgradeFailure
{
    None,
    Other,
    NotRun,
    TimedOut,
    TechnologyMismatch,
    AppInUse,
    InstallInProgress,
    RestartRequiredFirst,
    DownloadFailed,
    HashMismatch,
    BlockedByPolicy,
    Pinned,
    NotFound,
    SystemNotSupported,
    UpgradeNotSupported,
    AdminContextRequired,
    InsufficientDiskSpace,
    DependenciesNotMet,
    PackageSetupFailed
}

///<summary>How one "winget upgrade" ended.</summary>
public sealed class WingetUpgradeResult
{
    public bool Success { get; init; }
    public int ExitCode { get; init; }
    public string? Output { get; init; }
    public string? Error { get; init; }
    public WingetUpgradeFailure Failure { get; init; }

    ///<summary>The result for an exit code and the output that came with it.</summary>
    public static WingetUpgradeResult FromExit(int exitCode, string? output, string? error)
    {
        WingetUpgradeFailure failure = exitCode == 0 ? WingetUpgradeFailure.None : Classify(exitCode, output);
        return new WingetUpgradeResult
        {
            Success = exitCode == 0,
            ExitCode = exitCode,
            Output = output,
            Error = string.IsNullOrWhiteSpace(error) ? null : error.Trim(),
            Failure = failure
        };
    }

    ///<summary>The failure kind from winget's APPINSTALLER_CLI_ERROR codes.</summary>
    public static WingetUpgradeFailure Classify(int exitCode, string? output) => unchecked((uint)exitCode) switch
    {
        0x8A150008 => WingetUpgradeFailure.DownloadFailed,
        0x8A150011 => WingetUpgradeFailure.HashMismatch,
        0x8A150014 => WingetUpgradeFailure.NotFound,
        0x8A15002B => output?.Contains("technology", StringComparison.OrdinalIgnoreCase) == true
            ? WingetUpgradeFailure.TechnologyMismatch
            : output?.Contains("pin", StringComparison.OrdinalIgnoreCase) == true ? WingetUpgradeFailure.Pinned : WingetUpgradeFailure.UpgradeNotSupported,
        0x8A150101 or 0x8A150103 or 0x8A150111 => WingetUpgradeFailure.AppInUse,
        0x8A150102 => WingetUpgradeFailure.InstallInProgress,
        0x8A150104 or 0x8A150110 => WingetUpgradeFailure.DependenciesNotMet,
        0x8A150105 => WingetUpgradeFailure.InsufficientDiskSpace,
        0x8A15010A => WingetUpgradeFailure.RestartRequiredFirst,
        0x8A15010F => WingetUpgradeFailure.BlockedByPolicy,
        0x8A150113 => WingetUpgradeFailure.SystemNotSupported,
        0x8A150114 => WingetUpgradeFailure.UpgradeNotSupported,
        0x8A150109 or 0x8A150106 or 0x8A150108 or 0x8A150112 or 0x8A150006 => WingetUpgradeFailure.PackageSetupFailed,
        _ => output?.Contains("administrator context", StringComparison.OrdinalIgnoreCase) == true
            ? WingetUpgradeFailure.AdminContextRequired : WingetUpgradeFailure.Other
    };
}

///<summary>Progress of one app action: percent (null when unknown) and a status text.</summary>
public sealed class AppActionProgress
{
    public int? Percent { get; init; }
    public string? StatusText { get; init; }
}

///<summary>Applies winget upgrades.</summary>
public interface IWingetService
{
    Task<WingetUpgradeResult> UpgradeAsync(string packageId, IProgress<AppActionProgress>? progress = null);
}

///<summary>The service before the program is set up: it runs nothing.</summary>
public sealed class NoopWingetService : IWingetService
{
    public Task<WingetUpgradeResult> UpgradeAsync(string packageId, IProgress<AppActionProgress>? progress = null)
        => Task.FromResult(new WingetUpgradeResult { ExitCode = -1, Failure = WingetUpgradeFailure.NotRun, Error = "winget is not set up." });
}
