using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.History;
using MelsaRa.AppBuster.LibEngine.MSI.ProductBuilder;
using MelsaRa.AppBuster.LibEngine.Support;
using MelsaRa.AppBuster.LibEngine.Uninstall;
using MelsaRa.AppBuster.LibEngine.Undo;
using MelsaRa.AppBuster.LibEngine.Winget;
using Microsoft.Win32;

namespace MelsaRa.AppBuster.LibEngine.App;

///<summary>One installed program (an Uninstall registry entry) or Store app.</summary>
public class AppPackage
{
    ///<summary>Whom a removal is for; each wider scope includes the narrower ones.</summary>
    [Flags]
    public enum RemovalType
    {
        None = 0,
        CurrentUser = 1,
        AllUsers = 2,
        Machine = 4,
        ForCurrentUser = CurrentUser,
        ForAllUsers = CurrentUser | AllUsers,
        AllForCurrentMachine = CurrentUser | AllUsers | Machine
    }

    public string DisplayName { get; set; } = string.Empty;
    public string? Publisher { get; set; }
    public string VersionText { get; set; } = string.Empty;
    ///<summary>Unique name: the package full name of a Store app, the hive, view and key name of a program.</summary>
    public string Fullname { get; set; } = string.Empty;
    ///<summary>Package family name of a Store app.</summary>
    public string? FamilyName { get; set; }
    public ComponentType ComponentType { get; set; }
    public RecommendationType Recommendation { get; set; }
    public RecommendationReason RecommendationReason { get; set; }
    public string? InstalledLocation { get; set; }
    public DateTime? InstalledDate { get; set; }
    ///<summary>Size in bytes; 0 when unknown.</summary>
    public long FileSizeApp { get; set; }
    public bool IsInstalledForCurrentUser { get; set; }
    ///<summary>SIDs of the users a Store app is installed for; null when not read.</summary>
    public List<string>? PackageUsers { get; set; }
    public int InteractiveUserCount => PackageUsers?.Count(s => s.StartsWith("S-1-5-21-", StringComparison.Ordinal)) ?? 0;
    public List<PackagePlatform> PackagePlatforms { get; set; } = [];
    public List<ProductProperties> ProductProperties { get; set; } = [];
    public string? UninstallString { get; set; }
    public string? QuietUninstallString { get; set; }
    public string? WingetPackageId { get; set; }
    public string? WingetAvailableVersion { get; set; }
    public bool IsWingetUpdateAvailable => !string.IsNullOrEmpty(WingetPackageId) && !string.IsNullOrEmpty(WingetAvailableVersion)
        && !string.Equals(WingetAvailableVersion, VersionText, StringComparison.OrdinalIgnoreCase);
    ///<summary>Set by the last uninstall when the uninstaller asked for a restart.</summary>
    public bool RestartRequired { get; private set; }
    ///<summary>Not in the baseline of known apps given to the scan.</summary>
    public bool IsNewOrChanged { get; set; }

    ///<summary>The program's change command (ModifyPath of its uninstall key); null when it offers none.</summary>
    public string? ModifyPath { get; set; }

    ///<summary>What an orphaned entry was found to be; null while it is not classified.</summary>
    public OrphanedClassification? OrphanedClassification { get; set; }

    ///<summary>What a removal of this package takes away, which decides what a backup can hold.</summary>
    public RemovalDescription DescribeRemoval() => new(
        IsOrphanedApp || IsOrphanedDesktopApp ? RemovalKind.Leftover
        : !IsDesktopApp ? RemovalKind.PackageState
        : UninstallCommand.Parse(UninstallString)?.ProductCode != null ? RemovalKind.MsiProgram
        : RemovalKind.ExeProgram);

    ///<summary>True when the removal stays within the current user: a program installed for this user, or a Store app removed for this user only.</summary>
    public bool RunsWithoutElevation(RemovalType removalType)
        => IsDesktopApp ? IsInstalledForCurrentUser : (removalType & ~RemovalType.CurrentUser) == RemovalType.None;

    public bool IsDesktopApp => ComponentType.HasFlag(ComponentType.DesktopApp);
    public bool IsDefectApp => ComponentType.HasFlag(ComponentType.DefectApp);
    public bool IsOrphanedApp => ComponentType.HasFlag(ComponentType.OrphanedApp);
    public bool IsOrphanedDesktopApp => ComponentType.HasFlag(ComponentType.OrphanedDesktopApp);

    ///<summary>What a rescan uses to recognise the same package: its unique name and kind.</summary>
    public string ScanIdentity => Fullname + "|" + (int)ComponentType;

    ///<summary>Name and version: a change of either makes the app new or changed against a baseline.</summary>
    public string FingerPrint => Fullname + "|" + VersionText;

    ///<summary>
    /// Removes the app: a Store app through PowerShell's Remove-AppxPackage (for all users, and
    /// deprovisioned for the machine, as the removal type says), a program by running its
    /// uninstall command (its quiet form when asked and known) and waiting for it. A failing exit
    /// code throws; a restart code sets RestartRequired. An uninstaller starts through the shell, so
    /// one that needs administrator rights shows its own UAC prompt.
    ///</summary>
    ///<exception cref="ElevationDeclinedException">The uninstaller's UAC prompt was declined.</exception>
    public void Uninstall(RemovalType removalType, bool quiet = false)
    {
        RestartRequired = false;
        UninstallCommand command = UninstallCommandFor(removalType, quiet)
            ?? throw new InvalidOperationException("'" + DisplayName + "' has no uninstall command.");
        var info = new ProcessStartInfo(Environment.ExpandEnvironmentVariables(command.FileName), command.Arguments)
        {
            UseShellExecute = command.FileName != "powershell.exe",
            CreateNoWindow = command.FileName == "powershell.exe",
        };
        Process? started;
        try
        {
            started = Process.Start(info);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            throw new ElevationDeclinedException();
        }
        using Process process = started ?? throw new UninstallerFailedException("'" + command + "' did not start.", null);
        process.WaitForExit();
        if (!UninstallCommand.IsSuccess(process.ExitCode))
            throw info.CreateNoWindow
                ? new PackageRemovalFailedException("'" + command + "' ended with exit code " + process.ExitCode + ".", process.ExitCode)
                : new UninstallerFailedException("'" + command + "' ended with exit code " + process.ExitCode + ".", process.ExitCode);
        RestartRequired = UninstallCommand.IsRestartRequired(process.ExitCode);
    }

    ///<summary>
    /// Removes the app as <see cref="Uninstall(RemovalType, bool)"/> does, reporting its start, and
    /// notes the removal in the action history. An uninstaller asks for the rights it needs itself;
    /// a Store app removed for all users or the machine, and a machine-wide leftover, go to the
    /// elevated broker when this process is not an administrator. A leftover is removed as
    /// <see cref="DescribeRemoval"/> describes it, without running an uninstaller.
    ///</summary>
    public void Uninstall(RemovalType removalType, IElevationService? elevation, IProgress<AppActionProgress>? progress = null, bool quiet = false)
    {
        progress?.Report(new AppActionProgress { StatusText = DisplayName });
        string scope = IsDesktopApp ? (IsInstalledForCurrentUser ? "CurrentUser" : "Machine") : removalType.ToString();
        try
        {
            bool brokered = elevation is not null && !Environment.IsPrivilegedProcess && !RunsWithoutElevation(removalType);
            if (DescribeRemoval().Kind == RemovalKind.Leftover)
            {
                RestartRequired = false;
                if (!brokered)
                    RemoveLeftover(InstalledLocation, UninstallEntryKeys());
                else if (elevation!.ExecuteAsync(new RemoveLeftoverCommand { Folder = InstalledLocation, Keys = UninstallEntryKeys() }).GetAwaiter().GetResult() is { Success: false } failed)
                    throw new PackageRemovalFailedException(failed.Error ?? "Removing '" + DisplayName + "' failed.", failed.ExitCode);
            }
            else if (brokered && (ComponentType.HasFlag(ComponentType.AppX) || ComponentType.HasFlag(ComponentType.AppXRemnant)))
            {
                RestartRequired = false;
                ResultResponse response = elevation!.ExecuteAsync(new RemovePackageCommand { Fullname = Fullname, FamilyName = FamilyName, RemovalType = removalType }).GetAwaiter().GetResult();
                if (!response.Success)
                    throw new PackageRemovalFailedException(response.Error ?? "Removing '" + DisplayName + "' failed.", response.ExitCode);
            }
            else
                Uninstall(removalType, quiet);
        }
        catch (Exception ex)
        {
            ActionHistory.Record(HistoryAction.Removed, ex is ElevationDeclinedException ? HistoryOutcome.Cancelled : HistoryOutcome.Failed,
                DisplayName, VersionText, Publisher, scope, ex.Message);
            throw;
        }
        ActionHistory.Record(HistoryAction.Removed, RestartRequired ? HistoryOutcome.RestartRequired : HistoryOutcome.Succeeded,
            DisplayName, VersionText, Publisher, scope);
    }

    ///<summary>The Uninstall entries of this package, in the view each was found in.</summary>
    public List<RegistryKeyRef> UninstallEntryKeys() => ProductProperties.Where(p => p.SourceHive != null && p.SourceKeyPath != null)
        .Select(p => new RegistryKeyRef(p.SourceHive!.Value, p.ArchitectureType == ArchitectureTypes.X86 ? RegistryView.Registry32 : RegistryView.Registry64, p.SourceKeyPath!))
        .ToList();

    ///<summary>Removes a leftover: what remains of its folder and its Uninstall entries.</summary>
    ///<exception cref="UnsafeDeletionPathException">The folder is a protected location; nothing was removed.</exception>
    public static void RemoveLeftover(string? folder, IEnumerable<RegistryKeyRef> keys)
    {
        if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
        {
            if (!FileOps.IsSafeDeletionTarget(folder))
                throw new UnsafeDeletionPathException(folder);
            Directory.Delete(folder, true);
        }
        foreach (RegistryKeyRef key in keys)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(key.Hive, key.View);
            baseKey.DeleteSubKeyTree(key.Path, throwOnMissingSubKey: false);
        }
    }

    ///<summary>
    /// Installs a Store package for the current user from the files already on the machine (its
    /// manifest in the install folder), as when it is installed for another user only, and notes the
    /// install in the action history.
    ///</summary>
    public void Install(IElevationService? elevation, IProgress<AppActionProgress>? progress = null)
    {
        progress?.Report(new AppActionProgress { StatusText = DisplayName });
        try
        {
            InstallForCurrentUser();
        }
        catch (Exception ex)
        {
            ActionHistory.Record(HistoryAction.Installed, HistoryOutcome.Failed, DisplayName, VersionText, Publisher, "CurrentUser", ex.Message);
            throw;
        }
        ActionHistory.Record(HistoryAction.Installed, HistoryOutcome.Succeeded, DisplayName, VersionText, Publisher, "CurrentUser");
    }

    private void InstallForCurrentUser()
    {
        string manifest = Path.Combine(InstalledLocation ?? string.Empty, "AppxManifest.xml");
        if (string.IsNullOrEmpty(InstalledLocation) || !File.Exists(manifest))
            throw new PackageInstallFailedException("The files of '" + DisplayName + "' are missing.", 0, packageFilesMissing: true);
        var info = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"Add-AppxPackage -Register '"
            + manifest.Replace("'", "''") + "' -DisableDevelopmentMode\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using Process process = Process.Start(info)!;
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new PackageInstallFailedException("Installing '" + DisplayName + "' ended with exit code " + process.ExitCode + ".", process.ExitCode, packageFilesMissing: false);
        IsInstalledForCurrentUser = true;
    }

    ///<summary>
    /// Asks each locking process that can be closed to close, and ends it when it does not within five
    /// seconds. One this process may not end (of another user) the elevated broker ends when this
    /// process is not an administrator.
    ///</summary>
    public void CloseLockingProcesses(IReadOnlyList<LockerInfo> lockers, IElevationService? elevation)
    {
        var denied = new List<int>();
        foreach (LockerInfo locker in lockers.Where(l => l.CanBeClosed))
        {
            try
            {
                using Process process = Process.GetProcessById(locker.Pid);
                if (!process.CloseMainWindow() || !process.WaitForExit(5000))
                    process.Kill();
                process.WaitForExit(5000);
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
            catch (Win32Exception) when (elevation is not null && !Environment.IsPrivilegedProcess)
            {
                denied.Add(locker.Pid);
            }
        }
        if (denied.Count == 0)
            return;
        ResultResponse response = elevation!.ExecuteAsync(new CloseProcessesCommand { Pids = denied }).GetAwaiter().GetResult();
        if (!response.Success)
            throw new InvalidOperationException(response.Error ?? "The locking processes were not ended.");
    }

    ///<summary>
    /// Queues the app's install folder, its files first, for deletion at the next restart. True when
    /// everything was queued; this needs administrator rights, so the elevated broker queues it when this
    /// process is not an administrator.
    ///</summary>
    public bool ScheduleRemovalOnReboot(RemovalType removalType, IElevationService? elevation, IProgress<AppActionProgress>? progress = null)
    {
        if (string.IsNullOrWhiteSpace(InstalledLocation) || !Directory.Exists(InstalledLocation))
            return false;
        progress?.Report(new AppActionProgress { StatusText = DisplayName });
        if (elevation is not null && !Environment.IsPrivilegedProcess)
            return elevation.ExecuteAsync(new ScheduleRemovalOnRebootCommand { Folder = InstalledLocation }).GetAwaiter().GetResult().Success;
        bool queued = true;
        foreach (string file in Directory.EnumerateFiles(InstalledLocation, "*", SearchOption.AllDirectories))
            queued &= MoveFileEx(file, null, MoveFileDelayUntilReboot);
        foreach (string folder in Directory.EnumerateDirectories(InstalledLocation, "*", SearchOption.AllDirectories).OrderByDescending(f => f.Length))
            queued &= MoveFileEx(folder, null, MoveFileDelayUntilReboot);
        return queued & MoveFileEx(InstalledLocation, null, MoveFileDelayUntilReboot);
    }

    private const int MoveFileDelayUntilReboot = 4;
    private const int ErrorCancelled = 1223;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existingFileName, string? newFileName, int flags);

    ///<summary>The command that removes this package for the given scope; null when there is none.</summary>
    public UninstallCommand? UninstallCommandFor(RemovalType removalType, bool quiet)
    {
        if (ComponentType.HasFlag(ComponentType.AppX) || ComponentType.HasFlag(ComponentType.AppXRemnant))
        {
            string script = "Remove-AppxPackage -Package '" + Fullname.Replace("'", "''") + "'"
                + (removalType.HasFlag(RemovalType.AllUsers) ? " -AllUsers" : "");
            if (removalType.HasFlag(RemovalType.Machine) && FamilyName is not null)
                script += "; Get-AppxProvisionedPackage -Online | Where-Object PackageName -like '"
                    + FamilyName.Split('_')[0].Replace("'", "''") + "_*' | Remove-AppxProvisionedPackage -Online";
            return new UninstallCommand("powershell.exe", "-NoProfile -NonInteractive -Command \"" + script + "\"");
        }
        return (quiet ? UninstallCommand.Quiet(UninstallString, QuietUninstallString) : null)
            ?? UninstallCommand.Parse(UninstallString);
    }

    public override string ToString() => DisplayName;
}
