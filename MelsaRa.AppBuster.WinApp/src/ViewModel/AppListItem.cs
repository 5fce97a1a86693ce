using System.Windows.Media;

namespace MelsaRa.AppBuster.WinApp.ViewModel {
    /// <summary>
    /// One line of a short app list in a dialog: the app's name, its icon and an optional note.
    /// </summary>
    public class AppListItem(string name, ImageSource icon, string note) {
        public string Name { get; } = name;

        public ImageSource Icon { get; } = icon;

        public string Note { get; } = note;

        public bool HasNote => !string.IsNullOrEmpty(Note);

        public static AppListItem From(AppPackageVM vm, string note = null) => new(vm.DisplayName, vm.Icon, note);
    }
}
