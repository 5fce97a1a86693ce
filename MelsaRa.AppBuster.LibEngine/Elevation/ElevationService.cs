/*
 * Runs commands that need administrator rights by starting this same executable through the
 * shell's "runas" verb, passing it the pipe name, this process's id and the user's SID, then
 * connecting to it as a pipe client. Each command opens a fresh connection, writes one JSON line
 * and reads one JSON line back. A semaphore lets only one call start the broker or use the pipe at
 * a time. The broker process is kept between calls and started again only once it has exited.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace MelsaRa.AppBuster.LibEngine.Elevation;

///<summary>
/// Starts this program once as the elevated broker (through the UAC prompt) and sends it each command
/// over a named pipe that only the current user may open; one JSON line goes each way per command.
///</summary>
public sealed class ElevationService : IElevationService
{
    /// <summary>
    /// StartBroker matches this native code to turn a declined prompt into
    /// ElevationDeclinedException; any other start failure propagates unchanged.
    /// </summary>
    private const int ErrorCancelled = 1223;
    /// <summary>
    /// Bounds only the wait for the broker to accept the connection; when it runs out, ConnectAsync
    /// throws OperationCanceledException.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// A count of one serializes whole calls, so two callers never both start a broker or share the
    /// pipe.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// A new name for each service instance keeps its broker apart from another instance's broker;
    /// it reaches the broker on the command line.
    /// </summary>
    private readonly string _pipeName = "MelsaRa.AppBuster.Broker." + Guid.NewGuid().ToString("N");
    private Process? _broker;

    public async Task<ResultResponse> ExecuteAsync(ElevationCommand command, IProgress<string>? progress = null, CancellationToken token = default)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (_broker is null || _broker.HasExited)
                _broker = StartBroker();
            progress?.Report("Waiting for the elevated broker.");
            using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Linked, so the caller's token still cancels the connect; the timeout covers the
            // connect only, since ExchangeAsync gets the caller's token alone.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(ConnectTimeout);
            await pipe.ConnectAsync(timeout.Token).ConfigureAwait(false);
            return await ExchangeAsync(pipe, command, token).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a declined prompt, timeout or failed exchange does not lock
            // out later calls.
            _gate.Release();
        }
    }

    ///<summary>Writes the command as one JSON line and reads the answer's line.</summary>
    internal static async Task<ResultResponse> ExchangeAsync(Stream pipe, ElevationCommand command, CancellationToken token)
    {
        // No BOM, so the broker's first line starts with the JSON itself; AutoFlush sends the line
        // before the reader waits for the answer.
        var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync(JsonSerializer.Serialize(command).AsMemory(), token).ConfigureAwait(false);
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
        string line = await reader.ReadLineAsync(token).ConfigureAwait(false)
            ?? throw new IOException("The elevated broker closed the connection without an answer.");
        return JsonSerializer.Deserialize<ResultResponse>(line)!;
    }

    private Process StartBroker()
    {
        string sid = WindowsIdentity.GetCurrent().User!.Value;
        // UseShellExecute must be true for the Verb to take effect.
        var info = new ProcessStartInfo(Environment.ProcessPath!,
            "--elevated-broker --pipe " + _pipeName + " --parent-pid " + Environment.ProcessId + " --client-sid " + sid)
        {
            UseShellExecute = true,
            Verb = "runas",
        };
        try
        {
            return Process.Start(info) ?? throw new InvalidOperationException("The elevated broker did not start.");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            throw new ElevationDeclinedException();
        }
    }
}
