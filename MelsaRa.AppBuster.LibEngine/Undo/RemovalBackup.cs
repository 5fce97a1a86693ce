using System.Globalization;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Support;

namespace MelsaRa.AppBuster.LibEngine.Undo;

///<summary>What a removal takes away, which decides what its backup can hold.</summary>
public enum RemovalKind
{
    MsiProgram,
    ExeProgram,
    Leftover,
    ///<summary>A Store package: only its state can be noted, not the package itself.</summary>
    PackageState,
    ///<summary>A per-user package: the user's profile data of it.</summary>
    UserProfileState
}

///<summary>A backup that could not be made; the removal does not go ahead.</summary>
public sealed class RemovalBackupFailedException : Exception
{
    public RemovalBackupFailedException(string app, Exception inner)
        : base("The backup of '" + app + "' could not be made: " + inner.Message, inner)
    {
        App = app;
    }

    public string App { get; }
}

///<summary>
///The hook the removals call: while a backup is installed as <see cref="Current"/> (by Premium),
///each removal first saves the program's files and keys into the machine or the user store.
///</summary>
public sealed class RemovalBackup
{
    public RemovalBackup(RemovalBackupStore machineStore, RemovalBackupStore userStore)
    {
        _MachineStore = machineStore;
        _UserStore = userStore;
    }

    public static RemovalBackup? Current { get; set; }

    public static bool IsActive => Current != null;

    ///<summary>Saves before a removal; throws <see cref="RemovalBackupFailedException"/> when it cannot.</summary>
    public RemovalBackupStore.Entry Save(string app, string? version, string? publisher, RemovalKind kind, bool machine,
        IEnumerable<string> paths, IEnumerable<RegistryKeyRef> keys)
    {
        try
        {
            return (machine ? _MachineStore : _UserStore).Create(app, version, publisher, kind.ToString(), paths, keys);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            throw new RemovalBackupFailedException(app, ex);
        }
    }

    ///<summary>
    ///Saves before the app's removal: the folder (where the safe-deletion rule allows deleting it) and
    ///Uninstall entries of a program or leftover; of a Store app or staged remnant only its profile
    ///state is noted.
    ///</summary>
    public RemovalBackupStore.Entry SaveBefore(AppPackage app)
    {
        RemovalKind kind = app.ComponentType.HasFlag(ComponentType.AppX) || app.ComponentType.HasFlag(ComponentType.AppXRemnant)
            ? RemovalKind.UserProfileState : app.DescribeRemoval().Kind;
        bool files = kind is RemovalKind.MsiProgram or RemovalKind.ExeProgram or RemovalKind.Leftover;
        string[] paths = files && FileOps.IsSafeDeletionTarget(app.InstalledLocation) && Directory.Exists(app.InstalledLocation) ? [app.InstalledLocation] : [];
        return Save(app.DisplayName, app.VersionText, app.Publisher, kind, !app.IsInstalledForCurrentUser, paths, files ? app.UninstallEntryKeys() : []);
    }

    public string DescribeFailure(RemovalBackupFailedException exception)
        => string.Format(CultureInfo.CurrentCulture,
            "No backup of '{0}' could be made, so it was not removed. {1}", exception.App, exception.InnerException?.Message);

    ///<summary>The note for the removal question, or null when nothing of these kinds can be backed up.</summary>
    public string? DescribeBeforeRemoval(List<RemovalKind> kinds)
    {
        int full = kinds.Count(k => k is RemovalKind.MsiProgram or RemovalKind.ExeProgram or RemovalKind.Leftover);
        if (full == 0)
            return null;
        return full == kinds.Count
            ? "A backup is made before the removal, so it can be undone."
            : string.Format(CultureInfo.CurrentCulture,
                "A backup is made for {0} of {1} apps; Store apps cannot be restored from a backup.", full, kinds.Count);
    }

    private readonly RemovalBackupStore _MachineStore;
    private readonly RemovalBackupStore _UserStore;
}
