using System.Diagnostics;

namespace MelsaRa.AppBuster.LibEngine.Recording;

///<summary>
///One running recording: follows the setup processes and, when the last has exited or Finish is
///called, collects the recorder's changes into an installation log, stores it unless
///StoreOnFinish is off, and raises Finished once. A store that fails leaves IsStored false, so
///the owner can tell and store or report it.
///</summary>
public sealed class RecordingSession : IDisposable
{
    public RecordingSession(InstallationRecorder recorder, InstallationLogStore store, string setup, int[] processes)
    {
        _Recorder = recorder;
        _Store = store;
        Setup = setup;
        _Processes = [.. processes];
        _Timer = new Timer(_ => CheckProcesses(), null, PollInterval, PollInterval);
    }

    public string Setup { get; }

    ///<summary>Whether Finish stores the log itself; when off, the owner calls Store.</summary>
    public bool StoreOnFinish { get; set; } = true;

    public bool IsStored { get; private set; }

    public event Action<InstallationLog>? Finished;

    ///<summary>Adds a further setup process (e.g. one a setup started) to wait for.</summary>
    public void Follow(int processId)
    {
        lock (_Sync)
            _Processes.Add(processId);
    }

    public void Finish()
    {
        lock (_Sync)
        {
            if (_Done)
                return;
            _Done = true;
        }
        _Timer.Dispose();
        bool running = AnyRunning();
        InstallationLog log = new()
        {
            Setup = Setup,
            ProgramName = Path.GetFileNameWithoutExtension(Setup),
            StartedUtc = _Recorder.StartedUtc,
            FinishedUtc = DateTime.UtcNow,
            Entries = _Recorder.Collect(),
            Truncated = running
        };
        if (StoreOnFinish && !log.IsEmpty)
        {
            try
            {
                Store(log);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Not stored; IsStored stays false for the Finished handlers.
            }
        }
        Finished?.Invoke(log);
    }

    ///<summary>Ends the session without collecting, storing or raising Finished.</summary>
    public void Discard()
    {
        lock (_Sync)
            _Done = true;
        _Timer.Dispose();
    }

    public void Store(InstallationLog log)
    {
        _Store.Save(log);
        IsStored = true;
    }

    public void Dispose()
    {
        _Timer.Dispose();
        _Recorder.Dispose();
    }

    private void CheckProcesses()
    {
        if (!AnyRunning())
            Finish();
    }

    private bool AnyRunning()
    {
        int[] ids;
        lock (_Sync)
            ids = [.. _Processes];
        foreach (int id in ids)
        {
            try
            {
                using Process process = Process.GetProcessById(id);
                if (!process.HasExited)
                    return true;
            }
            catch (ArgumentException)
            {
                // Gone already.
            }
            catch (InvalidOperationException)
            {
            }
        }
        return false;
    }

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private readonly InstallationRecorder _Recorder;
    private readonly InstallationLogStore _Store;
    private readonly HashSet<int> _Processes;
    private readonly Timer _Timer;
    private readonly object _Sync = new();
    private bool _Done;
}
