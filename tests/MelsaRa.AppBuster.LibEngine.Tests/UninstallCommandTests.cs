/*
 * Tests UninstallCommand, which splits an uninstall string into file name and arguments, derives a
 * quiet form and judges exit codes. Alongside it, the tests cover AppPackage.DescribeRemoval,
 * AppPackage.RunsWithoutElevation and UninstallerFailedException.IsRealFailure.
 */
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Undo;
using MelsaRa.AppBuster.LibEngine.Uninstall;

namespace MelsaRa.AppBuster.LibEngine.Tests;

public class UninstallCommandTests
{
    [Fact]
    public void QuotedPathAndMsiExecSplitIntoCommandAndQuietForm()
    {
        // The quoted part becomes FileName without its quotes, and the rest, without the
        // separating space, becomes Arguments.
        var exe = UninstallCommand.Parse("\"C:\\Program Files\\Acme\\unins000.exe\" /LOG=x.txt")!;
        Assert.Equal(@"C:\Program Files\Acme\unins000.exe", exe.FileName);
        Assert.Equal("/LOG=x.txt", exe.Arguments);
        // Quiet gives null for this plain exe when null is passed as its second argument.
        Assert.Null(UninstallCommand.Quiet("\"C:\\Program Files\\Acme\\unins000.exe\"", null));

        const string code = "{12345678-1234-1234-1234-123456789ABC}";
        // Parse rewrites MsiExec's /I to /X, so the command removes the product, and keeps the
        // product code unchanged.
        var msi = UninstallCommand.Parse("MsiExec.exe /I" + code)!;
        Assert.Equal("MsiExec.exe", msi.FileName);
        Assert.Equal("/X" + code, msi.Arguments);
        // Quiet appends /qn /norestart to an MsiExec /X command, msiexec's switches for no user
        // interface and no restart.
        Assert.Equal("/X" + code + " /qn /norestart", UninstallCommand.Quiet("MsiExec.exe /X" + code, null)!.Arguments);
    }

    [Fact]
    public void UnquotedPathWithSpacesEndsAfterExe()
    {
        // Without quotes the file name runs through the first .exe, so spaces inside folder names
        // stay in the path.
        var cmd = UninstallCommand.Parse(@"C:\Program Files\Acme Tool\uninstall.exe /S")!;
        Assert.Equal(@"C:\Program Files\Acme Tool\uninstall.exe", cmd.FileName);
        Assert.Equal("/S", cmd.Arguments);
        // A missing closing quote is tolerated: the opening quote is dropped and the .exe rule
        // applies.
        var unterminated = UninstallCommand.Parse("\"C:\\Program Files\\Acme Tool\\uninstall.exe /S")!;
        Assert.Equal(@"C:\Program Files\Acme Tool\uninstall.exe", unterminated.FileName);
        Assert.Equal("/S", unterminated.Arguments);
        // IsSuccess is more than a zero check: 3010 passes while 1603 fails.
        Assert.True(UninstallCommand.IsSuccess(3010));
        Assert.False(UninstallCommand.IsSuccess(1603));
    }

    [Fact]
    public void RemovalIsDescribedForTheBackupAndTheElevationShield()
    {
        // Program builds a desktop package from an uninstall string; user marks it as installed
        // for the current user.
        AppPackage Program(string uninstall, bool user = false) => new() { ComponentType = ComponentType.DesktopApp, UninstallString = uninstall, IsInstalledForCurrentUser = user };
        var store = new AppPackage { ComponentType = ComponentType.AppX };

        // The kind is MsiProgram or ExeProgram depending on the uninstall string, Leftover when
        // the orphaned flag is set, and PackageState for AppX.
        Assert.Equal(RemovalKind.MsiProgram, Program("MsiExec.exe /X{12345678-1234-1234-1234-123456789ABC}").DescribeRemoval().Kind);
        Assert.Equal(RemovalKind.ExeProgram, Program("\"C:\\Tool\\unins000.exe\"").DescribeRemoval().Kind);
        Assert.Equal(RemovalKind.Leftover, new AppPackage { ComponentType = ComponentType.DesktopApp | ComponentType.OrphanedDesktopApp }.DescribeRemoval().Kind);
        Assert.Equal(RemovalKind.PackageState, store.DescribeRemoval().Kind);

        // A per-user program, or a Store package removed for the current user, needs no elevation;
        // a machine-wide program or an all-users Store removal does.
        Assert.True(Program("x.exe", user: true).RunsWithoutElevation(AppPackage.RemovalType.ForCurrentUser));
        Assert.False(Program("x.exe").RunsWithoutElevation(AppPackage.RemovalType.ForCurrentUser));
        Assert.True(store.RunsWithoutElevation(AppPackage.RemovalType.ForCurrentUser));
        Assert.False(store.RunsWithoutElevation(AppPackage.RemovalType.ForAllUsers));

        // A cancellation carrying the UserCancelled code is no real failure, while code 5 still
        // counts when wrapped as an inner exception.
        Assert.False(UninstallerFailedException.IsRealFailure(new UninstallerFailedException("cancelled", UninstallerFailedException.UserCancelled)));
        Assert.True(UninstallerFailedException.IsRealFailure(new InvalidOperationException("wrapped", new UninstallerFailedException("failed", 5))));
    }
}
