/*
 * The exit codes of "/apply FILE", named as UnattendedApply returns them. They are the
 * ApplyExitCode numbers; a run cancelled at the restore point question ends with 103.
 */
namespace MelsaRa.AppBuster.Premium.Lib.Profiles;

/// <summary>Exit codes of the unattended profile apply.</summary>
public static class ProfilesCommandLine
{
    public const int ExitSucceeded = ApplyExitCode.Success;
    public const int ExitRestartRequired = ApplyExitCode.SuccessRestartRequired;
    public const int ExitPartial = ApplyExitCode.PartialSuccess;
    public const int ExitInvalidFile = ApplyExitCode.InvalidProfile;

    /// <summary>The run was cancelled before anything was changed.</summary>
    public const int ExitCancelled = 103;

    public const int ExitNoElevation = ApplyExitCode.ElevationRequired;
    public const int ExitFailed = ApplyExitCode.UnexpectedError;
    public const int ExitNotLicensed = ApplyExitCode.NotLicensed;
}
