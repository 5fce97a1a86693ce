using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.Undo;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.Shared.Lib.Base.Security;

namespace MelsaRa.AppBuster.Premium.Lib.Undo;

/// <summary>Checks, restores and deletes the removal backups that the backups dialog lists.</summary>
public static class RemovalRestore
{
    /// <summary>What of the backed-up app exists on the machine again.</summary>
    public static RestoreCheck Check(BackupManifest manifest)
        => new RemovalBackupStore(RemovalBackupStore.UserRoot, administratorsOnly: false)
            .Check(new RemovalBackupStore.Entry(manifest.App, string.Empty, manifest));

    /// <summary>
    /// Puts the backup back; returns whether a restart is needed, which a direct copy never needs. A
    /// machine-wide backup is restored by the elevated broker when this process is not an administrator.
    /// </summary>
    /// <exception cref="ElevationDeclinedException">The UAC prompt was declined.</exception>
    public static bool Run(RemovalBackupStore store, RemovalBackupStore.Entry entry, bool proceedWithConflicts)
    {
        IElevationService? elevation = PremiumIntegration.Host.ElevationService;
        if (store.AdministratorsOnly && !UserRole.IsAdministrator && elevation != null)
        {
            ResultResponse response = elevation.ExecuteAsync(new RestoreBackupCommand { Name = entry.Name, ProceedWithConflicts = proceedWithConflicts }).GetAwaiter().GetResult();
            if (!response.Success)
                throw Enum.TryParse(response.Output, out LibEngine.Undo.RestoreRefusal reason)
                    ? new RestoreRefusedException(reason, response.Error ?? string.Empty)
                    : new InvalidOperationException(response.Error ?? "The backup was not restored.");
            return false;
        }
        store.Restore(entry, proceedWithConflicts);
        return false;
    }

    public static void Delete(RemovalBackupStore store, RemovalBackupStore.Entry entry) => store.Delete(entry);
}
