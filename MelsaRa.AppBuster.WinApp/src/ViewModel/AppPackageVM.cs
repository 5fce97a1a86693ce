using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.AppBuster.WinApp.ViewModel {
    /// <summary>
    /// One row of the app list: the package it shows and the row state (hidden, selection).
    /// </summary>
    public partial class AppPackageVM : INotifyPropertyChanged {
        public AppPackageVM(AppPackage package) {
            _package = package;
        }

        /// <summary>A row of the given grid and list, with the package's icon; the grid is the one whose selection the row leaves on Deselect.</summary>
        public AppPackageVM(System.Windows.Controls.DataGrid grid, AppPackageListVM list, AppPackage package, bool isTest = false) : this(package) {
            _grid = grid;
            _list = list;
            _isTest = isTest;
            Icon = IconOf(package);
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

        /// <summary>
        /// A program's DisplayIcon ("file" or "file,index": an icon or image file, or an icon in an
        /// exe or dll) or a Store app's logo; null when there is none or it cannot be read.
        /// </summary>
        private static ImageSource IconOf(AppPackage package) {
            try {
                string path = package.IsDesktopApp ? package.ProductProperties.FirstOrDefault()?.DisplayIcon : StoreLogoOf(package.InstalledLocation);
                if (string.IsNullOrWhiteSpace(path)) {
                    return null;
                }
                int index = 0;
                int comma = path.LastIndexOf(',');
                if (comma > 0 && int.TryParse(path[(comma + 1)..], out index)) {
                    path = path[..comma];
                }
                path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
                if (!File.Exists(path)) {
                    return null;
                }
                if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) {
                    return ImageConvert.PathToIconSource(path, new Size(32, 32));
                }
                if (ExtractIconEx(path, index, out nint icon, 0, 1) == 0 || icon == 0) {
                    return null;
                }
                try {
                    BitmapSource source = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    source.Freeze();
                    return source;
                } finally {
                    DestroyIcon(icon);
                }
            } catch (Exception) {
                // An icon that cannot be read leaves the row without one.
                return null;
            }
        }

        /// <summary>The logo file named in a Store app's manifest; its file usually carries a scale (Logo.png is Logo.scale-100.png).</summary>
        private static string StoreLogoOf(string folder) {
            string manifest = Path.Combine(folder ?? string.Empty, "AppxManifest.xml");
            string logo = folder != null && File.Exists(manifest)
                ? XDocument.Load(manifest).Descendants().FirstOrDefault(e => e.Name.LocalName == "Logo")?.Value : null;
            if (logo == null) {
                return null;
            }
            string path = Path.Combine(folder, logo);
            return File.Exists(path) ? path
                : Directory.EnumerateFiles(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + ".*" + Path.GetExtension(path)).FirstOrDefault();
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint ExtractIconEx(string file, int index, out nint largeIcon, nint smallIcon, uint count);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(nint icon);
    }
}
