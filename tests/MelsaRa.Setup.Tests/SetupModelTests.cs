/*
 * Drives SetupModel through a stub host that only counts Install calls. It shows that the install
 * command does nothing until the licence is accepted, and that accepting it raises
 * CanExecuteChanged once.
 */
using MelsaRa.Setup;

namespace MelsaRa.Setup.Tests;

public class SetupModelTests
{
    // Stands for SetupController, whose Install plans the install with Burn.
    private sealed class Host : ISetupHost
    {
        /// <summary>
        /// Counts Install calls, which is the only host effect the test checks.
        /// </summary>
        public int Installs;
        public void Install() => Installs++;
        public void Repair() { }
        public void Uninstall() { }
        public void Cancel() { }
        public void Close() { }
        public void Launch() { }
        public void Restart() { }
        public string PickFolder(string current) => null;
        public void OpenLog() { }
        public void OpenLink(string url) { }
    }

    [Fact]
    public void InstallPage_PlansTheInstall_OnlyOnceTheLicenceIsAccepted()
    {
        var host = new Host();
        var model = new SetupModel(host, "AppBuster", "2.0.0");
        model.ShowInstall(false, null);
        var rechecked = 0;
        model.InstallCommand.CanExecuteChanged += (s, e) => rechecked++;

        // Before the licence is accepted, executing the command keeps the install page and never
        // reaches the host.
        model.InstallCommand.Execute(null);
        Assert.True(model.IsInstallPage);
        Assert.Equal(0, host.Installs);

        model.LicenseAccepted = true;
        // Setting LicenseAccepted raises CanExecuteChanged exactly once, so a bound button
        // re-evaluates.
        Assert.Equal(1, rechecked);
        Assert.True(model.InstallCommand.CanExecute(null));
        model.InstallCommand.Execute(null);
        Assert.Equal(1, host.Installs);
    }
}
