/*
 * One view model holds all the state the installer window binds to and moves between screens by
 * assigning Page, whose setter raises change notifications for the per-page flags the view reads.
 * The Show methods fill heading, subheading, badge, body and notice before switching Page, and
 * user actions arrive through RelayCommand properties that call into the ISetupHost or, for the
 * portable copy, the IPortableHost. The portable flow goes from Start or Maintenance to a drive
 * list fed by SetDrives, then licence options from the hook, then progress, then done or failure,
 * and needs EnablePortable to have supplied its settings and hosts first. Prompt returns a task
 * that completes when the user picks a button, or when the prompt is closed or replaced by another
 * one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MelsaRa.Setup
{
    public sealed class SetupModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Receives the install, repair, uninstall, launch, restart, cancel, close and
        /// folder-picking calls. Portable copying goes through portableHost instead.
        /// </summary>
        private readonly ISetupHost host;

        public SetupModel(ISetupHost host, string productName, string version)
        {
            this.host = host;

            ProductName = productName;
            Version = version;

            // Both fields are written directly because no listener can be attached during
            // construction, so raising notifications here would have no effect.
            heading = productName;
            subheading = VersionLine;

            // The second delegate is the condition checked before the command can run. The
            // LicenseAccepted setter calls RaiseCanExecuteChanged so that condition is checked
            // again when the checkbox changes.
            InstallCommand = new RelayCommand(() => host.Install(), () => LicenseAccepted);
            RepairCommand = new RelayCommand(() => host.Repair());
            UninstallCommand = new RelayCommand(() => host.Uninstall());
            // Cancel and Close share RequestClose, so whichever button is pressed gets the same
            // priority order: prompt, then licence overlay, then cancelling work, then closing the
            // window.
            CancelCommand = new RelayCommand(RequestClose);
            CloseCommand = new RelayCommand(RequestClose);
            LaunchCommand = new RelayCommand(() => host.Launch());
            RestartCommand = new RelayCommand(() => host.Restart());
            ChangeFolderCommand = new RelayCommand(ChangeFolder);
            OpenLogCommand = new RelayCommand(() => host.OpenLog());
            PromptPrimaryCommand = new RelayCommand(() => ClosePrompt(true));
            PromptSecondaryCommand = new RelayCommand(() => ClosePrompt(false));
            // Runs last because several portable commands read fields and properties of this
            // instance that must exist before the lambdas are called.
            CreatePortableCommands();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string ProductName { get; }

        public string Version { get; }

        public string WindowTitle => Loc.Format("WindowTitle", ProductName);

        private string VersionLine => Loc.Format("VersionLine", Version);

        private SetupPage page;

        public SetupPage Page
        {
            get { return page; }
            private set
            {
                // The Is...Page flags, ShowLaunch and ShowRestart have no fields of their own and
                // are derived from Page. They are raised only when Page actually changes, because
                // Set returns false when the same page is assigned again.
                if (Set(ref page, value))
                {
                    foreach (string name in new[]
                    {
                        nameof(IsLoadingPage), nameof(IsInstallPage), nameof(IsMaintenancePage),
                        nameof(IsUninstallPage), nameof(IsProgressPage), nameof(IsDonePage),
                        nameof(IsMessagePage), nameof(ShowLaunch), nameof(ShowRestart)
                    })
                    {
                        OnPropertyChanged(name);
                    }

                    // The portable page flags, ShowBack and ShowPortableHint also depend on Page,
                    // so they are notified here as well.
                    OnPortablePageChanged();
                }
            }
        }

        public bool IsLoadingPage => Page == SetupPage.Loading;

        public bool IsInstallPage => Page == SetupPage.Install;

        public bool IsMaintenancePage => Page == SetupPage.Maintenance;

        public bool IsUninstallPage => Page == SetupPage.Uninstall;

        public bool IsProgressPage => Page == SetupPage.Progress;

        public bool IsDonePage => Page == SetupPage.Done;

        public bool IsMessagePage => Page == SetupPage.Message;

        private SetupMode mode = SetupMode.Install;

        public SetupMode Mode
        {
            get { return mode; }
            private set { Set(ref mode, value); }
        }

        private string heading;

        public string Heading
        {
            get { return heading; }
            private set { Set(ref heading, value); }
        }

        private string subheading;

        public string Subheading
        {
            get { return subheading; }
            private set { Set(ref subheading, value); }
        }

        private Badge badge;

        public Badge Badge
        {
            get { return badge; }
            private set { Set(ref badge, value); }
        }

        private string bodyText;

        public string BodyText
        {
            get { return bodyText; }
            private set { Set(ref bodyText, value); }
        }

        private string detailText;

        public string DetailText
        {
            get { return detailText; }
            private set { Set(ref detailText, value); }
        }

        private bool detailIsCode;

        public bool DetailIsCode
        {
            get { return detailIsCode; }
            private set { Set(ref detailIsCode, value); }
        }

        private bool showLogLink;

        public bool ShowLogLink
        {
            get { return showLogLink; }
            private set { Set(ref showLogLink, value); }
        }

        private bool licenseAccepted;

        public bool LicenseAccepted
        {
            get { return licenseAccepted; }
            set
            {
                if (Set(ref licenseAccepted, value))
                {
                    InstallCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private string installFolder;

        public string InstallFolder
        {
            get { return installFolder; }
            set { Set(ref installFolder, value); }
        }

        private string primaryInstallText;

        public string PrimaryInstallText
        {
            get { return primaryInstallText; }
            private set
            {
                if (Set(ref primaryInstallText, value))
                {
                    OnPropertyChanged(nameof(PrimaryInstallName));
                }
            }
        }

        /// <summary>
        /// Recomputed from PrimaryInstallText on each read, so the PrimaryInstallText setter raises
        /// this name too.
        /// </summary>
        public string PrimaryInstallName => AccessKeyFree(PrimaryInstallText);

        /// <summary>
        /// Removes the WPF access-key marker from button text so it can be used as a plain name. A
        /// "(_X)" group or any lone underscore is deleted, then the text is trimmed. For example,
        /// "_Install" gives "Install" and "Install (_I)" gives "Install" once the trailing space is
        /// trimmed. Null input gives null.
        /// </summary>
        public static string AccessKeyFree(string text)
        {
            return text == null ? null : Regex.Replace(text, @"\(_.\)|_", string.Empty).Trim();
        }

        private int progressValue;

        public int ProgressValue
        {
            get { return progressValue; }
            set { Set(ref progressValue, value); }
        }

        private string statusText;

        public string StatusText
        {
            get { return statusText; }
            set { Set(ref statusText, value); }
        }

        private bool restartRequired;

        public bool RestartRequired
        {
            get { return restartRequired; }
            private set { Set(ref restartRequired, value); }
        }

        /// <summary>
        /// Stored without change notification. It is only seen through ShowLaunch, which is
        /// refreshed when Page changes, so ShowDone sets it before it sets Page.
        /// </summary>
        private bool canLaunch;

        public bool ShowLaunch => Page == SetupPage.Done && canLaunch && !RestartRequired;

        public bool ShowRestart => Page == SetupPage.Done && RestartRequired;

        private string notice;

        public string Notice
        {
            get { return notice; }
            set
            {
                // Any direct assignment, including clearing to null, sets the kind back to
                // Warning. SetNotice assigns the kind after the text so that its own kind is the
                // one kept.
                NoticeKind = NoticeKind.Warning;
                if (Set(ref notice, value))
                {
                    OnPropertyChanged(nameof(HasNotice));
                }
            }
        }

        public bool HasNotice => !string.IsNullOrEmpty(Notice);

        private NoticeKind noticeKind;

        public NoticeKind NoticeKind
        {
            get { return noticeKind; }
            private set { Set(ref noticeKind, value); }
        }

        /// <summary>
        /// The order matters: the Notice setter sets the kind to Warning, and this kind then
        /// replaces it.
        /// </summary>
        public void SetNotice(string text, NoticeKind kind)
        {
            Notice = text;
            NoticeKind = kind;
        }

        private bool promptVisible;

        public bool PromptVisible
        {
            get { return promptVisible; }
            private set
            {
                if (Set(ref promptVisible, value))
                {
                    OnPropertyChanged(nameof(PromptHidden));
                }
            }
        }

        /// <summary>
        /// True only when neither the prompt nor the licence overlay is showing, so both setters
        /// raise this name.
        /// </summary>
        public bool PromptHidden => !PromptVisible && !LicenseOverlayVisible;

        private string promptTitle;

        public string PromptTitle
        {
            get { return promptTitle; }
            private set { Set(ref promptTitle, value); }
        }

        private string promptText;

        public string PromptText
        {
            get { return promptText; }
            private set { Set(ref promptText, value); }
        }

        private IList<string> promptItems;

        public IList<string> PromptItems
        {
            get { return promptItems; }
            private set { Set(ref promptItems, value); }
        }

        private string promptPrimary;

        public string PromptPrimary
        {
            get { return promptPrimary; }
            private set { Set(ref promptPrimary, value); }
        }

        private string promptSecondary;

        public string PromptSecondary
        {
            get { return promptSecondary; }
            private set { Set(ref promptSecondary, value); }
        }

        private IList<Recommendation> recommendations = new Recommendation[0];

        public IList<Recommendation> Recommendations
        {
            get { return recommendations; }
            private set
            {
                if (Set(ref recommendations, value))
                {
                    foreach (string name in new[] { nameof(ShowRecommendationCard), nameof(ShowRecommendationTiles), nameof(RecommendationCaption), nameof(ShowPortableHint) })
                    {
                        OnPropertyChanged(name);
                    }
                }
            }
        }

        /// <summary>
        /// With zero items neither the card nor the tiles show. Exactly one item uses the card, and
        /// two or more use the tiles.
        /// </summary>
        public bool ShowRecommendationCard => Recommendations.Count == 1;

        public bool ShowRecommendationTiles => Recommendations.Count > 1;

        /// <summary>
        /// Zero and one item both use the single caption key. Only a count above one picks the
        /// multiple key.
        /// </summary>
        public string RecommendationCaption =>
            Loc.Get(Recommendations.Count > 1 ? "RecommendCaptionMultiple" : "RecommendCaptionSingle");

        /// <summary>
        /// Each item's URL is copied into a local before the command is built, so the command opens
        /// the address the item had at this moment even if item.Url changes later. The list is
        /// assigned after the commands are attached, so bound views never see items without a
        /// command.
        /// </summary>
        public void ShowRecommendations(IList<Recommendation> items)
        {
            foreach (Recommendation item in items)
            {
                string url = item.Url;
                item.OpenCommand = new RelayCommand(() => host.OpenLink(url));
            }

            Recommendations = items;
        }

        public RelayCommand InstallCommand { get; }

        public RelayCommand RepairCommand { get; }

        public RelayCommand UninstallCommand { get; }

        public RelayCommand CancelCommand { get; }

        public RelayCommand CloseCommand { get; }

        public RelayCommand LaunchCommand { get; }

        public RelayCommand RestartCommand { get; }

        public RelayCommand ChangeFolderCommand { get; }

        public RelayCommand OpenLogCommand { get; }

        public RelayCommand PromptPrimaryCommand { get; }

        public RelayCommand PromptSecondaryCommand { get; }

        /// <summary>
        /// Kept so that Return, Back and the start-page command can rebuild the install or start
        /// page with the same version line later.
        /// </summary>
        private string installedVersion;

        /// <summary>
        /// The update subheading names both the installed and the new version, and falls back to
        /// the plain version line when the installed version is unknown. The notice about the
        /// system drive appears only after EnablePortable has run. Page is set last so every text
        /// is already in place when the page appears.
        /// </summary>
        public void ShowInstall(bool update, string installedVersion)
        {
            this.installedVersion = installedVersion;

            Mode = update ? SetupMode.Update : SetupMode.Install;
            Heading = Loc.Format(update ? "UpdateHeading" : "InstallHeading", ProductName);
            Subheading = update && installedVersion != null
                ? Loc.Format("UpdateVersionLine", installedVersion, Version)
                : VersionLine;
            PrimaryInstallText = Loc.Get(update ? "UpdateButton" : "InstallButton");
            Badge = Badge.None;

            if (PortableEnabled)
            {
                // SystemDrive is the drive root of the Windows system directory without its
                // trailing backslash, for example "C:" from "C:\".
                Notice = Loc.Format("PortableInstallNotice", SystemDrive);
            }

            Page = SetupPage.Install;
        }

        public void ShowMaintenance()
        {
            Heading = Loc.Format("MaintenanceHeading", ProductName);
            Subheading = VersionLine;
            BodyText = Loc.Format("UninstallDescription", ProductName);
            Badge = Badge.None;
            Page = SetupPage.Maintenance;
        }

        public void ShowUninstall()
        {
            Mode = SetupMode.Uninstall;
            Heading = Loc.Format("UninstallHeading", ProductName);
            Subheading = VersionLine;
            BodyText = Loc.Format("UninstallText", ProductName);
            Badge = Badge.None;
            Page = SetupPage.Uninstall;
        }

        /// <summary>
        /// Rebuilds the page that was showing before, for example after a prompt leads back. The
        /// Install case reuses the current Mode to choose between install and update wording. Any
        /// page other than Install or Uninstall leads to the maintenance page.
        /// </summary>
        public void Return(SetupPage previous)
        {
            switch (previous)
            {
                case SetupPage.Install:
                    ShowInstall(Mode == SetupMode.Update, installedVersion);
                    break;
                case SetupPage.Uninstall:
                    ShowUninstall();
                    break;
                default:
                    ShowMaintenance();
                    break;
            }
        }

        /// <summary>
        /// Resets the progress value to 0 and clears the notice, which also sets its kind back to
        /// Warning. Any mode not listed, such as Install, uses the install heading.
        /// </summary>
        public void ShowProgress(SetupMode newMode)
        {
            Mode = newMode;

            string key;
            switch (newMode)
            {
                case SetupMode.Update: key = "ProgressUpdate"; break;
                case SetupMode.Repair: key = "ProgressRepair"; break;
                case SetupMode.Uninstall: key = "ProgressUninstall"; break;
                default: key = "ProgressInstall"; break;
            }

            Heading = Loc.Format(key, ProductName);
            StatusText = Loc.Get("ProgressPreparing");
            ProgressValue = 0;
            Notice = null;
            Badge = Badge.None;
            Page = SetupPage.Progress;
        }

        /// <summary>
        /// The success heading comes from the Mode set by the latest ShowProgress, ShowInstall,
        /// ShowUninstall or ShowStart call. The launch text is used only when launching is possible
        /// and no restart is pending. Otherwise the generic done text is shown, which matches
        /// ShowLaunch hiding the launch button when a restart is required.
        /// </summary>
        public void ShowDone(bool restart, bool launchable)
        {
            string key;
            switch (Mode)
            {
                case SetupMode.Update: key = "SuccessUpdate"; break;
                case SetupMode.Repair: key = "SuccessRepair"; break;
                case SetupMode.Uninstall: key = "SuccessUninstall"; break;
                default: key = "SuccessInstall"; break;
            }

            canLaunch = launchable;
            RestartRequired = restart;

            Heading = Loc.Format(key, ProductName);
            BodyText = launchable && !restart
                ? Loc.Format("SuccessLaunchText", ProductName)
                : Loc.Get("SuccessDoneText");
            Badge = Badge.Success;
            Page = SetupPage.Done;
        }

        public void ShowFailure(string errorCode, string message, bool hasLog)
        {
            Heading = Loc.Get("FailureHeading");
            BodyText = Loc.Get("FailureText");
            // A blank or whitespace message shows only the error-code line. Otherwise the trimmed
            // message comes first and the code line follows on a new line, for example " Disk full
            // " with code 5 becomes "Disk full" on one line and the code text on the next.
            DetailText = string.IsNullOrWhiteSpace(message)
                ? Loc.Format("ErrorCode", errorCode)
                : message.Trim() + Environment.NewLine + Loc.Format("ErrorCode", errorCode);
            ShowLogLink = hasLog;
            // The message page is shared with the portable failure, which turns ShowRetry on, so
            // the setup failure turns it off again.
            ShowRetry = false;
            Badge = Badge.Error;
            Page = SetupPage.Message;
        }

        public void ShowDowngrade(string installedVersion)
        {
            Heading = Loc.Get("DowngradeHeading");
            Subheading = VersionLine;
            BodyText = Loc.Format("DowngradeText", installedVersion, ProductName, Version);
            DetailText = null;
            ShowRetry = false;
            Badge = Badge.Warning;
            Page = SetupPage.Message;
        }

        public void ShowHelp(string setupFileName)
        {
            Heading = Loc.Get("HelpHeading");
            BodyText = null;
            // Falls back to "setup.exe" when no file name is known, whether it is null or empty.
            // DetailIsCode marks the detail for code-style display.
            DetailText = Loc.Format("HelpText", string.IsNullOrEmpty(setupFileName) ? "setup.exe" : setupFileName);
            DetailIsCode = true;
            ShowRetry = false;
            Badge = Badge.None;
            Page = SetupPage.Message;
        }

        /// <summary>
        /// The task source for the prompt now on screen. It is null when no prompt is open.
        /// </summary>
        private TaskCompletionSource<bool> prompt;

        /// <summary>
        /// Returns a task that is true only when the primary button is pressed. The secondary
        /// button, Escape handling through DismissPrompt, RequestClose and being replaced by a
        /// later prompt all give false. RunContinuationsAsynchronously keeps the awaiting code from
        /// running inside TrySetResult, so it resumes only after ClosePrompt has hidden the prompt
        /// and cleared the field.
        /// </summary>
        public Task<bool> Prompt(string title, string text, IList<string> items, string primary, string secondary)
        {
            // A second prompt replaces the first; its task is no longer of interest.
            prompt?.TrySetResult(false);
            prompt = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            PromptTitle = title;
            PromptText = text;
            PromptItems = items;
            PromptPrimary = primary;
            PromptSecondary = secondary;
            PromptVisible = true;

            return prompt.Task;
        }

        /// <summary>
        /// Handles one layer per call, in this order: an open prompt, then the licence overlay,
        /// then cancelling a running install or portable copy, then closing the window. Pressing
        /// close while a prompt is open therefore only dismisses the prompt. If no portable host
        /// was supplied, a close during portable progress does nothing.
        /// </summary>
        public void RequestClose()
        {
            if (PromptVisible)
            {
                ClosePrompt(false);
            }
            else if (LicenseOverlayVisible)
            {
                LicenseOverlayVisible = false;
            }
            else if (Page == SetupPage.Progress)
            {
                host.Cancel();
            }
            else if (Page == SetupPage.PortableProgress)
            {
                portableHost?.CancelPortable();
            }
            else
            {
                host.Close();
            }
        }

        public void DismissPrompt()
        {
            if (PromptVisible)
            {
                ClosePrompt(false);
            }
        }

        /// <summary>
        /// The field is cleared before the task completes, so a second ClosePrompt call, or a new
        /// Prompt started by the awaiting code, does not complete or overwrite the finished task.
        /// </summary>
        private void ClosePrompt(bool result)
        {
            PromptVisible = false;

            var current = prompt;
            prompt = null;
            current?.TrySetResult(result);
        }

        private void ChangeFolder()
        {
            // A null or empty result, as when the picker is cancelled, leaves the current folder
            // unchanged.
            string folder = host.PickFolder(InstallFolder);
            if (!string.IsNullOrEmpty(folder))
            {
                InstallFolder = folder;
            }
        }

        /// <summary>
        /// Raises PropertyChanged under the caller's property name, supplied by CallerMemberName,
        /// and returns true only when the value really changed. Setters use that result to notify
        /// dependent properties only when something changed. Lists are compared by reference, so
        /// assigning a new list always counts as a change.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(name);
            return true;
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public PortableSettings Portable { get; private set; }

        public bool PortableEnabled => Portable != null;

        private IPortableHost portableHost;

        private IPortableLicenseHook licenseHook;

        /// <summary>
        /// Until this runs, Portable is null, so PortableEnabled, RequiredText, ArchitectureText
        /// and PortableTargetFolder stay off or null, and drive checks use a required size of 0.
        /// </summary>
        public void EnablePortable(PortableSettings settings, IPortableHost portable, IPortableLicenseHook hook)
        {
            Portable = settings;
            portableHost = portable;
            licenseHook = hook;

            OnPropertyChanged(nameof(PortableEnabled));
            OnPropertyChanged(nameof(RequiredText));
        }

        private static string SystemDrive => Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');

        private void CreatePortableCommands()
        {
            // startUpdate and installedVersion are read when the command runs, so the values set
            // by the last ShowStart are used.
            StartInstallCommand = new RelayCommand(() => ShowInstall(startUpdate, installedVersion));
            StartPortableCommand = new RelayCommand(ShowPortableDrives);
            BackCommand = new RelayCommand(Back);
            ToggleAllDrivesCommand = new RelayCommand(() => ShowAllDrives = !ShowAllDrives);
            ShowLicenseCommand = new RelayCommand(() => LicenseOverlayVisible = true);
            AcceptLicenseOverlayCommand = new RelayCommand(() =>
            {
                PortableLicenseAccepted = true;
                LicenseOverlayVisible = false;
            });
            CloseLicenseOverlayCommand = new RelayCommand(() => LicenseOverlayVisible = false);
            // Next needs a usable selected drive and an accepted licence. The SelectedDrive and
            // PortableLicenseAccepted setters raise can-execute changes so this is checked again.
            NextCommand = new RelayCommand(
                ShowPortableOptions,
                () => SelectedDrive != null && SelectedDrive.IsUsable && PortableLicenseAccepted);
            // Copy also needs an enabled license option whose input is valid. Option edits reach
            // this check through the PropertyChanged handlers that ShowPortableOptions attaches.
            CopyCommand = new RelayCommand(
                () => portableHost?.CopyPortable(SelectedDrive, SelectedLicenseOption),
                () => SelectedDrive != null && SelectedDrive.IsUsable
                    && SelectedLicenseOption != null && SelectedLicenseOption.IsEnabled && SelectedLicenseOption.IsInputValid);
            // Eject and open-folder are disabled once Ejected is true. The Ejected setter
            // refreshes both, and ShowPortableDone sets Ejected back to false for each new copy.
            EjectCommand = new RelayCommand(() => portableHost?.Eject(SelectedDrive), () => !Ejected);
            OpenFolderCommand = new RelayCommand(() => portableHost?.OpenFolder(PortableTargetFolder), () => !Ejected);
            // Retry starts the portable flow again at drive selection. It is offered from the
            // portable failure page.
            RetryCommand = new RelayCommand(ShowPortableDrives);
        }

        public RelayCommand StartInstallCommand { get; private set; }

        public RelayCommand StartPortableCommand { get; private set; }

        public RelayCommand BackCommand { get; private set; }

        public RelayCommand ToggleAllDrivesCommand { get; private set; }

        public RelayCommand ShowLicenseCommand { get; private set; }

        public RelayCommand AcceptLicenseOverlayCommand { get; private set; }

        public RelayCommand CloseLicenseOverlayCommand { get; private set; }

        public RelayCommand NextCommand { get; private set; }

        public RelayCommand CopyCommand { get; private set; }

        public RelayCommand EjectCommand { get; private set; }

        public RelayCommand OpenFolderCommand { get; private set; }

        public RelayCommand RetryCommand { get; private set; }

        public bool IsStartPage => Page == SetupPage.Start;

        public bool IsPortableDrivePage => Page == SetupPage.PortableDrive;

        public bool IsPortableOptionsPage => Page == SetupPage.PortableOptions;

        public bool IsPortableProgressPage => Page == SetupPage.PortableProgress;

        public bool IsPortableDonePage => Page == SetupPage.PortableDone;

        /// <summary>
        /// On the install page, Back is offered only if the start page was shown earlier. Both
        /// portable choice pages always offer it.
        /// </summary>
        public bool ShowBack =>
            (Page == SetupPage.Install && startShown)
            || Page == SetupPage.PortableDrive
            || Page == SetupPage.PortableOptions;

        /// <summary>
        /// Suggests the portable copy only after a successful install or update with no restart
        /// pending and no recommendations to show, so it never competes with the recommendation
        /// card or tiles.
        /// </summary>
        public bool ShowPortableHint =>
            PortableEnabled
            && Page == SetupPage.Done
            && (Mode == SetupMode.Install || Mode == SetupMode.Update)
            && !RestartRequired
            && Recommendations.Count == 0;

        private bool showRetry;

        public bool ShowRetry
        {
            get { return showRetry; }
            private set { Set(ref showRetry, value); }
        }

        private void OnPortablePageChanged()
        {
            foreach (string name in new[]
            {
                nameof(IsStartPage), nameof(IsPortableDrivePage), nameof(IsPortableOptionsPage),
                nameof(IsPortableProgressPage), nameof(IsPortableDonePage), nameof(ShowBack), nameof(ShowPortableHint)
            })
            {
                OnPropertyChanged(name);
            }
        }

        /// <summary>
        /// Set by ShowStart and never cleared. It tells ShowBack that the install page was reached
        /// from the start page.
        /// </summary>
        private bool startShown;

        private bool startUpdate;

        /// <summary>
        /// StartInstallTitle and StartInstallDescription read startUpdate and installedVersion,
        /// which have no notification of their own, so both names are raised here after the fields
        /// are updated.
        /// </summary>
        public void ShowStart(bool update, string installedVersion)
        {
            startShown = true;
            startUpdate = update;
            this.installedVersion = installedVersion;
            OnPropertyChanged(nameof(StartInstallTitle));
            OnPropertyChanged(nameof(StartInstallDescription));

            Mode = update ? SetupMode.Update : SetupMode.Install;
            Heading = Loc.Format("StartHeading", ProductName);
            Subheading = VersionLine;
            Badge = Badge.None;
            Notice = null;
            Page = SetupPage.Start;
        }

        public string StartText => Loc.Format("StartText", ProductName);

        public string StartInstallTitle => Loc.Get(startUpdate ? "StartUpdateTitle" : "StartInstallTitle");

        /// <summary>
        /// The update description needs the installed version. Without it the plain install
        /// description is used even in update mode.
        /// </summary>
        public string StartInstallDescription =>
            startUpdate && installedVersion != null
                ? Loc.Format("StartUpdateDescription", installedVersion)
                : Loc.Get("StartInstallDescription");

        public string StartPortableDescription => Loc.Format("StartPortableDescription", ProductName);

        public string PortableDoneHintText => Loc.Format("PortableDoneHint", ProductName);

        /// <summary>
        /// Remembers whether the portable flow began from Start or Maintenance so that Back on the
        /// drive page returns there.
        /// </summary>
        private SetupPage portableOrigin = SetupPage.Start;

        /// <summary>
        /// Pages not listed here, such as the progress or done pages, ignore Back.
        /// </summary>
        private void Back()
        {
            switch (Page)
            {
                case SetupPage.Install:
                    ShowStart(startUpdate, installedVersion);
                    break;
                case SetupPage.PortableDrive:
                    if (portableOrigin == SetupPage.Maintenance)
                    {
                        ShowMaintenance();
                    }
                    else
                    {
                        ShowStart(startUpdate, installedVersion);
                    }

                    break;
                case SetupPage.PortableOptions:
                    ShowPortableDrives();
                    break;
            }
        }

        public void ShowPortableDrives()
        {
            // Only Start and Maintenance count as origins. Arriving from the options page, or from
            // the failure page through Retry, keeps the earlier origin.
            if (Page == SetupPage.Start || Page == SetupPage.Maintenance)
            {
                portableOrigin = Page;
            }

            Heading = Loc.Get("PortableHeading");
            Subheading = StepLine(1);
            Badge = Badge.None;
            Notice = null;
            ShowLogLink = false;
            ShowRetry = false;
            // The loading state shows only before the first drive list arrives. Later visits keep
            // showing the previous list while RefreshDrives runs. Page is set before the refresh
            // starts, so the drive page is already showing if the list arrives during the call.
            DrivesLoading = allDrives.Count == 0;
            Page = SetupPage.PortableDrive;
            portableHost?.RefreshDrives();
        }

        /// <summary>
        /// The full, unfiltered list from the last SetDrives call, kept so that toggling
        /// ShowAllDrives can filter again without a refresh.
        /// </summary>
        private IList<PortableDrive> allDrives = new PortableDrive[0];

        /// <summary>
        /// Each drive is described first so that IsUsable, Title and Detail are set before the
        /// filter picks a selection. Clearing DrivesLoading before filtering lets ShowNoDrives
        /// appear at once when the filtered list is empty.
        /// </summary>
        public void SetDrives(IList<PortableDrive> list)
        {
            foreach (PortableDrive drive in list)
            {
                Describe(drive);
            }

            allDrives = list;
            DrivesLoading = false;
            ApplyDriveFilter();
        }

        private bool showAllDrives;

        public bool ShowAllDrives
        {
            get { return showAllDrives; }
            set
            {
                if (Set(ref showAllDrives, value))
                {
                    OnPropertyChanged(nameof(DriveFilterText));
                    ApplyDriveFilter();
                }
            }
        }

        /// <summary>
        /// The button names the other view: when all drives are shown it offers external drives
        /// only, and when only external drives are shown it offers all drives.
        /// </summary>
        public string DriveFilterText => Loc.Get(ShowAllDrives ? "PortableShowExternalDrives" : "PortableShowAllDrives");

        private IList<PortableDrive> drives = new PortableDrive[0];

        public IList<PortableDrive> Drives
        {
            get { return drives; }
            private set
            {
                if (Set(ref drives, value))
                {
                    OnPropertyChanged(nameof(HasDrives));
                    OnPropertyChanged(nameof(ShowNoDrives));
                }
            }
        }

        public bool HasDrives => Drives.Count > 0;

        /// <summary>
        /// Hidden while loading, so an empty list is not reported as "no drives" before any result
        /// has arrived.
        /// </summary>
        public bool ShowNoDrives => !HasDrives && !DrivesLoading;

        private bool drivesLoading;

        public bool DrivesLoading
        {
            get { return drivesLoading; }
            private set
            {
                if (Set(ref drivesLoading, value))
                {
                    OnPropertyChanged(nameof(ShowNoDrives));
                }
            }
        }

        private PortableDrive selectedDrive;

        public PortableDrive SelectedDrive
        {
            get { return selectedDrive; }
            set
            {
                // An unusable drive cannot become the selection. The old selection is kept, so
                // clicking a disabled entry changes nothing. Null is still accepted, which lets
                // the filter clear the selection when no usable drive remains.
                if (value != null && !value.IsUsable)
                {
                    value = selectedDrive;
                }

                if (Set(ref selectedDrive, value))
                {
                    OnPropertyChanged(nameof(TargetText));
                    OnPropertyChanged(nameof(PortableTargetFolder));
                    NextCommand.RaiseCanExecuteChanged();
                    CopyCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool portableLicenseAccepted;

        public bool PortableLicenseAccepted
        {
            get { return portableLicenseAccepted; }
            set
            {
                if (Set(ref portableLicenseAccepted, value))
                {
                    NextCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool licenseOverlayVisible;

        public bool LicenseOverlayVisible
        {
            get { return licenseOverlayVisible; }
            private set
            {
                if (Set(ref licenseOverlayVisible, value))
                {
                    OnPropertyChanged(nameof(PromptHidden));
                }
            }
        }

        public string PortableAcceptName => Loc.Format("PortableAcceptLicense", Loc.Get("PortableLicenseLink"));

        /// <summary>
        /// Only refreshes while the drive page is visible and no prompt or licence overlay covers
        /// it, so device changes on other pages are ignored.
        /// </summary>
        public void OnDevicesChanged()
        {
            if (IsPortableDrivePage && PromptHidden)
            {
                portableHost?.RefreshDrives();
            }
        }

        /// <summary>
        /// Null until portable settings exist. It is computed on read, so EnablePortable raises it
        /// once the settings arrive.
        /// </summary>
        public string RequiredText =>
            Portable != null ? Loc.Format("PortableRequired", FormatSize(Portable.RequiredBytes)) : null;

        public string PortableTargetFolder =>
            SelectedDrive != null && Portable != null ? Portable.TargetFolder(SelectedDrive.Root) : null;

        public string TargetText =>
            PortableTargetFolder != null ? Loc.Format("PortableTarget", PortableTargetFolder) : null;

        /// <summary>
        /// The list is sorted by root, ignoring case, and contains only external drives unless
        /// ShowAllDrives is set. The previous selection is kept if a usable drive with the same
        /// root, compared without case, is still listed. Otherwise the first usable drive is
        /// chosen, or null if none is usable.
        /// </summary>
        private void ApplyDriveFilter()
        {
            string selected = SelectedDrive?.Root;

            Drives = allDrives
                .Where(d => ShowAllDrives || d.IsExternal)
                .OrderBy(d => d.Root, StringComparer.OrdinalIgnoreCase)
                .ToList();

            SelectedDrive = Drives.FirstOrDefault(d => d.IsUsable && string.Equals(d.Root, selected, StringComparison.OrdinalIgnoreCase))
                ?? Drives.FirstOrDefault(d => d.IsUsable);
        }

        /// <summary>
        /// Sets the display fields and IsUsable for one drive. The title uses the volume label, or
        /// the localized kind when the label is blank, followed by the letter in parentheses.
        /// </summary>
        private void Describe(PortableDrive drive)
        {
            string kind = Loc.Get("DriveKind" + drive.Kind.ToString());
            drive.Title = (string.IsNullOrWhiteSpace(drive.Label) ? kind : drive.Label) + " (" + drive.Letter + ")";
            drive.IsUsable = false;
            drive.DetailIsExisting = false;
            // The used share is based on the total size. For example, 100 GB total with 25 GB free
            // gives 75. A total of 0 gives 0 and leaves TotalText null, which avoids dividing by
            // zero.
            drive.UsedPercent = drive.TotalBytes > 0 ? 100d * (drive.TotalBytes - drive.FreeBytes) / drive.TotalBytes : 0d;
            drive.TotalText = drive.TotalBytes > 0 ? FormatSize(drive.TotalBytes) : null;

            // Without portable settings the required size is 0, so the size check cannot fail.
            long required = Portable?.RequiredBytes ?? 0;

            string problem;
            // Locked, unreadable and read-only states are reported before free space is compared.
            // A drive in one of these states is marked unusable however much room it has.
            switch (drive.State)
            {
                case PortableDriveState.Locked: problem = Loc.Get("PortableDriveLocked"); break;
                case PortableDriveState.Unreadable: problem = Loc.Get("PortableDriveUnreadable"); break;
                case PortableDriveState.ReadOnly: problem = Loc.Get("PortableDriveReadOnly"); break;
                default:
                    problem = drive.FreeBytes < required
                        ? Loc.Format("PortableDriveTooSmall", FormatSize(drive.FreeBytes), FormatSize(required))
                        : null;
                    break;
            }

            // IsUsable was set to false above, so a drive with a problem stays unusable and shows
            // only its kind and the problem.
            if (problem != null)
            {
                drive.Detail = kind + " · " + problem;
                return;
            }

            drive.IsUsable = true;

            if (drive.Existing != null)
            {
                drive.DetailIsExisting = true;
                // A drive that already holds a copy is usable and shows the existing-copy text
                // instead of its size line. The key differs for a legacy copy. A missing version
                // is passed as an empty string, and the double spaces that leaves are collapsed
                // into one.
                drive.Detail = kind + " · " + Loc.Format(
                    drive.Existing.IsLegacy ? "PortableDriveExisting" : "PortableDriveExistingUpdate",
                    ProductName,
                    drive.Existing.Version ?? string.Empty).Replace("  ", " ");
                return;
            }

            drive.Detail = kind + " · " + drive.FileSystem + " · "
                + Loc.Format("PortableDriveLine", FormatSize(drive.FreeBytes), FormatSize(drive.TotalBytes));
        }

        /// <summary>
        /// Sizes under 1024 MB are rounded up to whole megabytes, for example 1,500,000 bytes gives
        /// 1.43 MB, shown as 2. Larger sizes are shown in gigabytes with one optional decimal below
        /// 100, for example 5,000,000,000 bytes gives about 4.66 GB, shown as 4.7. At 100 GB or
        /// more the value is rounded to a whole number.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            double megabytes = bytes / 1048576d;
            if (megabytes < 1024)
            {
                return Loc.Format("SizeMB", Math.Ceiling(megabytes).ToString("0", Loc.Culture));
            }

            double gigabytes = megabytes / 1024;
            return Loc.Format("SizeGB", gigabytes.ToString(gigabytes >= 100 ? "0" : "0.#", Loc.Culture));
        }

        private string StepLine(int step)
        {
            // The portable flow has two steps: drive choice is step 1 and the licence options are
            // step 2.
            return Loc.Format("PortableStepLine", VersionLine, step, 2);
        }

        public void ShowPortableOptions()
        {
            IList<PortableLicenseOption> options;
            // Any exception thrown by the hook is caught and treated as no options, so the
            // built-in default options from PortableLicenseHooks.Default are used. A null or empty
            // result falls back to the same defaults.
            try
            {
                options = licenseHook?.GetOptions(PortableContext());
            }
            catch (Exception)
            {
                options = null;
            }

            if (options == null || options.Count == 0)
            {
                options = PortableLicenseHooks.Default();
            }

            foreach (PortableLicenseOption option in options)
            {
                // Edits inside an option, such as typed licence input, check Copy's condition
                // again.
                option.PropertyChanged += (s, e) => CopyCommand.RaiseCanExecuteChanged();
            }

            LicenseOptions = options;
            // Picks the first enabled option. If none is enabled the selection is null and Copy
            // stays disabled.
            SelectedLicenseOption = options.FirstOrDefault(o => o.IsEnabled);
            // The button text depends on whether the chosen drive already holds a copy, so the
            // wording changes between copying and updating.
            CopyButtonText = Loc.Format(
                SelectedDrive?.Existing != null ? "PortableUpdateButton" : "PortableCopyButton",
                SelectedDrive?.Letter);

            Heading = Loc.Get("PortableHeading");
            Subheading = StepLine(2);
            Badge = Badge.None;
            Notice = null;
            Page = SetupPage.PortableOptions;
        }

        /// <summary>
        /// Builds a new object on each call from the current product, version, selected drive and
        /// target folder. It is passed to the licence hook when the options page opens.
        /// </summary>
        public PortableContext PortableContext()
        {
            return new PortableContext
            {
                ProductName = ProductName,
                Version = Version,
                Drive = SelectedDrive,
                TargetFolder = PortableTargetFolder
            };
        }

        private IList<PortableLicenseOption> licenseOptions = new PortableLicenseOption[0];

        public IList<PortableLicenseOption> LicenseOptions
        {
            get { return licenseOptions; }
            private set { Set(ref licenseOptions, value); }
        }

        private PortableLicenseOption selectedLicenseOption;

        public PortableLicenseOption SelectedLicenseOption
        {
            get { return selectedLicenseOption; }
            set
            {
                // A disabled option cannot be selected. The old selection is kept, in the same way
                // as for drives.
                if (value != null && !value.IsEnabled)
                {
                    value = selectedLicenseOption;
                }

                if (Set(ref selectedLicenseOption, value))
                {
                    OnPropertyChanged(nameof(LicenseHint));
                    OnPropertyChanged(nameof(HasLicenseHint));
                    CopyCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string LicenseHint => SelectedLicenseOption?.Hint;

        public bool HasLicenseHint => !string.IsNullOrEmpty(LicenseHint);

        public string ArchitectureText
        {
            get
            {
                if (Portable == null)
                {
                    return null;
                }

                // An architecture of "x64", compared without case, uses its own fixed text. Any
                // other value is placed into the general architecture text.
                return string.Equals(Portable.Architecture, "x64", StringComparison.OrdinalIgnoreCase)
                    ? Loc.Get("PortableArchitectureX64")
                    : Loc.Format("PortableArchitecture", Portable.Architecture);
            }
        }

        private string copyButtonText;

        public string CopyButtonText
        {
            get { return copyButtonText; }
            private set
            {
                if (Set(ref copyButtonText, value))
                {
                    OnPropertyChanged(nameof(CopyButtonName));
                }
            }
        }

        public string CopyButtonName => AccessKeyFree(CopyButtonText);

        /// <summary>
        /// Uses SetNotice with the Info kind, because assigning Notice directly would leave it
        /// marked as a warning.
        /// </summary>
        public void ShowPortableProgress(IList<PortableStep> steps)
        {
            PortableSteps = steps;
            Heading = Loc.Format("PortableProgressHeading", SelectedDrive?.Letter);
            Subheading = PortableTargetFolder + " · " + VersionLine;
            ProgressValue = 0;
            StatusText = Loc.Get("ProgressPreparing");
            Badge = Badge.None;
            SetNotice(Loc.Get("PortableProgressNotice"), NoticeKind.Info);
            Page = SetupPage.PortableProgress;
        }

        private IList<PortableStep> portableSteps = new PortableStep[0];

        public IList<PortableStep> PortableSteps
        {
            get { return portableSteps; }
            private set { Set(ref portableSteps, value); }
        }

        /// <summary>
        /// Returns to the options page with the drive and licence choice unchanged, so the user can
        /// start the copy again straight away. The notice is set after the page switch and is shown
        /// as Info.
        /// </summary>
        public void PortableCancelled()
        {
            Heading = Loc.Get("PortableHeading");
            Subheading = StepLine(2);
            Badge = Badge.None;
            Page = SetupPage.PortableOptions;
            SetNotice(Loc.Get("PortableCancelled"), NoticeKind.Info);
        }

        public void ShowPortableDone(IList<string> howTo)
        {
            HowToSteps = howTo;
            // Reset so that eject and open-folder work again for this copy even if an earlier one
            // was ejected.
            Ejected = false;
            Heading = Loc.Get("PortableDoneHeading");
            Subheading = PortableTargetFolder + " · " + VersionLine;
            Badge = Badge.Success;
            Notice = null;
            Page = SetupPage.PortableDone;
        }

        /// <summary>
        /// Builds the three how-to lines from the selected drive letter and the launch path inside
        /// the target folder. If the folder or executable is missing, an empty string is used in
        /// its place. Any DoneText from the chosen licence option is added to the second line.
        /// </summary>
        public IList<string> BuildHowTo(PortableLicenseOption license)
        {
            string executable = Path.Combine(PortableTargetFolder ?? string.Empty, Portable?.LaunchExecutable ?? string.Empty);
            string second = Loc.Format("PortableHowTo2", executable);
            if (!string.IsNullOrEmpty(license?.DoneText))
            {
                second = second + " " + license.DoneText;
            }

            return new[]
            {
                Loc.Format("PortableHowTo1", SelectedDrive?.Letter),
                second,
                Loc.Get("PortableHowTo3")
            };
        }

        private IList<string> howToSteps = new string[0];

        public IList<string> HowToSteps
        {
            get { return howToSteps; }
            private set
            {
                if (Set(ref howToSteps, value))
                {
                    OnPropertyChanged(nameof(HowToItems));
                }
            }
        }

        /// <summary>
        /// Numbers the steps from 1 and builds a new list on each read. The HowToSteps setter
        /// therefore raises this name too.
        /// </summary>
        public IList<NumberedText> HowToItems =>
            HowToSteps.Select((text, i) => new NumberedText(i + 1, text)).ToList();

        private bool ejected;

        public bool Ejected
        {
            get { return ejected; }
            private set
            {
                if (Set(ref ejected, value))
                {
                    OnPropertyChanged(nameof(EjectButtonText));
                    OnPropertyChanged(nameof(EjectButtonName));
                    EjectCommand.RaiseCanExecuteChanged();
                    OpenFolderCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string EjectButtonText => Loc.Get(Ejected ? "PortableEjectedButton" : "PortableEjectButton");

        public string EjectButtonName => AccessKeyFree(EjectButtonText);

        /// <summary>
        /// A failed eject leaves Ejected false, so eject and open-folder stay enabled for another
        /// attempt, and the notice is shown as a warning instead of a success.
        /// </summary>
        public void SetEjected(bool success)
        {
            Ejected = success;
            SetNotice(
                Loc.Format(success ? "PortableEjected" : "PortableEjectFailed", SelectedDrive?.Letter),
                success ? NoticeKind.Success : NoticeKind.Warning);
        }

        /// <summary>
        /// The drive letter is read once at the start, while the selection is still in place.
        /// ShowRetry turns on the retry command, which goes back to drive selection. DetailIsCode
        /// is cleared because the help page may have set it. The detail text combines the message
        /// and error code in the same way as ShowFailure.
        /// </summary>
        public void ShowPortableFailure(bool removed, string message, string errorCode, bool hasLog)
        {
            string letter = SelectedDrive?.Letter;
            Heading = Loc.Get("PortableFailureHeading");
            Subheading = VersionLine;
            BodyText = Loc.Format(removed ? "PortableFailureRemoved" : "PortableFailureText", letter);
            DetailText = string.IsNullOrWhiteSpace(message)
                ? Loc.Format("ErrorCode", errorCode)
                : message.Trim() + Environment.NewLine + Loc.Format("ErrorCode", errorCode);
            DetailIsCode = false;
            ShowLogLink = hasLog;
            ShowRetry = true;
            Badge = Badge.Error;
            Notice = null;
            Page = SetupPage.Message;
        }
    }
}
