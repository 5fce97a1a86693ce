/*
 * The start of the program. It parses the command line, loads the settings and the log, and then
 * runs one of the ways AppStart.Choose picks: the elevated broker, a setup cleanup, the language
 * export, an unattended command or profile, the tray, or the main window. A start meant for the
 * window (unless /force) hands over to an instance already running and ends when that one takes it.
 * Every way without a window ends the process with its own exit code.
 */
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Windows;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.Premium.Lib.Automation;
using MelsaRa.AppBuster.Premium.Lib.History;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.KeepRemoved;
using MelsaRa.AppBuster.Premium.Lib.Profiles;
using MelsaRa.AppBuster.Premium.Lib.Setup;
using MelsaRa.AppBuster.Premium.Lib.Undo;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Globals;
using MelsaRa.AppBuster.WinApp.Promotion;
using MelsaRa.AppBuster.WinApp.Support;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.AppBuster.WinApp;

/// <summary>
/// The application: reads the start parameters and runs what they ask for.
/// </summary>
public partial class App : Application
{
    /// <summary>The command line of this start.</summary>
    public static StartParameters StartParameters { get; } = new();

    /// <summary>The installed apps, shared by the window and the premium part.</summary>
    public static AppPackageList AppPackageList { get; } = new();

    /// <summary>Self-elevation for the calls that need administrator rights; null when this
    /// process is an administrator already.</summary>
    public static IElevationService? ElevationService { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        bool parsed = StartParameters.Parse(e.Args);
        AppConfig.Load();
        InitializeLogging();
        ApplyLanguage();

        StartPath path = AppStart.Choose(StartParameters, parsed);
        Internals.Log?.Info("Start: {0} ({1})", path, string.Join(" ", e.Args));

        switch (path)
        {
            case StartPath.InvalidArguments:
                if (!StartParameters.Quiet)
                {
                    MessageBoxEx.Show(WinApp.Properties.Resources.Msg_WrongParameter + Environment.NewLine + StartParameters.InvalidArgument,
                        SharedGlobals.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                Shutdown(AppExitCode.InvalidArguments);
                return;

            case StartPath.ElevatedBroker:
                ElevatedBroker.UpgradeOfferHandler = UpgradeOfferBrokerInstall.HandleInBroker;
                ElevatedBroker.MachinePolicyHandler = Premium.Lib.Tweaks.MachinePolicies.SetInThisProcess;
                ElevatedBroker.RestorePointHandler = SystemRestorePoint.CreateSystemRestorePointInProcess;
                ElevatedBroker.LogRollbackHandler = Premium.Lib.Recording.LogRollback.RemoveInThisProcess;
                Shutdown(ElevatedBroker.Run(StartParameters.BrokerPipeName, StartParameters.BrokerParentPid, StartParameters.BrokerClientSid,
                    StartParameters.BrokerLog ? Path.Combine(SharedGlobals.LoggingPath, SharedGlobals.AppBaseName + ".Broker.log") : null));
                return;

            case StartPath.SetupCleanup:
                // Only the uninstaller removes the logon tasks; both remove stray processes.
                Shutdown(UninstallCleanup.Run(AppConfig.StartupPath, StartParameters.SetupCleanup == true,
                    message => Internals.Log?.Info(message)));
                return;

            case StartPath.ExportLanguage:
                Shutdown(ExportLanguageFile());
                return;
        }

        // /admin asks for the rights this start lacks: the elevated copy takes over.
        if (StartParameters.Admin && !UserRole.IsAdministrator && RestartElevated(e.Args))
        {
            return;
        }

        ElevationService = UserRole.IsAdministrator ? null : new ElevationService();
        ServiceLocator.Initialize(ElevationService);
        PremiumIntegration.Initialize(new PremiumHost());
        PremiumIntegration.ConfigurePremiumLicensing();
        // The engine's actions are written to the history and backed up before removal only while licensed.
        ActionHistoryConnector.Connect(SharedGlobals.ApplicationName);
        RemovalRestore.ConfigureBackup();

        switch (path)
        {
            case StartPath.Apply:
                Shutdown(UnattendedApply.Run(StartParameters.ApplyFile, StartParameters.Quiet));
                return;

            case StartPath.Unattended:
                Shutdown(UnattendedRun.Run(new UnattendedOptions
                {
                    Command = Enum.Parse<UnattendedCommand>(StartParameters.Command, true),
                    File = StartParameters.CommandFile,
                    Days = StartParameters.ReportDays,
                    Anonymize = StartParameters.Anonymize,
                    Quiet = StartParameters.Quiet
                }));
                return;

            case StartPath.Tray:
                // The tray runs with no window until it ends the application itself.
                if (!TrayHost.TryStart())
                {
                    Shutdown(AppExitCode.Success);
                }
                return;
        }

        // A start for the window goes to the window already open, if there is one; /force opens
        // another window.
        if (AppStart.HandsOver(StartParameters, StartRequestRelay.HandOver))
        {
            Internals.Log?.Info("Start (request {0}) handed to the running instance.", StartParameters.ForwardedRequest);
            Shutdown(AppExitCode.Success);
            return;
        }

        // Inside App, MainWindow names Application.MainWindow, so the window type is qualified.
        WinApp.MainWindow window = new();
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    /// <summary>Starts the log when the settings ask for one and stops it otherwise.</summary>
    public static void InitializeLogging()
    {
        Internals.Log = AppConfig.UserSettings.LogEnabled ? new Log(SharedGlobals.LoggingFilenamePath) : null;
    }

    /// <summary>/lang: wins over the language of the settings.</summary>
    private static void ApplyLanguage()
    {
        string language = string.IsNullOrEmpty(StartParameters.LangCode) ? AppConfig.ResolvedLanguageCulture : StartParameters.LangCode;
        if (string.IsNullOrEmpty(language))
        {
            return;
        }

        try
        {
            CultureInfo culture = CultureInfo.GetCultureInfo(language);
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }
        catch (CultureNotFoundException)
        {
            Internals.Log?.Warning("Language '{0}' is not known; the system language stays.", language);
        }
    }

    /// <summary>
    /// Writes the program's texts, one name=text line each, to a file in the current folder for
    /// translators.
    /// </summary>
    private static int ExportLanguageFile()
    {
        string file = Path.Combine(Environment.CurrentDirectory, SharedGlobals.AppBaseName + ".lng");
        try
        {
            ResourceSet? texts = WinApp.Properties.Resources.ResourceManager.GetResourceSet(CultureInfo.CurrentUICulture, true, true);
            File.WriteAllLines(file, (texts?.Cast<DictionaryEntry>() ?? [])
                .Select(entry => entry.Key + "=" + (entry.Value as string)?.Replace("\r", "\\r").Replace("\n", "\\n"))
                .OrderBy(line => line, StringComparer.Ordinal));
            Internals.Log?.Info("Language file written: {0}", file);
            return AppExitCode.Success;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Internals.Log?.Error("Language file '{0}' not written: {1}", file, error.Message);
            return AppExitCode.InvalidArguments;
        }
    }

    /// <summary>Tells the user that the settings file could not be written.</summary>
    public void MessageBoxWriteINIFileError()
    {
        MessageBoxEx.Show(WinApp.Properties.Resources.Msg_WriteINIFile_Error + Environment.NewLine + AppConfig.ConfigFullPathFilename,
            SharedGlobals.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>Starts a new copy with the same command line and ends this one.</summary>
    public void RestartApp()
    {
        if (Start(StartParameters.Args ?? [], false))
        {
            Shutdown(AppExitCode.Success);
        }
    }

    /// <summary>
    /// Starts an elevated copy with <paramref name="arguments"/> and ends this one. False, and
    /// this copy keeps running, when the user declines the elevation.
    /// </summary>
    public bool RestartElevated(IEnumerable<string> arguments)
    {
        if (!Start(arguments, true))
        {
            return false;
        }
        Shutdown(AppExitCode.Success);
        return true;
    }

    private static bool Start(IEnumerable<string> arguments, bool elevated)
    {
        // With /force: this process's window still takes hand-overs while it closes.
        ProcessStartInfo startInfo = new(Environment.ProcessPath!, arguments.Append("/force")) { UseShellExecute = true };
        if (elevated)
        {
            startInfo.Verb = "runas";
        }

        try
        {
            using Process? process = Process.Start(startInfo);
            return process != null;
        }
        catch (Win32Exception error)
        {
            // Declining the UAC prompt lands here as well.
            Internals.Log?.Warning("Restart not started: {0}", error.Message);
            return false;
        }
    }
}
