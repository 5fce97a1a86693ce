/*
 * Supplies the forced search with the real machine: uninstall entries read from the registry,
 * folder lists from the system's special folders, and key deletion through the registry API. On
 * systems other than Windows the entry list is empty and DeleteKey throws. Every folder list drops
 * special folders that resolve to an empty path and lists a path only once.
 */
using MelsaRa.AppBuster.LibEngine.Undo;
using Microsoft.Win32;

namespace MelsaRa.AppBuster.LibEngine.Forced;

///<summary>The live machine for the forced search: Uninstall keys of machine (both views) and user, the program and data folders, Start menu and Desktop.</summary>
public sealed class SystemForcedSources : IForcedSources
{
    /// <summary>
    /// Relative to the hive root; joined with each subkey name into the RegistryKeyRef that
    /// DeleteKey opens again later.
    /// </summary>
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public IReadOnlyList<ForcedUninstallEntry> UninstallEntries()
    {
        var entries = new List<ForcedUninstallEntry>();
        if (!OperatingSystem.IsWindows())
            return entries;
        // Machine entries are read from both the 64-bit and 32-bit views, user entries from the
        // default view.
        foreach ((RegistryHive hive, RegistryView view) in new[] {
            (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Default) })
        {
            // Each hive and view is tried separately, so one unreadable location does not lose the
            // others.
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
                using RegistryKey? uninstall = baseKey.OpenSubKey(UninstallPath);
                if (uninstall == null)
                    continue;
                foreach (string name in uninstall.GetSubKeyNames())
                {
                    using RegistryKey? entry = uninstall.OpenSubKey(name);
                    // Subkeys without a string DisplayName are skipped; InstallLocation is
                    // stripped of spaces and quotes and becomes empty when missing, which callers
                    // test with Length > 0.
                    if (entry?.GetValue("DisplayName") is string displayName)
                        entries.Add(new ForcedUninstallEntry(new RegistryKeyRef(hive, view, UninstallPath + "\\" + name), displayName,
                            (entry.GetValue("InstallLocation") as string)?.Trim().Trim('"') ?? string.Empty));
                }
            }
            catch (Exception)
            {
                // A hive or view we cannot read adds nothing.
            }
        }
        return entries;
    }

    public IReadOnlyList<string> ProgramRoots() => Folders(Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
        Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData);

    public IReadOnlyList<string> ShortcutFolders() => Folders(Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.CommonStartMenu,
        Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory);

    /// <summary>
    /// The argument order makes this true when path is one of these folders or an ancestor of one,
    /// e.g. "C:\" holds Program Files; the Windows folder counts too.
    /// </summary>
    public bool ContainsProgramFiles(string path) =>
        Folders(Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows)
            .Any(f => ForcedSafety.IsSameOrBelow(f, path));

    public void DeleteKey(RegistryKeyRef key)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(key.Hive, key.View);
        // A key that is already gone raises no error, so its removal is counted as done.
        baseKey.DeleteSubKeyTree(key.Path, false);
    }

    /// <summary>
    /// Distinct ignoring case, so two special folders resolving to the same path appear once.
    /// </summary>
    private static List<string> Folders(params Environment.SpecialFolder[] folders) =>
        folders.Select(Environment.GetFolderPath).Where(f => f.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
