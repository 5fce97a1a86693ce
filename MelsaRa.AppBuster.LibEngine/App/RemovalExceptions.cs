namespace MelsaRa.AppBuster.LibEngine.App;

///<summary>A program's uninstaller did not start, or ended with a failing exit code.</summary>
public sealed class UninstallerFailedException : InvalidOperationException
{
    ///<summary>The exit code of MSI when the user cancels.</summary>
    public const int UserCancelled = 1602;

    public UninstallerFailedException(string message, int? exitCode) : base(message)
    {
        ExitCode = exitCode;
    }

    ///<summary>Null when the uninstaller never started.</summary>
    public int? ExitCode { get; }
    public bool Cancelled => ExitCode == UserCancelled;
    ///<summary>The uninstaller was still running when the wait ended; the wait here ends only with it.</summary>
    public bool StillRunning { get; init; }

    ///<summary>True when the exception, or the one it wraps, is an uninstaller that failed rather than one the user cancelled or that still runs.</summary>
    public static bool IsRealFailure(Exception ex)
        => (ex as UninstallerFailedException ?? ex.InnerException as UninstallerFailedException) is { Cancelled: false, StillRunning: false };
}

///<summary>Windows refused to remove a Store package; HResult holds its error code.</summary>
public sealed class PackageRemovalFailedException : InvalidOperationException
{
    public PackageRemovalFailedException(string message, int hresult) : base(message)
    {
        HResult = hresult;
    }
}

///<summary>Windows refused to install a Store package.</summary>
public sealed class PackageInstallFailedException : InvalidOperationException
{
    public PackageInstallFailedException(string message, int hresult, bool packageFilesMissing) : base(message)
    {
        HResult = hresult;
        PackageFilesMissing = packageFilesMissing;
    }

    public bool PackageFilesMissing { get; }
}

///<summary>A folder was not deleted because it is a protected location.</summary>
public sealed class UnsafeDeletionPathException : IOException
{
    public UnsafeDeletionPathException(string path) : base("'" + path + "' is a protected location and is not deleted.")
    {
        Path = path;
    }

    public string Path { get; }
}

///<summary>The package is installed for another account only.</summary>
public sealed class InstalledForAnotherUserException : InvalidOperationException
{
    public InstalledForAnotherUserException(string userName) : base("The package is installed for " + userName + ".")
    {
        UserName = userName;
    }

    public string UserName { get; }
}

///<summary>The package is not installed in the scope the removal was asked for.</summary>
public sealed class ScopeNotApplicableException : InvalidOperationException
{
    public ScopeNotApplicableException(string message) : base(message)
    {
    }
}
