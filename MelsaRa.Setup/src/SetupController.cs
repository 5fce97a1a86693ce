/*
 * Runs one Burn bundle from start to end. Run hooks the engine events, applies name=value
 * command-line values, caches product variables, shows a WPF window for full or passive display,
 * starts detection and pumps the dispatcher until Shutdown stops it; then it quits the engine with
 * finalStatus. Engine callbacks arrive on Burn's thread and reach the model through OnUi (waiting)
 * or OnUiAsync (queued). Detection leads to a page or straight to Plan; PlanComplete starts Apply;
 * cache and execute percentages merge into one bar; ApplyComplete ends in ShowResult. A shared
 * cancel flag is answered at each result-bearing callback, and a separate portable path copies,
 * licenses and verifies files on a worker task with throttled progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using BA = Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace MelsaRa.Setup
{
    // Drives one Burn bundle: detection, planning, apply, progress and result, for the
    // interactive window modes and for the waiting background modes in the same way.
    internal sealed class SetupController : ISetupHost, IPortableHost
    {
        /// <summary>
        /// Switches whose next argument is their value and not a name=value pair. They are matched
        /// without the leading slashes or dashes and ignoring case, so "-L" and "/log" both count.
        /// </summary>
        private static readonly string[] SwitchesWithValue = new[] { "log", "l", "lang" };
        /// <summary>
        /// Each is the Win32 code ORed into the 0x8007xxxx range, so it is negative like every
        /// other failure status and passes the "status &lt; 0" tests below.
        /// </summary>
        private static readonly int UserExit = HResultFromWin32(1602);  // ERROR_INSTALL_USEREXIT
        private static readonly int Cancelled = HResultFromWin32(1223); // ERROR_CANCELLED, elevation refused
        private static readonly int NewerInstalled = HResultFromWin32(1638); // ERROR_PRODUCT_VERSION

        /// <summary>
        /// Product variable names. They are read through ProductVariable, where an unset or blank
        /// value reads as null.
        /// </summary>
        private const string MainPackageVariable = "SetupMainPackageId";
        private const string LaunchExecutableVariable = "SetupLaunchExecutable";
        private const string CompanyNameVariable = "SetupCompanyName";
        private const string RecommendationsVariable = "SetupRecommendations";
        private const string RecommendationCountVariable = "SetupRecommendationCount";
        private const string NoRecommendationsSwitch = "norecommendations";
        private const string RelaunchVariable = "SetupRelaunch";
        private const string RelaunchArgumentsVariable = "SetupRelaunchArguments";
        /// <summary>
        /// Read with IsSet, so only "1", "yes" or "true" switches the passive result page on.
        /// </summary>
        private const string ReportResultVariable = "SetupReportResult";

        /// <summary>
        /// Fixed for the whole run at construction from the engine's command.
        /// </summary>
        private readonly BA.BootstrapperApplication application;
        private readonly BA.Display display;
        private readonly BA.LaunchAction action;

        /// <summary>
        /// Dispatcher of the thread that calls Run. All model and window access is marshalled to
        /// it.
        /// </summary>
        private Dispatcher dispatcher;
        private SetupModel model;
        private MainWindow window;
        /// <summary>
        /// Stays IntPtr.Zero when no window is shown. Apply and the folder picker get it as their
        /// owner.
        /// </summary>
        private IntPtr windowHandle;

        // Whether this bundle is installed, the newest older version to update from, and the
        // newest newer version that is installed.
        private bool installed;
        /// <summary>
        /// Null means no older related version was seen. That choice makes Plan pick Update over
        /// Install and lets the pages name the old version.
        /// </summary>
        private Version upgradeFrom;
        private Version newerInstalled;
        /// <summary>
        /// Set by Plan. It steers the repair package filter, the launch and relaunch checks and the
        /// recommendations.
        /// </summary>
        private SetupMode mode;
        /// <summary>
        /// Page to return to when the elevation prompt is declined.
        /// </summary>
        private SetupPage pageBeforeApply;

        // Set from another thread (Cancel button), and at the end around the elevation.
        private volatile bool cancelRequested;
        private volatile bool elevating;

        /// <summary>
        /// Exit code handed to Engine.Quit once the dispatcher loop ends. It stays 0 unless a path
        /// below sets it.
        /// </summary>
        private int finalStatus;
        /// <summary>
        /// restartRequired comes from ApplyComplete, allowRestart only from the Restart button. The
        /// Shutdown handler asks for a restart only when both are true.
        /// </summary>
        private bool restartRequired;
        private bool allowRestart;
        /// <summary>
        /// Each holds 0 to 100 for its phase. ReportProgress adds them and divides by phaseCount.
        /// </summary>
        private int cacheProgress;
        private int executeProgress;
        /// <summary>
        /// The last error message Burn reported. The failure page prefers it to the Win32 text, and
        /// Plan clears it before each run.
        /// </summary>
        private string lastError;

        // Read in a hot callback, so cached: Burn's string variables are a COM
        // dictionary and every read is a round trip.
        private string mainPackageId;
        private string launchExecutable;

        // Burn variables of the portable target.
        private const string PortableTargetVariable = "SetupPortableTarget";
        private const string PortableFolderVariable = "SetupPortableFolder";
        private const string PortableBaseNameVariable = "SetupPortableBaseName";
        private const string PortableFilesVariable = "SetupPortableFiles";
        private const string PortableLaunchVariable = "SetupPortableLaunchExecutable";
        private const string PortableArchitectureVariable = "SetupPortableArchitecture";
        private const string PortableLegacyFilesVariable = "SetupPortableLegacyFiles";
        private const string PortableLegacyFoldersVariable = "SetupPortableLegacyFolders";

        // Weights of the portable steps in the overall progress.
        private const int CopyWeight = 55;
        /// <summary>
        /// Weights are relative to their sum: 78 with the license step, 70 without. With a license
        /// step, verification starts at 63 * 100 / 78, which gives 80 percent.
        /// </summary>
        private const int LicenseWeight = 8;
        private const int VerifyWeight = 15;

        /// <summary>
        /// Stays null unless EnablePortable read a complete set of portable variables.
        /// </summary>
        private PortableSettings portable;
        private IPortableLicenseHook licenseHook;
        /// <summary>
        /// Both are non-null only while a copy runs. CopyPortable refuses a second copy while
        /// portableTask is set, and FinishPortable clears both.
        /// </summary>
        private CancellationTokenSource portableCancel;
        private Task portableTask;

        // A refresh asked for while one is running is done once more after it.
        private bool refreshing;
        /// <summary>
        /// Both are touched only on the UI thread: RefreshDrives is called there and its
        /// continuation returns through OnUiAsync.
        /// </summary>
        private bool refreshPending;

        private Version bundleVersion = new Version(0, 0, 0, 0);
        /// <summary>
        /// Never below 1, so ReportProgress never divides by zero.
        /// </summary>
        private int phaseCount = 1;

        public SetupController( BA.BootstrapperApplication application )
        {
            // Only stores the command values. No engine call happens before Run.
            this.application = application;
            this.display = application.Command.Display;
            this.action = application.Command.Action;
        }

        private BA.Engine Engine => this.application.Engine;

        /// <summary>
        /// Only full display gets the pages. Passive display shows a window but runs without
        /// choices.
        /// </summary>
        private bool Interactive => this.display == BA.Display.Full;

        private bool ShowsWindow => this.display == BA.Display.Full || this.display == BA.Display.Passive;

        /// <summary>
        /// Read afresh each time, so it follows the normalized or user-chosen InstallFolder. It is
        /// null when no launch executable is configured.
        /// </summary>
        private string LaunchPath =>
            string.IsNullOrEmpty( this.launchExecutable ) ? null : System.IO.Path.Combine( this.Engine.StringVariables[ "InstallFolder" ], this.launchExecutable );

        /// <summary>
        /// The order of steps matters. Handlers are attached before Detect so no event is lost.
        /// Command-line values are written before product variables are read, so the command line
        /// can override them. The window exists before Detect, so OnDetectComplete finds a model.
        /// Dispatcher.Run blocks until Shutdown calls InvokeShutdown.
        /// </summary>
        public void Run()
        {
            this.dispatcher = Dispatcher.CurrentDispatcher;
            // An exception on the UI thread ends setup with E_FAIL instead of taking the process
            // down.
            this.dispatcher.UnhandledException += this.OnUnhandledException;

            // Raised on Burn's thread before DetectComplete, so OnDetectComplete on the UI thread
            // already sees the value.
            this.application.DetectBegin += ( s, e ) => { this.installed = e.Installed; };
            this.application.DetectRelatedBundle += ( s, e ) => this.NoteRelated( "bundle", e.Operation, e.Version );
            this.application.DetectRelatedMsiPackage += ( s, e ) => this.NoteRelated( "MSI", e.Operation, e.Version );
            // OnUi blocks Burn's thread until the page or plan is chosen.
            this.application.DetectComplete += ( s, e ) => this.OnUi( () => this.OnDetectComplete( e.Status ) );
            this.application.PlanPackageBegin += this.OnPlanPackageBegin;
            this.application.ResolveSource += this.OnResolveSource;
            this.application.PlanComplete += this.OnPlanComplete;
            // With two phases, cache at 100 and execute at 40, the bar shows (100 + 40) / 2 = 70.
            this.application.ApplyPhaseCount += ( s, e ) => this.phaseCount = Math.Max( 1, e.PhaseCount );
            // Only a flag is set here. The next RegisterBegin, CacheBegin or ExecuteBegin brings
            // the window back through AfterElevation, which clears the flag, so it runs once per
            // elevation.
            this.application.Elevate += ( s, e ) =>
            {
                this.Log( "Requesting administrator rights." );
                this.elevating = true;
            };
            this.application.RegisterBegin += ( s, e ) => this.OnUiAsync( this.AfterElevation );
            this.application.CacheBegin += ( s, e ) => this.OnUiAsync( this.AfterElevation );
            this.application.ExecuteBegin += ( s, e ) => this.OnUiAsync( this.AfterElevation );
            // Cache progress is also a point where a pending cancel reaches Burn.
            this.application.CacheAcquireProgress += ( s, e ) =>
            {
                this.cacheProgress = e.OverallPercentage;
                this.ReportProgress();
                this.CheckCancel( e );
            };
            this.application.CacheComplete += ( s, e ) =>
            {
                this.cacheProgress = 100;
                this.ReportProgress();
            };
            this.application.ExecutePackageBegin += ( s, e ) =>
            {
                // OnUiAsync does nothing without a model, so quiet modes skip the status text. The
                // cancel answer below still applies.
                this.OnUiAsync( () => this.model.StatusText = Loc.Get( this.cancelRequested ? "ProgressCancelling" : "ProgressWorking" ) );
                this.CheckCancel( e );
            };
            this.application.ExecuteProgress += this.OnExecuteProgress;
            this.application.Progress += ( s, e ) => this.CheckCancel( e );
            this.application.ExecuteMsiMessage += ( s, e ) => this.CheckCancel( e );
            this.application.ExecuteFilesInUse += this.OnFilesInUse;
            this.application.Error += this.OnError;
            this.application.ApplyComplete += this.OnApplyComplete;
            // Burn raises Shutdown after Quit. A restart is requested only when the apply needed
            // one and the user chose the Restart button.
            this.application.Shutdown += ( s, e ) =>
            {
                if( this.allowRestart && this.restartRequired )
                {
                    e.Result = BA.Result.Restart;
                }
            };

            // Must precede the ProductVariable reads below so command-line values take effect.
            this.ApplyCommandLineVariables();

            this.bundleVersion = Normalize( this.Engine.VersionVariables[ "WixBundleVersion" ] );
            this.mainPackageId = this.ProductVariable( MainPackageVariable );
            this.launchExecutable = this.ProductVariable( LaunchExecutableVariable );
            // Keeps the Loc default when the bundle sets no company name.
            Loc.CompanyName = this.ProductVariable( CompanyNameVariable ) ?? Loc.CompanyName;

            // The model and window exist only for full and passive display. Every model access
            // elsewhere relies on this.
            if( this.ShowsWindow )
            {
                this.model = new SetupModel( this, this.Engine.StringVariables[ "WixBundleName" ], VersionText( this.bundleVersion ) );

                // The portable choice only shows on the interactive welcome page,
                // so no other display pays for the drive and product reads.
                if( this.Interactive )
                {
                    this.EnablePortable();
                }

                this.window = new MainWindow( this.model );
                this.window.Show();
                // Read after Show, because WindowInteropHelper.Handle is zero until the window's
                // HWND is created.
                this.windowHandle = new WindowInteropHelper( this.window ).Handle;
            }

            // Detection runs on Burn's thread and raises events while Dispatcher.Run pumps below.
            this.Engine.Detect();
            Dispatcher.Run();

            // Reached only after InvokeShutdown. finalStatus holds whatever the last path set.
            this.Engine.Quit( this.finalStatus );
        }

        /// <summary>
        /// A blank folder in the model leaves the detected InstallFolder in place. This is called
        /// only from the window, so the model is present.
        /// </summary>
        public void Install()
        {
            if( !string.IsNullOrWhiteSpace( this.model.InstallFolder ) )
            {
                this.Engine.StringVariables[ "InstallFolder" ] = this.model.InstallFolder;
            }

            this.Plan( BA.LaunchAction.Install );
        }

        public void Repair() => this.Plan( BA.LaunchAction.Repair );

        public void Uninstall() => this.Plan( BA.LaunchAction.Uninstall );

        /// <summary>
        /// A second click after a confirmed cancel is ignored. The page is checked after the prompt
        /// because the apply may finish while it is open; ShowResult dismisses it. Only the flag is
        /// set: Burn sees it at the next callback through CheckCancel.
        /// </summary>
        public async void Cancel()
        {
            if( this.cancelRequested )
            {
                return;
            }

            bool confirmed = await this.model.Prompt( Loc.Get( "CancelPromptTitle" ), Loc.Get( "CancelPromptText" ), null,
                Loc.Get( "CancelPromptYes" ), Loc.Get( "CancelPromptNo" ) );

            if( confirmed && this.model.Page == SetupPage.Progress )
            {
                this.Log( "Cancel requested by the user." );
                this.cancelRequested = true;
                this.model.StatusText = Loc.Get( "ProgressCancelling" );
            }
        }

        /// <summary>
        /// Launch and Restart also end here. A running portable copy is stopped before the window
        /// and loop shut down.
        /// </summary>
        public void Close()
        {
            // Closing before a result page counts as cancelled by the user.
            if( this.model != null && this.model.Page != SetupPage.Done && this.model.Page != SetupPage.Message &&
                this.model.Page != SetupPage.PortableDone )
            {
                this.finalStatus = UserExit;
            }

            this.ClosePortable();
            this.Shutdown();
        }

        /// <summary>
        /// Without a configured launch executable, this only closes setup.
        /// </summary>
        public void Launch()
        {
            string path = this.LaunchPath;

            if( path == null )
            {
                this.Close();
                return;
            }

            UserShell.Start( path, System.IO.Path.GetDirectoryName( path ), false, this.Log );
            this.Close();
        }

        /// <summary>
        /// The elevation state is only logged. The result depends on UserShell.CanStartAsUser
        /// alone.
        /// </summary>
        private bool CanLaunchAsUser()
        {
            bool elevated = UserShell.IsElevated;
            bool shell = UserShell.CanStartAsUser;

            this.Log( $"Setup elevated: {elevated}; the application can be started as the signed-in user: {shell}." );

            return shell;
        }

        /// <summary>
        /// Only marks the restart as allowed. The engine's Shutdown handler then answers Restart if
        /// the apply required one.
        /// </summary>
        public void Restart()
        {
            this.allowRestart = true;
            this.Close();
        }

        public string PickFolder( string current ) => FolderPicker.Show( this.windowHandle, Loc.Get( "FolderPickerTitle" ), current );

        /// <summary>
        /// Opens the bundle log in Notepad with the path quoted for spaces. A failure is logged and
        /// ignored.
        /// </summary>
        public void OpenLog()
        {
            string log = this.Engine.StringVariables[ "WixBundleLog" ];

            try
            {
                System.Diagnostics.Process.Start( new System.Diagnostics.ProcessStartInfo( "notepad.exe", $"\"{log}\"" ) { UseShellExecute = true } );
            }
            catch( Exception ex )
            {
                this.Log( $"Could not open the log {log}: {ex.Message}" );
            }
        }

        public void OpenLink( string url )
        {
            this.Log( $"Opening {url}" );
            UserShell.Start( url, null, true, this.Log );
        }

        // Related bundles and MSIs announce themselves during detection.
        private void NoteRelated( string kind, BA.RelatedOperation operation, Version version )
        {
            Version seen = Normalize( version );
            int relation = seen.CompareTo( this.bundleVersion );

            this.Log( $"Related {kind} {seen} (Burn: {operation}), this setup {this.bundleVersion}." );

            if( relation > 0 )
            {
                this.newerInstalled = Max( this.newerInstalled, seen );
            }
            else if( relation < 0 )
            {
                this.upgradeFrom = Max( this.upgradeFrom, seen );
            }
        }

        // A missing version reads as 0.0.0.0, missing build and revision parts as 0.
        private static Version Normalize( Version version ) =>
            version == null ? new Version( 0, 0, 0, 0 ) : new Version( version.Major, version.Minor, Math.Max( version.Build, 0 ), Math.Max( version.Revision, 0 ) );

        /// <summary>
        /// Runs on the UI thread through OnUi. The install folder is resolved first, so pages and
        /// plans see the final path. A failed detection ends here through Finish. Quiet modes plan
        /// at once, and full display picks the page from the command action and the detected
        /// versions.
        /// </summary>
        private void OnDetectComplete( int status )
        {
            this.NormalizeInstallFolder();

            this.Log( $"Detected: installed={this.installed}, upgrade from={this.upgradeFrom}, newer installed={this.newerInstalled}, action={this.action}, display={this.display}." );

            if( status < 0 )
            {
                this.Finish( status );
                return;
            }

            if( !this.Interactive )
            {
                // An action of Unknown means a plain run, which installs.
                var planned = this.action == BA.LaunchAction.Unknown ? BA.LaunchAction.Install : this.action;

                if( planned == BA.LaunchAction.Help )
                {
                    // Help has nothing to show without the window.
                    this.Shutdown();
                    return;
                }

                // Applies only when this bundle itself is not installed. The run then ends with
                // NewerInstalled and plans nothing.
                if( planned == BA.LaunchAction.Install && this.newerInstalled != null && !this.installed )
                {
                    this.Log( $"Version {this.newerInstalled} is already installed, nothing to do." );
                    this.finalStatus = NewerInstalled;
                    this.Shutdown();
                    return;
                }

                this.Plan( planned );
                return;
            }

            // The folder page starts from the normalized InstallFolder.
            this.model.InstallFolder = this.Engine.StringVariables[ "InstallFolder" ];

            switch( this.action )
            {
                case BA.LaunchAction.Help:
                    this.model.ShowHelp( System.IO.Path.GetFileName( this.Engine.StringVariables[ "WixBundleOriginalSource" ] ) );
                    return;
                case BA.LaunchAction.Uninstall:
                    this.model.ShowUninstall();
                    return;
                case BA.LaunchAction.Layout:
                    // Layout is planned at once, with no page to choose from.
                    this.Plan( BA.LaunchAction.Layout );
                    return;
                default:
                    if( this.installed )
                    {
                        this.model.ShowMaintenance();
                    }
                    else if( this.newerInstalled != null )
                    {
                        // Recorded now because no apply follows on this path.
                        this.finalStatus = NewerInstalled;
                        this.model.ShowDowngrade( VersionText( this.newerInstalled ) );
                    }
                    else if( this.model.PortableEnabled )
                    {
                        // Nothing is installed yet, so the welcome page offers the
                        // installed version and the portable version to choose between.
                        this.model.ShowStart( this.upgradeFrom != null, this.upgradeFrom != null ? VersionText( this.upgradeFrom ) : null );
                    }
                    else
                    {
                        this.model.ShowInstall( this.upgradeFrom != null, this.upgradeFrom != null ? VersionText( this.upgradeFrom ) : null );
                    }

                    return;
            }
        }

        /// <summary>
        /// Layout and any other action fall to the default branch, so their mode is Update or
        /// Install depending on upgradeFrom. Per-run state is reset, so a new plan after a declined
        /// elevation starts clean. Engine.Plan returns at once, and PlanComplete follows on Burn's
        /// thread.
        /// </summary>
        private void Plan( BA.LaunchAction planned )
        {
            switch( planned )
            {
                case BA.LaunchAction.Uninstall:
                    this.mode = SetupMode.Uninstall;
                    break;
                case BA.LaunchAction.Repair:
                    this.mode = SetupMode.Repair;
                    break;
                default:
                    this.mode = this.upgradeFrom != null ? SetupMode.Update : SetupMode.Install;
                    break;
            }

            this.cancelRequested = false;
            this.cacheProgress = 0;
            this.executeProgress = 0;
            this.lastError = null;
            this.finalStatus = 0;

            if( this.model != null )
            {
                // Recorded before ShowProgress replaces the page, so a declined elevation can
                // return to it.
                this.pageBeforeApply = this.model.Page;
                this.model.ShowProgress( this.mode );
            }

            this.Log( $"Planning {planned}." );
            this.Engine.Plan( planned );
        }

        // A repair only touches the main package.
        private void OnPlanPackageBegin( object sender, BA.PlanPackageBeginEventArgs e )
        {
            if( this.mode == SetupMode.Repair && e.PackageId != this.mainPackageId )
            {
                e.State = BA.RequestState.None;
            }
        }

        // A missing package is downloaded when the bundle names a download source for it.
        private void OnResolveSource( object sender, BA.ResolveSourceEventArgs e )
        {
            if( !string.IsNullOrEmpty( e.DownloadSource ) )
            {
                e.Result = BA.Result.Download;
            }
        }

        /// <summary>
        /// Runs on Burn's thread. A failed plan goes straight to the result; otherwise Apply gets
        /// the window handle, or zero without a window.
        /// </summary>
        private void OnPlanComplete( object sender, BA.PlanCompleteEventArgs e )
        {
            if( e.Status < 0 )
            {
                this.OnUi( () => this.ShowResult( e.Status ) );
                return;
            }

            this.Engine.Apply( this.windowHandle );
        }

        /// <summary>
        /// In embedded display the same percentages are forwarded to the parent process.
        /// </summary>
        private void OnExecuteProgress( object sender, BA.ExecuteProgressEventArgs e )
        {
            this.executeProgress = e.OverallPercentage;
            this.ReportProgress();

            if( this.display == BA.Display.Embedded )
            {
                this.Engine.SendEmbeddedProgress( e.ProgressPercentage, e.OverallPercentage );
            }

            this.CheckCancel( e );
        }

        /// <summary>
        /// Quiet runs restart only for command restart values ordered after Prompt, such as
        /// Automatic or Always. Full display leaves the restart to the Restart button.
        /// </summary>
        private void OnApplyComplete( object sender, BA.ApplyCompleteEventArgs e )
        {
            this.restartRequired = e.Restart == BA.ApplyRestart.RestartRequired;

            if( !this.Interactive && this.restartRequired && (int) this.application.Command.Restart > (int) BA.Restart.Prompt )
            {
                e.Result = BA.Result.Restart;
            }

            int status = e.Status;
            this.OnUi( () => this.ShowResult( status ) );
        }

        // The elevation prompt takes the foreground away from the window; it is brought
        // back once the engine goes on.
        private void AfterElevation()
        {
            if( !this.elevating || this.window == null )
            {
                return;
            }

            this.elevating = false;

            bool foreground = this.window.BringToFront();
            this.Log( $"Setup window brought to front after the elevation prompt (foreground: {foreground})." );
        }

        /// <summary>
        /// The checks run in order: a user cancel first, then quiet modes, then a declined
        /// elevation, and finally the result page. AfterElevation runs first in case no begin event
        /// followed the prompt.
        /// </summary>
        private void ShowResult( int status )
        {
            this.AfterElevation();

            this.finalStatus = status;

            this.Log( $"Finished {this.mode} with 0x{status:X8}, restart required: {this.restartRequired}." );

            // Keeps an open prompt from blocking the result page.
            this.model?.DismissPrompt();

            // Even in full display, a cancelled run closes at once without a result page.
            if( this.cancelRequested && status < 0 )
            {
                // A cancelled run ends with ERROR_INSTALL_USEREXIT (1602).
                this.finalStatus = UserExit;
                this.Shutdown();
                return;
            }

            if( !this.Interactive )
            {
                // The application is restarted only after success, and never while a reboot is
                // pending.
                if( status >= 0 && !this.restartRequired )
                {
                    this.RelaunchIfRequested();
                }

                // In passive mode a failure or a pending restart is only shown when the caller asks for it.
                if( this.display == BA.Display.Passive && this.model != null &&
                    status != Cancelled && ( status < 0 || this.restartRequired ) && this.IsSet( ReportResultVariable ) )
                {
                    this.ShowOutcome( status, false );
                    return;
                }

                this.Shutdown();
                return;
            }

            // Only full display gets here. Nothing was changed, so the exit code goes back to 0
            // and the user can try again.
            if( status == Cancelled )
            {
                // Declined elevation prompt: back to the page before the apply, with a notice.
                this.finalStatus = 0;
                this.model.Return( this.pageBeforeApply );
                this.model.Notice = Loc.Get( "ElevationDeclined" );
                return;
            }

            // The && chain stops early, so CanLaunchAsUser logs only after the other checks pass.
            bool launchable = status >= 0 && ( this.mode == SetupMode.Install || this.mode == SetupMode.Update )
                && this.LaunchPath != null && System.IO.File.Exists( this.LaunchPath ) && this.CanLaunchAsUser();

            this.ShowOutcome( status, launchable );

            if( status >= 0 )
            {
                this.ShowRecommendations();
            }
        }

        /// <summary>
        /// X8 prints the 32-bit pattern, so a negative HRESULT shows as eight hex digits. The log
        /// link is offered only when the log file exists.
        /// </summary>
        private void ShowOutcome( int status, bool launchable )
        {
            if( status >= 0 )
            {
                this.model.ShowDone( this.restartRequired, launchable );
                return;
            }

            string log = this.Engine.StringVariables[ "WixBundleLog" ];
            this.model.ShowFailure( $"0x{status:X8}", this.lastError ?? Win32Message( status ),
                !string.IsNullOrEmpty( log ) && System.IO.File.Exists( log ) );
        }

        // Starts the application after a background install or update when the caller asks for it.
        private void RelaunchIfRequested()
        {
            if( !this.IsSet( RelaunchVariable ) )
            {
                return;
            }

            string executable = this.LaunchPath;

            if( ( this.mode != SetupMode.Install && this.mode != SetupMode.Update ) || executable == null || !System.IO.File.Exists( executable ) )
            {
                this.Log( $"Not relaunching after {this.mode}: no application to start ({executable ?? "SetupLaunchExecutable not set"})." );
                return;
            }

            string arguments = this.ProductVariable( RelaunchArgumentsVariable );

            this.Log( $"Relaunching {executable} {arguments}".TrimEnd() );
            UserShell.Start( executable, arguments, System.IO.Path.GetDirectoryName( executable ), false, this.Log );
        }

        // Name=value arguments set Burn string variables. The value after a switch such as
        // /log belongs to the switch, and Wix* variables stay unchanged.
        private void ApplyCommandLineVariables()
        {
            bool awaitValue = false;

            foreach( string argument in this.application.Command.GetCommandLineArgs() )
            {
                bool option = !string.IsNullOrEmpty( argument ) && ( argument[ 0 ] == '/' || argument[ 0 ] == '-' );
                // The previous argument's state is captured before awaitValue is recomputed for
                // this argument.
                bool prematureEnd = awaitValue;
                awaitValue = option && SwitchesWithValue.Contains( argument.TrimStart( '/', '-' ), StringComparer.OrdinalIgnoreCase );

                if( prematureEnd || option || string.IsNullOrEmpty( argument ) )
                {
                    continue;
                }

                int separator = argument.IndexOf( '=' );

                if( separator <= 0 )
                {
                    continue;
                }

                string name = argument.Substring( 0, separator ).Trim();

                if( name.StartsWith( "Wix", StringComparison.OrdinalIgnoreCase ) )
                {
                    this.Log( $"Command line: {name} is a Burn variable and stays unchanged." );
                    continue;
                }

                try
                {
                    this.Engine.StringVariables[ name ] = argument.Substring( separator + 1 );
                    this.Log( $"Command line: {name} set." );
                }
                catch( Exception ex )
                {
                    this.Log( $"Command line: {name} could not be set: {ex.Message}" );
                }
            }
        }

        /// <summary>
        /// The value is matched whole: " yes" or "on" reads as false. Each check also logs the
        /// read.
        /// </summary>
        private bool IsSet( string name )
        {
            string value = this.ProductVariable( name );
            return value != null && ( value == "1" || value.Equals( "yes", StringComparison.OrdinalIgnoreCase ) || value.Equals( "true", StringComparison.OrdinalIgnoreCase ) );
        }

        // Only after a successful install or update that needs no restart.
        private void ShowRecommendations()
        {
            if( ( this.mode != SetupMode.Install && this.mode != SetupMode.Update ) || this.restartRequired )
            {
                return;
            }

            if( this.application.Command.GetCommandLineArgs().Any( a => a.TrimStart( '/', '-' ).Equals( NoRecommendationsSwitch, StringComparison.OrdinalIgnoreCase ) ) )
            {
                this.Log( "Recommendations switched off on the command line." );
                return;
            }

            string csv = this.ProductVariable( RecommendationsVariable );

            if( csv == null )
            {
                return;
            }

            try
            {
                int count = int.TryParse( this.ProductVariable( RecommendationCountVariable ), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value ) ? value : 1;

                this.model.ShowRecommendations( Recommendations.Select( csv, count, this.mainPackageId, this.Log, null ) );
            }
            catch( Exception ex )
            {
                // Never let a broken feed switch a finished installation into an error view.
                this.Log( $"Recommendations failed: {ex.Message}" );
            }
        }

        /// <summary>
        /// Full display gets a result page even for a failed detection. Quiet runs only record the
        /// status and stop.
        /// </summary>
        private void Finish( int status )
        {
            if( this.Interactive )
            {
                this.ShowResult( status );
                return;
            }

            this.finalStatus = status;
            this.Shutdown();
        }

        /// <summary>
        /// Runs on Burn's thread. Invoke hands back the prompt's task, and .Result blocks Burn's
        /// thread until the user answers, while the UI thread stays free to show the prompt. Quiet
        /// modes leave Burn's default result unchanged.
        /// </summary>
        private void OnFilesInUse( object sender, BA.ExecuteFilesInUseEventArgs e )
        {
            if( !this.Interactive || this.model == null || this.cancelRequested )
            {
                return;
            }

            // Drops blank entries and those made only of digits, then removes duplicates ignoring
            // case.
            var applications = e.Files.Where( f => !string.IsNullOrWhiteSpace( f ) && !f.All( Char.IsDigit ) ).Distinct( StringComparer.OrdinalIgnoreCase ).ToList();

            bool close = this.dispatcher.Invoke( () => this.model.Prompt( Loc.Get( "FilesInUseTitle" ), Loc.Get( "FilesInUseText" ), applications,
                Loc.Get( "FilesInUseClose" ), Loc.Get( "CancelButton" ) ) ).Result;

            this.Log( $"Files in use ({string.Join( ", ", applications )}): {( close ? "close applications" : "cancel" )}." );
            e.Result = close ? BA.Result.Ok : BA.Result.Cancel;

            // Declining also cancels the run at every later callback.
            if( !close )
            {
                this.cancelRequested = true;
            }
        }

        /// <summary>
        /// The last message wins. ShowOutcome prefers it to the Win32 text.
        /// </summary>
        private void OnError( object sender, BA.ErrorEventArgs e )
        {
            this.lastError = e.ErrorMessage;
            this.Log( $"Error {e.ErrorCode} ({e.ErrorType}) in {e.PackageId}: {e.ErrorMessage}" );
        }

        /// <summary>
        /// Without a pending cancel, Burn's own result is left unchanged.
        /// </summary>
        private void CheckCancel( BA.ResultEventArgs e )
        {
            if( this.cancelRequested )
            {
                e.Result = BA.Result.Cancel;
            }
        }

        private void ReportProgress()
        {
            // Integer division, capped at 100. With one phase, cache 100 and execute 30 give 130,
            // shown as 100.
            int overall = Math.Min( 100, ( this.cacheProgress + this.executeProgress ) / this.phaseCount );
            this.OnUiAsync( () => this.model.ProgressValue = overall );
        }

        // Resolves variable references left in the install folder and drops a trailing backslash.
        private void NormalizeInstallFolder()
        {
            string folder = this.Engine.StringVariables[ "InstallFolder" ];

            for( int attempts = 0; attempts < 3 && folder.IndexOf( '[' ) >= 0; attempts++ )
            {
                folder = this.Engine.FormatString( folder );
            }

            // A root such as "C:\" keeps its backslash, while "C:\App\" becomes "C:\App".
            if( folder.Length > 3 )
            {
                folder = folder.TrimEnd( '\\' );
            }

            this.Engine.StringVariables[ "InstallFolder" ] = folder;
        }

        /// <summary>
        /// Can run more than once, because the window is dropped after closing. InvokeShutdown ends
        /// Dispatcher.Run in Run.
        /// </summary>
        private void Shutdown()
        {
            if( this.window != null )
            {
                this.window.AllowClose = true;
                this.window.Close();
                this.window = null;
            }

            this.dispatcher.InvokeShutdown();
        }

        private void OnUnhandledException( object sender, DispatcherUnhandledExceptionEventArgs e )
        {
            this.Engine.Log( BA.LogLevel.Error, "[SetupUI] " + e.Exception?.ToString() );
            // Marked handled so the process carries on to Engine.Quit with E_FAIL as its exit
            // code.
            e.Handled = true;
            this.finalStatus = unchecked( (int) 0x80004005 ); // E_FAIL
            this.Shutdown();
        }

        // Called from Burn's thread: OnUi waits for the UI thread, OnUiAsync does not.
        private void OnUi( Action work ) => this.dispatcher.Invoke( work );

        /// <summary>
        /// Without a model nothing is queued, so quiet modes never touch UI objects.
        /// </summary>
        private void OnUiAsync( Action work )
        {
            if( this.model != null )
            {
                this.dispatcher.BeginInvoke( work );
            }
        }

        private void Log( string message ) => this.Engine.Log( BA.LogLevel.Standard, "[SetupUI] " + message );

        /// <summary>
        /// Contains is checked first, so an unset variable reads as null without asking the engine
        /// for it. Every read is logged.
        /// </summary>
        private string ProductVariable( string name )
        {
            string value = this.Engine.StringVariables.Contains( name ) ? this.Engine.StringVariables[ name ] : null;

            this.Log( $"{name} = {value ?? "(not set)"}" );

            return string.IsNullOrWhiteSpace( value ) ? null : value;
        }

        private static Version Max( Version a, Version b ) => a == null ? b : ( b != null && b > a ? b : a );

        private static string VersionText( Version version ) => version == null ? string.Empty : version.Revision > 0 ? version.ToString( 4 ) : version.ToString( 3 );

        // Stands in for hresult.h's HRESULT_FROM_WIN32, which C# cannot reach.
        private static int HResultFromWin32( int error ) => unchecked( (int) 0x80070000 | error );

        // Turns a Win32 HRESULT back into the Windows error text.
        private static string Win32Message( int status )
        {
            // Only statuses in the 0x8007xxxx range are reduced to their low 16 bits. For example,
            // UserExit gives back 1602; any other status is passed whole.
            int error = ( unchecked( (uint) status ) & 0xFFFF0000 ) == 0x80070000 ? status & 0xFFFF : status;

            return new System.ComponentModel.Win32Exception( error ).Message;
        }

        // Portable support: copies the application to a removable drive, offered on the
        // interactive welcome page when the bundle enables it.

        private void EnablePortable()
        {
            // The portable choice needs SetupPortableTarget set to "yes", in any case.
            if( !string.Equals( this.ProductVariable( PortableTargetVariable ), "yes", StringComparison.OrdinalIgnoreCase ) )
            {
                return;
            }

            try
            {
                var settings = new PortableSettings
                {
                    FolderName = this.ProductVariable( PortableFolderVariable ),
                    BaseName = this.ProductVariable( PortableBaseNameVariable ),
                    Files = List( this.ProductVariable( PortableFilesVariable ) ),
                    LaunchExecutable = this.ProductVariable( PortableLaunchVariable ),
                    Architecture = this.ProductVariable( PortableArchitectureVariable ) ?? "x64",
                    LegacyFiles = List( this.ProductVariable( PortableLegacyFilesVariable ) ),
                    LegacyFolders = List( this.ProductVariable( PortableLegacyFoldersVariable ) ),
                    SourceFolder = System.IO.Path.Combine( System.IO.Path.GetDirectoryName( typeof( SetupController ).Assembly.Location ), "portable" )
                };

                // An incomplete set throws into the catch below, so the model never enables
                // portable and portable stays null.
                if( settings.FolderName == null || settings.BaseName == null || settings.Files.Count == 0 )
                {
                    throw new InvalidOperationException( "folder, base name or files missing" );
                }

                // Without a configured launch executable, the first listed file is used.
                settings.LaunchExecutable = settings.LaunchExecutable ?? settings.Files[ 0 ];

                // The required size is computed before the model and the drive checks read it.
                settings.ComputeRequiredBytes();
                this.licenseHook = PortableLicenseHooks.Find( this.Log );
                this.portable = settings;

                this.model.EnablePortable( settings, this, this.licenseHook );
                this.Log( $"Portable target enabled: {settings.Files.Count} files, {settings.RequiredBytes} bytes required." );
            }
            catch( Exception ex )
            {
                this.Log( $"Portable target disabled: {ex.Message}" );
            }
        }

        /// <summary>
        /// Splits on semicolons and trims each part. Empty parts are dropped, so "a.exe; b.dll;;"
        /// gives two entries and null gives none.
        /// </summary>
        private static IList<string> List( string value ) =>
            value == null ? new string[ 0 ] : value.Split( ';' ).Select( s => s.Trim() ).Where( s => s.Length > 0 ).ToArray();

        /// <summary>
        /// Calls that arrive while an enumeration runs are merged into one extra run afterwards. A
        /// failed enumeration shows an empty drive list.
        /// </summary>
        public void RefreshDrives()
        {
            this.refreshPending |= this.refreshing;

            if( this.refreshing )
            {
                return;
            }

            this.refreshing = true;
            // ContinueWith runs for faulted tasks too, so refreshing is always cleared.
            Task.Run( () => PortableDrives.Enumerate( this.portable, this.Log ) ).ContinueWith( t => this.OnUiAsync( () =>
            {
                this.refreshing = false;

                if( t.Status == TaskStatus.RanToCompletion )
                {
                    this.model.SetDrives( t.Result );
                }
                else
                {
                    this.Log( $"Drive enumeration failed: {t.Exception?.GetBaseException().Message}" );
                    this.model.SetDrives( Array.Empty<PortableDrive>() );
                }

                if( this.refreshPending )
                {
                    this.refreshPending = false;
                    this.RefreshDrives();
                }
            } ) );
        }

        /// <summary>
        /// Only one copy runs at a time, and a null drive is ignored. The steps are copy, an
        /// optional license step and verify, so verifyStep is 1 or 2. The model context and readme
        /// text are built here on the UI thread before the worker starts.
        /// </summary>
        public void CopyPortable( PortableDrive drive, PortableLicenseOption license )
        {
            if( drive == null || this.portableTask != null )
            {
                return;
            }

            var steps = new List<PortableStep> { new PortableStep( Loc.Format( "PortableStepCopy", this.portable.Architecture ) ) };
            var weights = new List<int> { CopyWeight };

            // The license step runs only with a hook found and a non-empty step text.
            bool runLicense = this.licenseHook != null && !string.IsNullOrEmpty( license?.StepText );

            if( runLicense )
            {
                steps.Add( new PortableStep( license.StepText ) );
                weights.Add( LicenseWeight );
            }

            steps.Add( new PortableStep( Loc.Get( "PortableStepVerify" ) ) );
            weights.Add( VerifyWeight );
            int verifyStep = steps.Count - 1;

            this.model.ShowPortableProgress( steps );

            var context = this.model.PortableContext();
            context.Log = this.Log;

            var copier = new PortableCopier( this.portable, drive.Root, this.Log )
            {
                Version = this.model.Version,
                ReadmeName = Loc.Get( "PortableReadmeFileName" ),
                ReadmeText = this.ReadmeText( license )
            };

            this.portableCancel = new CancellationTokenSource();
            var cancel = this.portableCancel.Token;
            var progress = new ThrottledProgress( this, steps, weights );

            this.Log( $"Copying the portable version to {copier.TargetFolder} (existing: {drive.Existing?.Version ?? "none"}, license: {license?.Id})." );

            this.portableTask = Task.Run( () =>
            {
                try
                {
                    progress.Begin( 0 );
                    copier.Copy( progress, 0, cancel );

                    if( runLicense )
                    {
                        progress.Begin( 1 );
                        this.licenseHook.Apply( license, context, cancel );
                    }

                    progress.Begin( verifyStep );
                    copier.Verify( progress, verifyStep, cancel );

                    // A cancel that arrives during verification still goes through Cleanup rather
                    // than Commit.
                    cancel.ThrowIfCancellationRequested();
                    copier.Commit();
                    progress.Complete();
                }
                catch
                {
                    copier.Cleanup();
                    throw;
                }
            } ).ContinueWith( t => this.OnUiAsync( () => this.FinishPortable( t, license ) ) );
        }

        /// <summary>
        /// The page and token are checked again after the prompt, because the copy may finish while
        /// it is open: FinishPortable clears portableCancel and dismisses the prompt.
        /// </summary>
        public async void CancelPortable()
        {
            if( this.portableCancel == null || this.portableCancel.IsCancellationRequested )
            {
                return;
            }

            bool confirmed = await this.model.Prompt( Loc.Get( "PortableCancelTitle" ), Loc.Get( "PortableCancelText" ), null,
                Loc.Get( "PortableCancelYes" ), Loc.Get( "CancelPromptNo" ) );

            if( confirmed && this.model.Page == SetupPage.PortableProgress && this.portableCancel != null )
            {
                this.Log( "Portable copy: cancel requested by the user." );
                this.portableCancel.Cancel();
                this.model.StatusText = Loc.Get( "ProgressCancelling" );
            }
        }

        /// <summary>
        /// The ejection runs off the UI thread. Only a null result from DriveEject.Eject counts as
        /// ejected.
        /// </summary>
        public void Eject( PortableDrive drive )
        {
            if( drive == null )
            {
                return;
            }

            Task.Run( () => DriveEject.Eject( drive.Root ) ).ContinueWith( t => this.OnUiAsync( () =>
            {
                // A refusal comes back as a message, a fault as its exception text.
                string denial = t.Status == TaskStatus.RanToCompletion ? t.Result : t.Exception?.GetBaseException().Message;

                this.Log( denial == null ? $"Ejected {drive.Root}" : $"Could not eject {drive.Root}: {denial}" );
                this.model.SetEjected( denial == null );
            } ) );
        }

        /// <summary>
        /// Opens the folder in Explorer with the path quoted for spaces. A failure is only logged.
        /// </summary>
        public void OpenFolder( string path )
        {
            try
            {
                System.Diagnostics.Process.Start( new System.Diagnostics.ProcessStartInfo( "explorer.exe", $"\"{path}\"" ) { UseShellExecute = true } );
            }
            catch( Exception ex )
            {
                this.Log( $"Could not open {path}: {ex.Message}" );
            }
        }

        /// <summary>
        /// Runs on the UI thread. Clearing the task and token first lets a new copy start. A cancel
        /// can arrive as a faulted task whose base exception is OperationCanceledException. A drive
        /// that is no longer ready is reported as removed, and a verification failure names the
        /// file.
        /// </summary>
        private void FinishPortable( Task task, PortableLicenseOption license )
        {
            this.portableTask = null;
            this.portableCancel = null;
            this.model.DismissPrompt();

            Exception error = task.Exception?.GetBaseException();

            if( task.IsCanceled || error is OperationCanceledException )
            {
                this.Log( "Portable copy cancelled; partial files removed." );
                this.model.PortableCancelled();
                return;
            }

            if( error != null )
            {
                string drive = this.model.SelectedDrive?.Root;
                bool ejected = drive != null && !DriveReady( drive );

                this.Log( $"Portable copy failed (drive removed: {ejected}): {error}" );

                string detail = error is PortableVerifyException verify ? Loc.Format( "PortableVerifyFailed", verify.File ) : error.Message;
                string log = this.Engine.StringVariables[ "WixBundleLog" ];

                this.model.ShowPortableFailure( ejected, detail, $"0x{error.HResult:X8}",
                    !string.IsNullOrEmpty( log ) && System.IO.File.Exists( log ) );
                return;
            }

            // The same how-to steps are written to the readme by ReadmeText.
            this.model.ShowPortableDone( this.model.BuildHowTo( license ) );
        }

        private void ClosePortable()
        {
            try
            {
                this.portableCancel?.Cancel();
                // Waits at most ten seconds. Wait throws for a faulted or cancelled task, and the
                // catch swallows it.
                this.portableTask?.Wait( TimeSpan.FromSeconds( 10 ) );
            }
            catch( Exception )
            {
                // A failed or cancelled copy must not stop the shutdown.
            }
        }

        /// <summary>
        /// Any exception reads as not ready, so an invalid root also counts as removed.
        /// </summary>
        private static bool DriveReady( string root )
        {
            try
            {
                return new System.IO.DriveInfo( root ).IsReady;
            }
            catch( Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Numbers the how-to steps from 1, as "1. …", in the same order as the done page.
        /// </summary>
        private string ReadmeText( PortableLicenseOption license )
        {
            var text = new System.Text.StringBuilder();
            text.AppendLine( Loc.Format( "PortableReadmeIntro", this.model.ProductName, this.model.Version ) );
            text.AppendLine();
            text.AppendLine( Loc.Get( "PortableHowToCaption" ) );

            int number = 1;
            foreach( string step in this.model.BuildHowTo( license ) )
            {
                text.AppendLine( $"{number++}. {step}" );
            }

            return text.ToString();
        }

        // Caps the callbacks that reach the UI thread: a fast copy reports tens of times per
        // second, every message is a dispatcher round trip.
        private sealed class ThrottledProgress : System.IProgress<PortableProgress>
        {
            private readonly SetupController owner;
            private readonly IList<PortableStep> steps;
            private readonly IList<int> weights;
            /// <summary>
            /// The sum of all step weights, computed once and used as the divisor in Set.
            /// </summary>
            private readonly int total;
            private int lastPercent = -1;
            private long lastMegabytes = -1;

            public ThrottledProgress( SetupController owner, IList<PortableStep> steps, IList<int> weights )
            {
                this.owner = owner;
                this.steps = steps;
                this.weights = weights;
                this.total = weights.Sum();
            }

            /// <summary>
            /// Marks earlier steps done, this one active and later ones pending. Set then resets
            /// the bar to the step's start and keeps the step name as the status.
            /// </summary>
            public void Begin( int step )
            {
                this.owner.OnUiAsync( () =>
                {
                    for( int i = 0; i < this.steps.Count; i++ )
                    {
                        this.steps[ i ].State = i < step ? PortableStepState.Done : i == step ? PortableStepState.Active : PortableStepState.Pending;
                    }

                    this.owner.model.StatusText = this.steps[ step ].Text;
                } );

                this.Set( step, 0, null );
            }

            public void Complete()
            {
                this.owner.OnUiAsync( () =>
                {
                    foreach( var step in this.steps )
                    {
                        step.State = PortableStepState.Done;
                    }

                    this.owner.model.ProgressValue = 100;
                    this.owner.model.StatusText = Loc.Get( "PortableProgressDone" );
                } );
            }

            /// <summary>
            /// A report is dropped only when both the whole megabyte count and the whole percent
            /// are unchanged. For 200 MB, going from 5.0 MB to 5.5 MB stays at 5 MB and 2 percent,
            /// so it is skipped.
            /// </summary>
            public void Report( PortableProgress value )
            {
                double fraction = value.Total > 0 ? (double) value.Done / value.Total : 0;

                long megabytes = value.Done / (1024 * 1024);

                if( megabytes == this.lastMegabytes && (int) ( fraction * 100 ) == this.lastPercent )
                {
                    return;
                }

                this.lastMegabytes = megabytes;

                this.Set( value.Step, fraction, Loc.Format( "PortableProgressBytes", SetupModel.FormatSize( value.Done ), SetupModel.FormatSize( value.Total ) ) );
            }

            /// <summary>
            /// The weights of earlier steps plus the share of this one. With weights 55, 8 and 15,
            /// step 2 at half gives (63 + 7.5) * 100 / 78 = 90. A null status keeps the current
            /// text.
            /// </summary>
            private void Set( int step, double fraction, string status )
            {
                double before = this.weights.Take( step ).Sum();
                int percent = (int) Math.Min( 100, ( before + this.weights[ step ] * fraction ) * 100 / this.total );

                this.lastPercent = (int) ( fraction * 100 );

                this.owner.OnUiAsync( () =>
                {
                    this.owner.model.ProgressValue = percent;

                    if( status != null )
                    {
                        this.owner.model.StatusText = status;
                    }
                } );
            }
        }
    }
}
