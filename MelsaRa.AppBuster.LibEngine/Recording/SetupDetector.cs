/*
 * Reports setup-looking processes that appear after Start. Start records the ids already running,
 * and a timer polls every two seconds, raising SetupStarted for each id not seen before whose name
 * passes IsSetupName.
 */
using System.Diagnostics;

namespace MelsaRa.AppBuster.LibEngine.Recording;

///<summary>Watches for newly started setup programs and reports their process id and name.</summary>
public sealed class SetupDetector : IDisposable
{
    public event Action<int, string>? SetupStarted;

    public void Start()
    {
        _Known = Ids();
        // Calling Start again refreshes the known ids but keeps the one timer.
        _Timer ??= new Timer(_ => Poll(), null, PollInterval, PollInterval);
    }

    ///<summary>Whether a process name (with or without .exe) looks like an installer.</summary>
    public static bool IsSetupName(string processName)
    {
        string name = Path.GetFileNameWithoutExtension(processName).ToLowerInvariant();
        // && binds tighter than ||, so only the install test excludes uninstall: "msiexec" and
        // "uninstallsetup" match, and "uninstall" does not.
        return name is "msiexec" || name.Contains("setup") || name.Contains("install") && !name.Contains("uninstall");
    }

    public void Dispose()
    {
        _Timer?.Dispose();
        _Timer = null;
    }

    private void Poll()
    {
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                // Every new id is added, setup or not, so each process is checked only once; the
                // event runs on the timer thread.
                if (_Known.Add(process.Id) && IsSetupName(process.ProcessName))
                    SetupStarted?.Invoke(process.Id, process.ProcessName);
            }
        }
    }

    private static HashSet<int> Ids()
    {
        HashSet<int> ids = [];
        foreach (Process process in Process.GetProcesses())
            using (process)
                ids.Add(process.Id);
        return ids;
    }

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private HashSet<int> _Known = [];
    private Timer? _Timer;
}
