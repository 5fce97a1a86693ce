/*
 * Declares uninstall cleanup's system calls: logon tasks are listed, read and deleted by name, and
 * processes are found by executable name and killed by id.
 */
namespace MelsaRa.AppBuster.Premium.Lib.Setup;

/// <summary>What the uninstall cleanup asks of the system: logon tasks and running processes.</summary>
public interface IUninstallCleanupSystem
{
    IReadOnlyList<string> LogonTasks();
    string TaskCommand(string taskName);
    void DeleteTask(string taskName);
    IReadOnlyList<(int ProcessId, string ExePath)> OtherProcesses(string exeName);
    void Kill(int processId);
}
