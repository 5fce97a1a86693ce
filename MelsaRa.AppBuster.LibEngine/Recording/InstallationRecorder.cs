/*
 * Finds what an installation created by taking two snapshots and keeping the difference. Start
 * stores a snapshot of the direct children of each watched folder and, when enabled on Windows, of
 * the uninstall keys, Run values and services. Collect takes a second snapshot and returns the
 * entries whose keys were absent from the first. Only new items are reported: removed or changed
 * items, and new files inside a folder that already existed, do not show up. Dispose drops the
 * first snapshot, so Collect must come after Start and before Dispose.
 */
using Microsoft.Win32;

namespace MelsaRa.AppBuster.LibEngine.Recording;

///<summary>
///Records what an installation adds: Start takes a snapshot of the program folders, the start
///menus, the uninstall keys, the services and the Run values; Collect compares the system with it
///and returns the new items as log entries.
///</summary>
public sealed class InstallationRecorder : IDisposable
{
    ///<summary>Records the usual program and start-menu folders and, on Windows, the registry.</summary>
    public InstallationRecorder() : this(DefaultFolders(), OperatingSystem.IsWindows())
    {
    }

    ///<param name="folders">Folders whose direct children are compared.</param>
    public InstallationRecorder(IEnumerable<string> folders, bool registry)
    {
        // Empty paths are dropped, and a folder named twice in any letter case is scanned once.
        _Folders = folders.Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _Registry = registry;
    }

    public void Start()
    {
        // Calling Start again replaces the earlier snapshot and start time.
        _Before = Snapshot();
        _StartedUtc = DateTime.UtcNow;
    }

    public DateTime StartedUtc => _StartedUtc;

    ///<summary>The items that exist now and did not at Start.</summary>
    public List<InstallationLogEntry> Collect()
    {
        // Collect before Start, or after Dispose, throws.
        if (_Before == null)
            throw new InvalidOperationException("The recorder was not started.");
        List<InstallationLogEntry> result = [];
        foreach (var (key, entry) in Snapshot())
        {
            // Keys are compared case-insensitively, and the Files count of a new folder is the one
            // taken at Collect time.
            if (!_Before.ContainsKey(key))
                result.Add(entry);
        }
        return result;
    }

    public void Dispose()
    {
        _Before = null;
    }

    private Dictionary<string, InstallationLogEntry> Snapshot()
    {
        // Folder and file items use the bare path as key, uninstall keys use view|path, Run values
        // use view|path|value, and services use the bare path. So the same uninstall path seen in
        // the 64-bit and 32-bit views gives two distinct items.
        Dictionary<string, InstallationLogEntry> items = new(StringComparer.OrdinalIgnoreCase);
        foreach (string folder in _Folders.Where(Directory.Exists))
        {
            foreach (string child in Directory.EnumerateFileSystemEntries(folder))
            {
                if (Directory.Exists(child))
                {
                    items[child] = new InstallationLogEntry { Kind = LogEntryKind.Folder, Action = LogAction.Created, Path = child, Files = CountFiles(child) };
                }
                else
                {
                    LogEntryKind kind = child.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? LogEntryKind.Shortcut : LogEntryKind.File;
                    items[child] = new InstallationLogEntry { Kind = kind, Action = LogAction.Created, Path = child };
                }
            }
        }
        // The second check keeps registry calls off non-Windows systems even when registry was
        // passed as true.
        if (_Registry && OperatingSystem.IsWindows())
            AddRegistry(items);
        return items;
    }

    private static int CountFiles(string folder)
    {
        try
        {
            // Counts every file in the whole subtree, so each snapshot also pays this cost for
            // folders that already existed; a folder that cannot be read counts as 0.
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Count();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    private static void AddRegistry(Dictionary<string, InstallationLogEntry> items)
    {
        const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        // HKLM is read in both the 64-bit and the 32-bit view and HKCU in the default view; the
        // view goes into the item's key and into the entry.
        foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32), (RegistryHive.CurrentUser, RegistryView.Default) })
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
            string prefix = (hive == RegistryHive.LocalMachine ? "HKLM\\" : "HKCU\\");
            using (RegistryKey? key = baseKey.OpenSubKey(uninstall))
            {
                foreach (string name in key?.GetSubKeyNames() ?? [])
                {
                    string path = prefix + uninstall + "\\" + name;
                    items[view + "|" + path] = new InstallationLogEntry { Kind = LogEntryKind.UninstallEntry, Action = LogAction.Created, Path = path, View = view };
                }
            }
            using (RegistryKey? key = baseKey.OpenSubKey(run))
            {
                foreach (string name in key?.GetValueNames() ?? [])
                {
                    string path = prefix + run;
                    // Each Run value is its own item, so a new value under a Run key that already
                    // existed is reported by itself.
                    items[view + "|" + path + "|" + name] = new InstallationLogEntry { Kind = LogEntryKind.Autostart, Action = LogAction.Created, Path = path, Value = name, View = view };
                }
            }
        }
        // Services are read once, from HKLM in the default view, and the entry keeps the service
        // name in Value.
        const string services = @"SYSTEM\CurrentControlSet\Services";
        using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
        using RegistryKey? servicesKey = machine.OpenSubKey(services);
        foreach (string name in servicesKey?.GetSubKeyNames() ?? [])
        {
            string path = "HKLM\\" + services + "\\" + name;
            items[path] = new InstallationLogEntry { Kind = LogEntryKind.Service, Action = LogAction.Created, Path = path, Value = name };
        }
    }

    /// <summary>
    /// GetFolderPath returns an empty path for a folder that does not exist; the constructor
    /// filters those out.
    /// </summary>
    private static IEnumerable<string> DefaultFolders() =>
    [
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
    ];

    private readonly List<string> _Folders;
    private readonly bool _Registry;
    private Dictionary<string, InstallationLogEntry>? _Before;
    private DateTime _StartedUtc;
}
