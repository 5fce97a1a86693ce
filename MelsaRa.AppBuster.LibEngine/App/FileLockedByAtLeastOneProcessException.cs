using System.Diagnostics;

namespace MelsaRa.AppBuster.LibEngine.App;

///<summary>A process that holds a file of an app open.</summary>
public sealed record LockerInfo(string Name, int Pid, bool CanBeClosed);

///<summary>Removing an app failed because at least one process still uses one of its files.</summary>
public class FileLockedByAtLeastOneProcessException : IOException
{
    public FileLockedByAtLeastOneProcessException(string pathOfFileLocked, List<Process> processesLockingFile, Exception? inner = null)
        : base("The file '" + pathOfFileLocked + "' is in use by " + processesLockingFile.Count + " process(es).", inner)
    {
        PathOfFileLocked = pathOfFileLocked;
        ProcessesLockingFile = processesLockingFile;
        // A process of another session or of the system cannot be asked to close by the user.
        Lockers = processesLockingFile.Select(p => new LockerInfo(p.ProcessName, p.Id, p.SessionId == Process.GetCurrentProcess().SessionId)).ToList();
    }

    public string PathOfFileLocked { get; }
    public List<Process> ProcessesLockingFile { get; }
    public List<LockerInfo> Lockers { get; }
    public IReadOnlyList<LockerInfo> LockingProcessInfos => Lockers;
}
