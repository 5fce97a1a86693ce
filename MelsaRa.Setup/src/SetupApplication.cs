/*
 * Prepares the process before any window exists: it enables DPI awareness, lets WPF rescale on DPI
 * changes and fixes the UI culture from the command line, then runs SetupController. An exception
 * escaping any step is logged, and the engine quits with a failure code.
 */
using System;
using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

// Burn's managed host looks this attribute up in the assembly named by BootstrapperCore.config.
[assembly: BootstrapperApplication(typeof(MelsaRa.Setup.SetupApplication))]

namespace MelsaRa.Setup
{
    // Entry point of the bootstrapper application: Run() selects the language and hands
    // the setup over to the controller.
    public sealed class SetupApplication : BootstrapperApplication
    {
        protected override void Run()
        {
            try
            {
                // Before the first window exists.
                var dpi = NativeMethods.EnableDpiAwareness();
                // Lets WPF scale its windows when the DPI changes.
                AppContext.SetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", false);
                // The language is decided here, before the first window.
                Loc.Culture = Loc.SelectCulture(Command.GetCommandLineArgs(), message => Engine.Log(LogLevel.Standard, "[SetupUI] " + message));
                // Only this thread's UI culture is set, so UI work on this thread follows
                // Loc.Culture.
                Thread.CurrentThread.CurrentUICulture = Loc.Culture;
                Engine.Log(LogLevel.Standard, "[SetupUI] Language " + Loc.Culture.Name + ", DPI awareness " + dpi + ".");
                new SetupController(this).Run();
            }
            catch (Exception ex)
            {
                // Never leave the bootstrapper hanging in its state machine on an unhandled throw.
                Engine.Log(LogLevel.Error, "[SetupUI] " + ex);
                Engine.Quit(unchecked((int)0x80004005));
            }
        }
    }
}
