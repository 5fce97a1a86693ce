using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.History;
using MelsaRa.AppBuster.LibEngine.Undo;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Licensing;
using MelsaRa.Shared.Lib.Base.Security;

namespace MelsaRa.AppBuster.Premium.Lib.Undo;

/// <summary>Checks, restores and deletes the removal backups that the backups dialog lists.</summary>
public static class RemovalRestore
{
    /// <summary>What of the backed-up app exists on the machine again.</summary>
    public static RestoreCheck Check(BackupManifest manifest)
        => UserStore().Check(new RemovalBackupStore.Entry(manifest.App, string.Empty, manifest));

    /// <summary>The store of machine-wide backups, which sees the apps installed again in the host's list.</summary>
    public static RemovalBackupStore MachineStore() => new(RemovalBackupStore.MachineRoot, administratorsOnly: true, installedVersion: InstalledVersion);

    /// <summary>The store of the current user's backups, which sees the apps installed again in the host's list.</summary>
    public static RemovalBackupStore UserStore() => new(RemovalBackupStore.UserRoot, administratorsOnly: false, installedVersion: InstalledVersion);

    /// <summary>The version of an app of that name in the host's app list, or null when none is installed.</summary>
    private static string? InstalledVersion(string app)
        => PremiumIntegration.Host.AppPackageList.FirstOrDefault(p => string.Equals(p.DisplayName, app, StringComparison.OrdinalIgnoreCase))?.VersionText;

    /// <summary>Installs the backup before each removal while the setting is on and the licence is valid, and removes it otherwise.</summary>
    public static void ConfigureBackup()
        => RemovalBackup.Current = PremiumIntegration.Host.Settings.RemovalBackupEnabled && PremiumLicense.IsLicensed
            ? new RemovalBackup(MachineStore(), UserStore())
            : null;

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
            // The broker's restore is noted here, as this process holds the history.
            ActionHistory.Record(HistoryAction.Restored, HistoryOutcome.Succeeded, entry.Manifest.App, entry.Manifest.Version, entry.Manifest.Publisher, detail: entry.Name);
            return false;
        }
        store.Restore(entry, proceedWithConflicts);
        return false;
    }

    public static void Delete(RemovalBackupStore store, RemovalBackupStore.Entry entry) => store.Delete(entry);
}
