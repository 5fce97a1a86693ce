/*
 * Shows a program's details from its view model and adds panels depending on its state. The
 * constructor fills the details, lets the premium library add a section when licensed, and looks
 * up the newest recorded installation of the program in the user's log store. A recorded install
 * shows a panel whose button opens the install logs for that log's name, and a defective program
 * shows a panel offering forced uninstall. Every other action is handed to the main window with
 * the view model in DataContext.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.AppBuster.LibEngine.Recording;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Support;
using Resources = MelsaRa.AppBuster.WinApp.Properties.Resources;

namespace MelsaRa.AppBuster.WinApp.UI.Dialogs
{
    public partial class PropertiesDialog
        : Window
    {
        public PropertiesDialog(AppPackageVM AppPackageVM)
        {
            InitializeComponent();

            // The window is centred at once and again on its owner when loaded.
            WindowEx.CenterWindow(this);
            Loaded += (_ , _) =>
            {
                WindowEx.CenterOnOwner(this, true);
            };

            DataContext = AppPackageVM;
            // The title is built with the current culture, since no format provider is passed.
            Title = string.Format(Properties.Resources.PropertiesDialog_Title_Template, AppPackageVM.DisplayName);
            DetailsControl.DisplayDetails(AppPackageVM);

            OnPremiumInit(AppPackageVM);
            // Runs after the premium section, and a failure in it only leaves the recorded panel
            // hidden.
            ShowRecordedInstallation(AppPackageVM);

            if (AppPackageVM.IsDefectApp)
            {
                TextBlockHelper.SetFormattedText(DefectText, Properties.Resources.PropertiesDialog_Defect_Text);
                DefectPanel.Visibility = Visibility.Visible;
            }

            // Kept for ForcedUninstallButton_Click, which runs after the dialog has closed itself.
            _AppName = AppPackageVM.DisplayName;
        }

        private void ForcedUninstallButton_Click(object sender, RoutedEventArgs e)
        {
            string appName = _AppName;
            // The dialog closes before the main window starts the forced uninstall.
            Close();
            MainWindow.Instance?.ShowForcedUninstall(appName);
        }

        #region Recorded installation

        /// <summary>
        /// Looks up the newest recorded installation of the program and, if there is one, shows when it was
        /// recorded.
        /// </summary>
        private void ShowRecordedInstallation(AppPackageVM item)
        {
            try
            {
                LibEngine.App.AppPackage model = item.AppPackageModel;
                if (model == null)
                    return;
                // The newest log whose identity matches the program's model is picked from all
                // logs of the user.
                InstallationLog log = InstallationLogMatcher.NewestFor(InstallationLogStore.ForUser().List(),
                    InstallationLogMatcher.IdentityOf(model));
                if (log == null)
                    return;
                // Stored only when a log is found. The Show log button sits in the panel that
                // becomes visible only then, so it always has a name to pass.
                _LogName = log.Name;
                RecordedText.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.InstallLog_Recorded,
                    log.StartedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
                // Set last, so any exception above leaves the panel collapsed.
                RecordedPanel.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                Internals.Log?.Info("Installation log of '{0}' not looked up: {1}", item.DisplayName, ex.Message);
            }
        }

        private void ShowLogButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance?.ShowInstallLogs(_LogName);
        }

        #endregion
        #region Premium

        /// <summary>
        /// Premium contribution: the extension section is filled in by the premium library when the license
        /// is present.
        /// </summary>
        private void OnPremiumInit(AppPackageVM item)
        {
            if (!Premium.Lib.Licensing.PremiumLicense.IsLicensed)
                return;
            // The model is passed to the premium library as it is, even when it is null.
            ExtensionSection.Content = PremiumAppDetails.CreateSection(item.AppPackageModel);
        }
        #endregion

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CopyToClipboardButton_Click(object sender, RoutedEventArgs e)
        {
            // DataContext holds the view model set in the constructor, so the cast holds.
            MainWindow.Instance?.CopyToClipboard((AppPackageVM)DataContext);
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance?.OpenFolder((AppPackageVM)DataContext);
        }

        #region Properties

        private string _AppName;

        private string _LogName;

        #endregion
    }
}
