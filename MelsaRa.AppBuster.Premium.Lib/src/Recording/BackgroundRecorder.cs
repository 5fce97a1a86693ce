/*
 * Runs a setup detector and, when a setup starts with no recording active, takes a named gate,
 * starts an installation recorder on a worker thread and wraps it in a recording session stored
 * for the current user. Detector and session events are marshalled onto the dispatcher, so the
 * handlers that change the fields run on the dispatcher thread. Setups detected while the recorder
 * is still starting are queued and handed to the session together with the first one. Later setups
 * join the running session. When the session finishes, the gate is released and listeners are
 * notified; disposing finishes any session still running.
 */
using MelsaRa.AppBuster.LibEngine.Recording;
using MelsaRa.Shared.Lib.Base.Logging;

using System.Windows.Threading;

namespace MelsaRa.AppBuster.Premium.Lib.Recording;

/// <summary>
/// Watches for installation setups while the main window is closed – either because the program only runs in the
/// tray, or because the window was closed without exiting – and records them. A recording that had already been
/// started is never handed over: the window picks the same log up on its next activation.
/// </summary>
public sealed class BackgroundRecorder : IDisposable
{
    private readonly Dispatcher _Dispatcher;
    private RecordingSession? _Session;
    private IDisposable? _Gate;
    /// <summary>
    /// Non-null only while the recorder is starting; it collects the process ids of setups detected
    /// during the await so that none is lost before the session exists.
    /// </summary>
    private List<Int32>? _Pending;
    private readonly SetupDetector _Detector = new();

    public BackgroundRecorder(Dispatcher dispatcher)
    {
        _Dispatcher = dispatcher;
        // The detector raises its events on its own raising thread; everything below touches the dispatcher.
        _Detector.SetupStarted += (pid, name) => _Dispatcher.BeginInvoke(new Action(() => OnSetupDetected(pid, name)));
    }

    /// <summary>A new recording was started in the background; the name identifies what is being installed.</summary>
    public event Action<String>? Started;

    /// <summary>A recording started in the background finished; the log is already saved.</summary>
    public event Action<InstallationLog>? Finished;

    public Boolean IsRecording => _Session is not null;

    public void Start()
        => _Detector.Start();

    /// <summary>
    /// Because of the await, a second detection can be handled while the first is still starting,
    /// which is the case the pending list covers.
    /// </summary>
    private async void OnSetupDetected(Int32 processId, String name)
    {
        if (_Session is not null)
        {
            // A recording is already running; the setup simply joins it.
            _Session.Follow(processId);
            return;
        }

        if (_Pending is not null)
        {
            _Pending.Add(processId);
            return;
        }

        // Once acquired, the gate stays in _Gate until the session finishes, the start fails or
        // the recorder is disposed.
        _Gate = RecordingGate.TryEnter("Local\\IxlaRa.Recording");
        if (_Gate is null)
        {
            // An elevated process – normally the window of this elevated host. Its recording is already running;
            // the window will offer it when activated.
            Internals.Log?.Info("Tray: setup {0} detected; the AppBuster window records it.", name);
            return;
        }

        var recorder = new InstallationRecorder();
        _Pending = [processId];

        try
        {
            await Task.Run(recorder.Start);

            // Example: if setups 100 and 200 are detected while Start runs, the session is created
            // following [100, 200].
            _Session = new RecordingSession(recorder, InstallationLogStore.ForUser(), name, _Pending.ToArray());
            // Captured so that the Finished handler can tell whether it still belongs to the
            // current session.
            var session = _Session;
            _Session.Finished += log => _Dispatcher.BeginInvoke(new Action(() => OnFinished(session, log)));
            Internals.Log?.Info("Tray: recording the installation of {0}.", name);
            Started?.Invoke(name);
        }
        catch (Exception ex)
        {
            Internals.Log?.Info("Tray: recording of {0} not started: {1}", name, ex.Message);
            // The finally block then clears the pending list, so the next setup starts afresh, and
            // any ids queued during the failed start are dropped.
            recorder.Dispose();
            ReleaseGate();
        }
        finally
        {
            _Pending = null;
        }
    }

    private void OnFinished(RecordingSession session, InstallationLog log)
    {
        // Ignores a finish from a session that is no longer current, such as one already cleared
        // by Dispose.
        if (_Session != session)
            return;

        _Session = null;
        session.Dispose();
        ReleaseGate();

        Finished?.Invoke(log);
    }

    private void ReleaseGate()
    {
        _Gate?.Dispose();
        _Gate = null;
    }

    public void Dispose()
    {
        _Detector.Dispose();

        // A setup that is still running when the program closes is a true recording – the log holds what has
        // happened so far.
        var session = _Session;
        // Cleared before Finish, so the Finished callback that Finish may queue is ignored by
        // OnFinished.
        _Session = null;
        session?.Finish();
        session?.Dispose();
        ReleaseGate();
    }
}
