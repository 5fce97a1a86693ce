using MelsaRa.AppBuster.LibEngine.Uninstall;

namespace MelsaRa.AppBuster.LibEngine.Tests;

public class UninstallCommandTests
{
    [Fact]
    public void QuotedPathAndMsiExecSplitIntoCommandAndQuietForm()
    {
        var exe = UninstallCommand.Parse("\"C:\\Program Files\\Acme\\unins000.exe\" /LOG=x.txt")!;
        Assert.Equal(@"C:\Program Files\Acme\unins000.exe", exe.FileName);
        Assert.Equal("/LOG=x.txt", exe.Arguments);
        Assert.Null(UninstallCommand.Quiet("\"C:\\Program Files\\Acme\\unins000.exe\"", null));

        const string code = "{12345678-1234-1234-1234-123456789ABC}";
        var msi = UninstallCommand.Parse("MsiExec.exe /I" + code)!;
        Assert.Equal("MsiExec.exe", msi.FileName);
        Assert.Equal("/X" + code, msi.Arguments);
        Assert.Equal("/X" + code + " /qn /norestart", UninstallCommand.Quiet("MsiExec.exe /X" + code, null)!.Arguments);
    }

    [Fact]
    public void UnquotedPathWithSpacesEndsAfterExe()
    {
        var cmd = UninstallCommand.Parse(@"C:\Program Files\Acme Tool\uninstall.exe /S")!;
        Assert.Equal(@"C:\Program Files\Acme Tool\uninstall.exe", cmd.FileName);
        Assert.Equal("/S", cmd.Arguments);
        Assert.True(UninstallCommand.IsSuccess(3010));
        Assert.False(UninstallCommand.IsSuccess(1603));
    }
}
