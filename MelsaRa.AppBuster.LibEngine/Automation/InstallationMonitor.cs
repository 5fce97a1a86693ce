using Microsoft.Win32;

namespace MelsaRa.AppBuster.LibEngine.Automation;

///<summary>An app that appeared or disappeared.</summary>
public sealed class InstallationEvent : EventArgs
{
    public InstallationEvent(bool installed, string displayName)
    {
        Installed = installed;
        DisplayName = displayName;
    }

    public bool Installed { get; }
    public string DisplayName { get; }
}

///<summary>Reports installations and removals while started.</summary>
public interface IInstallationMonitor
{
    event EventHandler<InstallationEvent>? InstallationChanged;
    ///<summary>Whether this monitor can work on this system at all.</summary>
    bool IsSupported { get; }
    ///<summary>Whether it is watching now.</summary>
    bool IsActive { get; }
    void Start();
    void Stop();
}

///<summary>The monitor before the program is set up: it reports nothing.</summary>
public sealed class NullInstallationMonitor : IInstallationMonitor
{
    public event EventHandler<InstallationEvent>? InstallationChanged { add { } remove { } }
    public bool IsSupported => false;
    public bool IsActive => false;
    public void Start() { }
    public void Stop() { }
}

///<summary>
///Compares a set of registry keys (name to display name) every few seconds and reports the
///subkeys that were added or removed.
///</summary>
public abstract class PollingInstallationMonitor : IInstallationMonitor, IDisposable
{
    public event EventHandler<InstallationEvent>? InstallationChanged;

    public bool IsSupported => OperatingSystem.IsWindows();
    public bool IsActive => _Timer != null;

    public void Start()
    {
        if (!IsSupported || _Timer != null)
            return;
        _Known = Read();
        _Timer = new Timer(_ => Poll(), null, Interval, Interval);
    }

    public void Stop()
    {
        _Timer?.Dispose();
        _Timer = null;
    }

    public void Dispose() => Stop();

    ///<summary>The changes between two readings, removals first.</summary>
    public static IEnumerable<InstallationEvent> Changes(IReadOnlyDictionary<string, string> before, IReadOnlyDictionary<string, string> after)
        => before.Where(b => !after.ContainsKey(b.Key)).Select(b => new InstallationEvent(false, b.Value))
            .Concat(after.Where(a => !before.ContainsKey(a.Key)).Select(a => new InstallationEvent(true, a.Value)));

    protected abstract Dictionary<string, string> Read();

    protected static void ReadSubKeys(Dictionary<string, string> into, RegistryHive hive, RegistryView view, string path, string? nameValue)
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
        using RegistryKey? key = baseKey.OpenSubKey(path);
        foreach (string name in key?.GetSubKeyNames() ?? [])
        {
            string display = name;
            if (nameValue != null)
            {
                using RegistryKey? sub = key!.OpenSubKey(name);
                if (sub?.GetValue(nameValue) is not string value || value.Length == 0)
                    continue;
                display = value;
            }
            into[hive + "\\" + view + "\\" + path + "\\" + name] = display;
        }
    }

    private void Poll()
    {
        Dictionary<string, string> now;
        try
        {
            now = Read();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return;
        }
        foreach (InstallationEvent change in Changes(_Known, now))
            InstallationChanged?.Invoke(this, change);
        _Known = now;
    }

    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    private Dictionary<string, string> _Known = [];
    private Timer? _Timer;
}

///<summary>Watches the Uninstall keys of the machine (64 and 32 bit) and the user.</summary>
public sealed class RegistryInstallationMonitor : PollingInstallationMonitor
{
    protected override Dictionary<string, string> Read()
    {
        const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        Dictionary<string, string> result = [];
        ReadSubKeys(result, RegistryHive.LocalMachine, RegistryView.Registry64, uninstall, "DisplayName");
        ReadSubKeys(result, RegistryHive.LocalMachine, RegistryView.Registry32, uninstall, "DisplayName");
        ReadSubKeys(result, RegistryHive.CurrentUser, RegistryView.Default, uninstall, "DisplayName");
        return result;
    }
}

///<summary>Watches the user's Store package repository.</summary>
public sealed class StorePackageInstallMonitor : PollingInstallationMonitor
{
    protected override Dictionary<string, string> Read()
    {
        Dictionary<string, string> result = [];
        ReadSubKeys(result, RegistryHive.CurrentUser, RegistryView.Default,
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages", null);
        return result;
    }
}
