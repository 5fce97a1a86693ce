using MelsaRa.AppBuster.LibEngine.Undo;

namespace MelsaRa.AppBuster.Premium.Lib.Undo;

/// <summary>Checks, restores and deletes the removal backups that the backups dialog lists.</summary>
public static class RemovalRestore
{
    /// <summary>What of the backed-up app exists on the machine again.</summary>
    public static RestoreCheck Check(BackupManifest manifest)
        => new RemovalBackupStore(RemovalBackupStore.UserRoot, administratorsOnly: false)
            .Check(new RemovalBackupStore.Entry(manifest.App, string.Empty, manifest));

    /// <summary>Puts the backup back; returns whether a restart is needed, which a direct copy never needs.</summary>
    public static bool Run(RemovalBackupStore store, RemovalBackupStore.Entry entry, bool proceedWithConflicts)
    {
        store.Restore(entry, proceedWithConflicts);
        return false;
    }

    public static void Delete(RemovalBackupStore store, RemovalBackupStore.Entry entry) => store.Delete(entry);
}
