/*
 * Declares what the rollback decision asks of the machine, and the reasons it can give for
 * refusing. File, folder and key checks, service image paths, Run values, install locations and
 * shortcut folders come through IRollbackSystem.
 */
using MelsaRa.AppBuster.LibEngine.Undo;

namespace MelsaRa.AppBuster.Premium.Lib.Recording;

/// <summary>What the filesystem and registry are asked, and what the user's own profile folder is called.</summary>
public interface IRollbackSystem
{
    bool DirectoryExists(string path);
    bool FileExists(string path);
    bool KeyExists(RegistryKeyRef key);

    string ServiceImagePath(string name);

    IReadOnlyDictionary<string, string> RunValues(RegistryKeyRef key);
    IReadOnlyList<KeyValuePair<RegistryKeyRef, string>> InstallLocations();
    bool ContainsProgramFiles(string path);
    IReadOnlyList<string> ShortcutFolders { get; }

    /// <summary>This account's profile folder.</summary>
    string UserProfile { get; }
}

/// <summary>Why a change was not rolled back.</summary>
public enum RollbackBlock
{
    /// <summary>
    /// As the first member, this is the default value (zero), so an unset result reads as no block.
    /// </summary>
    None,

    ProtectedLocation,

    UserContent,

    SharedWithOtherProgram,

    SharedFolder,

    OutsideProgramFolders,

    SystemKey,

    WindowsComponent
}
