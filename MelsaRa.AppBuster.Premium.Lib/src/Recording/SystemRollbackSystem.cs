/*
 * Answers an undo feature's questions about the live machine. File and folder existence checks go
 * straight to the file system. Registry lookups open the base key for the given hive and view,
 * then the subkey under it. Install-location and Program Files checks are handed to one shared
 * sources object. The three direct registry readers catch every exception and return a fallback
 * instead of throwing, and the shortcut and profile folders are worked out once at construction.
 */
using System.Linq;
using System.IO;
using Environment = System.Environment;
using Microsoft.Win32;
using MelsaRa.AppBuster.LibEngine.Undo;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.Premium.Lib.Recording;

/// <summary>Live <see cref="IRollbackSystem"/> backed by the real registry and file system, using the same read helpers as <see cref="MelsaRa.AppBuster.LibEngine.Forced.SystemForcedSources"/>.</summary>
public sealed class SystemRollbackSystem : IRollbackSystem
{
    /// <summary>
    /// One instance serves both InstallLocations and ContainsProgramFiles.
    /// </summary>
    private readonly MelsaRa.AppBuster.LibEngine.Forced.SystemForcedSources _Sources = new();

    /// <inheritdoc />
    public bool DirectoryExists(string path) => Directory.Exists(path);

    /// <inheritdoc />
    public bool FileExists(string path) => File.Exists(path);

    /// <inheritdoc />
    public bool KeyExists(RegistryKeyRef key)
    {
        try
        {
            // The view picks which registry view, such as 32-bit or 64-bit, the path is resolved
            // under.
            using var baseKey = RegistryKey.OpenBaseKey(key.Hive, key.View);
            using var subKey = baseKey.OpenSubKey(key.Path);
            // OpenSubKey returns null for a missing path, so null means absent, while a denied or
            // failed open ends up in the catch below.
            return subKey != null;
        }
        catch (Exception)
        {
            // A key we cannot see is not ours to restore.
            return true;
        }
    }

    /// <inheritdoc />
    public string ServiceImagePath(string name)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            using var serviceKey = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
            // There are three outcomes: null when the service key is missing, empty when ImagePath
            // is absent or not a string, and otherwise the stored text.
            return serviceKey != null ? (serviceKey.GetValue("ImagePath") as string ?? string.Empty) : null;
        }
        catch (Exception)
        {
            // Any failure reports the same empty string as a service with no ImagePath.
            return string.Empty;
        }
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, string> RunValues(RegistryKeyRef key)
    {
        // Value names match case-insensitively, the way the registry treats them.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(key.Hive, key.View);
            using var runKey = baseKey.OpenSubKey(key.Path);
            // A missing key is not an error, so the empty map is returned without logging.
            if (runKey != null)
            {
                foreach (var name in runKey.GetValueNames())
                {
                    // Only string values are kept, and DWORD, binary and other kinds are skipped.
                    // A set default value shows up under the empty name.
                    if (runKey.GetValue(name) is string command)
                    {
                        values[name] = command;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Entries added before the failure stay in the result, so a read that fails partway
            // returns a partial map.
            Internals.Log?.Info("Rollback: {0} not readable: {1}", key, ex.Message);
        }
        return values;
    }

    /// <inheritdoc />
    public IReadOnlyList<KeyValuePair<RegistryKeyRef, string>> InstallLocations() =>
        _Sources.UninstallEntries()
            .Where(e => !string.IsNullOrWhiteSpace(e.InstallLocation))
            .Select(e => new KeyValuePair<RegistryKeyRef, string>(e.Key, e.InstallLocation))
            .ToList();

    /// <inheritdoc />
    public bool ContainsProgramFiles(string path) => _Sources.ContainsProgramFiles(path);

    /// <summary>Start menu and Desktop folders of the current user and of all users, resolved once.</summary>
    public IReadOnlyList<string> ShortcutFolders { get; } = new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
    }.Where(f => !string.IsNullOrEmpty(f)).ToList();

    /// <summary>Current user's profile directory, resolved once.</summary>
    public string UserProfile { get; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
}
