/*
 * Carries a start request from a second start to the window of the instance already running in
 * this session: the window listens on a named pipe, a later start sends the request's name over it
 * and exits. The pipe name holds the single-instance id and the session, so users of one machine
 * never reach each other's window.
 */
using System.IO;
using System.IO.Pipes;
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
                try
                {
                    using NamedPipeServerStream server = new(PipeName, PipeDirection.In, 1);
                    server.WaitForConnection();
                    using StreamReader reader = new(server);
                    string? line = reader.ReadLine();
                    // Only a known request other than None is passed on.
                    if (Enum.TryParse(line, out StartRequest request) && request != StartRequest.None)
                    {
                        window.Dispatcher.BeginInvoke(() => handler(request));
                    }
                }
                catch (IOException)
                {
                    // A broken connection drops that one request; the next one is waited for.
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
        catch (Exception error) when (error is TimeoutException or IOException)
        {
            return false;
        }
    }
}
