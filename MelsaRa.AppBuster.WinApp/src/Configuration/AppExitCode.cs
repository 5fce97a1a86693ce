/*
 * Compile-time constants, so their values are copied into any code that reads them.
 */
namespace MelsaRa.AppBuster.WinApp.Configuration;

/// <summary>
/// Process exit codes for the executable: success (0) and go-flag parse
/// failures (101).
/// </summary>
public static class AppExitCode
{
    public const int Success = 0;
    public const int InvalidArguments = 101;
}
