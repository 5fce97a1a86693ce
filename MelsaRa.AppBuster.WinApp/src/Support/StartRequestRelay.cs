/*
 * Carries a start request from a second start to the window of the instance already running in
 * this session: the window listens on a named pipe, a later start sends the request's name over it,
 * brings that window forward and exits. The pipe name holds the single-instance id and the
 * session, so users of one machine never reach each other's window.
 */
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using MelsaRa.AppBuster.WinApp.Configuration;

namespace MelsaRa.AppBuster.WinApp.Support;

/// <summary>
/// Forwards a <see cref="StartRequest"/> to the running instance.
/// </summary>
public static class StartRequestRelay
{
    private const int ConnectTimeoutMilliseconds = 1000;

    /// <summary>The pause before a pipe that could not be created is tried again.</summary>
    private const int ListenRetryMilliseconds = 2000;

    private static string PipeName => "IxlaRa.StartRequest." + AppConfig.SingleInstanceGuid.ToString("N")
        + "." + System.Diagnostics.Process.GetCurrentProcess().SessionId;

    /// <summary>
    /// Receives requests for as long as the process runs and hands each to
    /// <paramref name="handler"/> on the window's thread.
    /// </summary>
    public static void Listen(Window window, Action<StartRequest> handler)
    {
        Thread listener = new(() =>
        {
            while (true)
            {
                bool created = false;
                try
                {
                    using NamedPipeServerStream server = new(PipeName, PipeDirection.In, 1);
                    created = true;
                    server.WaitForConnection();
                    using StreamReader reader = new(server);
                    string? line = reader.ReadLine();
                    // Only a known request other than None is passed on.
                    if (Enum.TryParse(line, out StartRequest request) && request != StartRequest.None)
                    {
                        window.Dispatcher.BeginInvoke(() => handler(request));
                    }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    // A broken connection drops that one request; the next one is waited for. A
                    // pipe that could not be created (another window listens) is tried after a pause.
                    if (!created)
                    {
                        Thread.Sleep(ListenRetryMilliseconds);
                    }
                }
            }
        })
        { IsBackground = true, Name = "StartRequestRelay" };
        listener.Start();
    }

    /// <summary>
    /// Sends the request to the running instance. False when no instance listens.
    /// </summary>
    public static bool Send(StartRequest request)
    {
        try
        {
            using NamedPipeClientStream client = new(".", PipeName, PipeDirection.Out);
            client.Connect(ConnectTimeoutMilliseconds);
            using StreamWriter writer = new(client);
            writer.WriteLine(request.ToString());
            return true;
        }
        catch (Exception error) when (error is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Hands this start to the running window: sends the request and brings that window to the
    /// front through the message SingleInstanceEx waits for. False when no window listens.
    /// </summary>
    public static bool HandOver(StartRequest request)
    {
        if (!Send(request))
        {
            return false;
        }
        AllowSetForegroundWindow(ASFW_ANY);
        PostMessage(HWND_BROADCAST, RegisterWindowMessage("SingleInstance_" + System.Diagnostics.Process.GetCurrentProcess().ProcessName), 0, 0);
        return true;
    }

    private const int ASFW_ANY = -1;
    private static readonly nint HWND_BROADCAST = 0xffff;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
}
