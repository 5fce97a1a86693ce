namespace MelsaRa.AppBuster.LibEngine.Recording;

///<summary>Lets one process of the session record installations at a time: a named mutex held until disposed.</summary>
public sealed class RecordingGate : IDisposable
{
    private readonly Mutex _Mutex;

    private RecordingGate(Mutex mutex) => _Mutex = mutex;

    ///<summary>The gate, or null when another process holds it.</summary>
    public static IDisposable? TryEnter(string name)
    {
        var mutex = new Mutex(false, name);
        try
        {
            if (mutex.WaitOne(0))
                return new RecordingGate(mutex);
        }
        catch (AbandonedMutexException)
        {
            return new RecordingGate(mutex);
        }
        mutex.Dispose();
        return null;
    }

    public void Dispose()
    {
        _Mutex.ReleaseMutex();
        _Mutex.Dispose();
    }
}
