/*
 * Carries an estimated install percentage, and the outcome of one msiexec run: exit code, reboot
 * flag and log path.
 */
namespace MelsaRa.AppBuster.WinApp.Promotion;

public sealed class MsiInstallProgress
{
    public int PercentComplete { get; init; }
}

public sealed class MsiInstallResult
{
    public bool Success { get; init; }
    public int ExitCode { get; init; }
    public bool RebootRequired { get; init; }
    public string? LogFilePath { get; init; }
}
