using System.Collections.Generic;

namespace MelsaRa.AppBuster.WinApp.ViewModel {
    /// <summary>
    /// Remembers the rows of the apps an action works on, so that result lines that carry only a
    /// name still show the app's icon.
    /// </summary>
    public class AppListIcons {
        private readonly Dictionary<string, AppPackageVM> _ByName = new();

        public void Remember(IEnumerable<AppPackageVM> packages) {
            foreach (AppPackageVM package in packages) {
                if (package?.DisplayName != null) {
                    _ByName[package.DisplayName] = package;
                }
            }
        }

        /// <summary>A line for <paramref name="name"/>, taking the icon from the given row or a remembered one.</summary>
        public AppListItem Item(string name, AppPackageVM package, string note = null) {
            if (package == null) {
                _ByName.TryGetValue(name, out package);
            }
            return new AppListItem(name, package?.Icon, note);
        }
    }
}
