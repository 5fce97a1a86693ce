// Stand-in for the maker's library MelsaRa.Shared.Lib.UI (about dialog): a plain WPF window with the product, status,
// licence and update lines, the log switch and the support text.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Dialogs;

public class AboutDialog : Window
{
    public class Parameters(string productName, string version)
    {
        public enum UpdateStatusEnum { Unknown, NotYetChecked, UpToDate, UpdateAvailable, Failed, Cancelled }
        public enum LicenseValidityEnum { None, TrialValid, LicenseValid }
        public enum AppStatusEnum { Running, Installed, Portable, FortressMode, BlueCon }

        public string ProductName { get; } = productName;
        public string Version { get; } = version;
        public string? AppBaseName { get; set; }
        public string? ApplicationIcon { get; set; }
        public bool ShowEULALink { get; set; }
        public bool IsSharedTool { get; private set; }
        public AppStatusEnum AppStatus { get; set; }
        public LicenseValidityEnum LicenseValidity { get; set; }
        public DateTime? LicenseEndTimeLocal { get; set; }
        public string? LicenseSerialNoWithDashes { get; set; }
        public Action? OpenHomePageCallback { get; set; }
        public Action? RevokeLicenseCallback { get; set; }
        public Func<UpdateStatusEnum>? UpdateStatusProvider { get; set; }
        public Func<bool>? AppUpdateAvailableProvider { get; set; }
        public Func<Version?>? NewVersionAvailableProvider { get; set; }
        public Action<bool>? DoUpdateCheckCallback { get; set; }
        public Func<Parameters, string>? GetSupportTextCallback { get; set; }

        /// <summary>Presents the program as a tool that other products of the maker may start.</summary>
        public void PresentAsSharedTool() => IsSharedTool = true;

        public string AppStatusText => AppStatus.ToString();

        public string AppUpdateText
        {
            get
            {
                UpdateStatusEnum status = UpdateStatusProvider?.Invoke() ?? UpdateStatusEnum.Unknown;
                Version? available = NewVersionAvailableProvider?.Invoke();
                return status == UpdateStatusEnum.UpdateAvailable && available != null ? $"{status} ({available})" : status.ToString();
            }
        }

        public string AppLicenseText => LicenseValidity switch
        {
            LicenseValidityEnum.TrialValid => LicenseEndTimeLocal is { } end
                ? "Trial until " + end.ToString("d", CultureInfo.CurrentCulture)
                : "Trial",
            LicenseValidityEnum.LicenseValid => string.IsNullOrEmpty(LicenseSerialNoWithDashes) ? "Licensed" : "Licensed: " + LicenseSerialNoWithDashes,
            _ => string.Empty,
        };
    }

    private readonly CheckBox _Log;

    public AboutDialog(Parameters parameters)
    {
        Title = parameters.ProductName;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = parameters.ProductName + " " + parameters.Version, FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = parameters.AppStatusText });
        panel.Children.Add(new TextBlock { Text = parameters.AppUpdateText });
        if (parameters.AppLicenseText.Length > 0) panel.Children.Add(new TextBlock { Text = parameters.AppLicenseText });

        _Log = new CheckBox { Content = "Log", IsChecked = LogEnabled, Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(_Log);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        AddButton(buttons, "Home page", parameters.OpenHomePageCallback);
        AddButton(buttons, "Check for updates", parameters.DoUpdateCheckCallback is { } check ? () => check(false) : null);
        AddButton(buttons, "Register", () => { ShowRegWizard = true; Close(); });
        AddButton(buttons, "Revoke licence", parameters.RevokeLicenseCallback);
        AddButton(buttons, "Copy support text", parameters.GetSupportTextCallback is { } support
            ? () => Clipboard.SetText(support(parameters))
            : null);
        AddButton(buttons, "Close", Close);
        panel.Children.Add(buttons);
        Content = panel;
    }

    /// <summary>The log switch as the user left it; it starts from the log the program has set up.</summary>
    public bool LogEnabled
    {
        get => _Log?.IsChecked ?? Base.Logging.Internals.Log != null;
    }

    /// <summary>True when the user asked for the registration wizard.</summary>
    public bool ShowRegWizard { get; private set; }

    private static void AddButton(Panel panel, string text, Action? action)
    {
        if (action == null) return;
        var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += (_, _) => action();
        panel.Children.Add(button);
    }
}
