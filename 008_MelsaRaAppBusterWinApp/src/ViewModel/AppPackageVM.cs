using System.ComponentModel;
using System.Windows.Media;
using MelsaRa.AppBuster.LibEngine.App;

namespace MelsaRa.AppBuster.WinApp.ViewModel {
    /// <summary>
    /// One row of the app list: the package it shows and the row state (hidden, selection).
    /// </summary>
    public class AppPackageVM : INotifyPropertyChanged {
        public AppPackageVM(AppPackage package) {
            Package = package;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public AppPackage Package { get; }

        public string DisplayName => Package.DisplayName;

        /// <summary>The package's icon, shown in the list and the dialogs.</summary>
        public ImageSource Icon { get; set; }
    }
}
