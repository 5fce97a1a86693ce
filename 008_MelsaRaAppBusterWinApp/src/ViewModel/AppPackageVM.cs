using System.ComponentModel;
using System.Windows.Media;
using MelsaRa.AppBuster.LibEngine.App;

namespace MelsaRa.AppBuster.WinApp.ViewModel {
    /// <summary>
    /// One row of the app list: the package it shows and the row state (hidden, selection).
    /// </summary>
    public partial class AppPackageVM : INotifyPropertyChanged {
        public AppPackageVM(AppPackage package) {
            _package = package;
        }

        /// <summary>A row of the given grid and list; the grid is the one whose selection the row leaves on Deselect.</summary>
        public AppPackageVM(System.Windows.Controls.DataGrid grid, AppPackageListVM list, AppPackage package, bool isTest = false) : this(package) {
            _grid = grid;
            _list = list;
            _isTest = isTest;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private AppPackage _package;
        private readonly System.Windows.Controls.DataGrid _grid;
        private readonly AppPackageListVM _list;
        private readonly bool _isTest;

        public AppPackage Package => _package;

        public string DisplayName => Package.DisplayName;

        /// <summary>The package's icon, shown in the list and the dialogs.</summary>
        public ImageSource Icon { get; set; }
    }
}
