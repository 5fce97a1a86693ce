/*
 * Sends elevation commands over a real named pipe to ElevatedBroker and reads the ResultResponse
 * that ElevationService gets back. The handlers are static, and a command whose handler is null is
 * refused.
 */
using System.IO.Pipes;
using MelsaRa.AppBuster.LibEngine.Elevation;

namespace MelsaRa.AppBuster.LibEngine.Tests;

public sealed class ElevationTests
{
    private static async Task<ResultResponse> RoundTrip(ElevationCommand command)
    {
        // A random pipe name per call keeps the server limited to one instance from clashing with
        // another call.
        string name = "abtest" + Guid.NewGuid().ToString("N")[..8];
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Server and client wait for each other, so the connection is made by awaiting both at
        // once.
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());
        Task serve = ElevatedBroker.ServeAsync(server, CancellationToken.None);
        ResultResponse response = await ElevationService.ExchangeAsync(client, command, CancellationToken.None);
        // Awaiting the broker after the reply surfaces any exception it threw.
        await serve;
        return response;
    }

    [Fact]
    public async Task BrokerRunsTheCommandsHandlerAndAnswersOverThePipe()
    {
        (string, bool)? seen = null;
        // The handler returns null for success or an error text. Any policy but consumerFeatures
        // gets "Unknown policy: ...".
        ElevatedBroker.MachinePolicyHandler = (policy, enable) => { seen = (policy, enable); return policy == "consumerFeatures" ? null : "Unknown policy: " + policy; };
        ElevatedBroker.RestorePointHandler = null;

        ResultResponse ok = await RoundTrip(new SetMachinePolicyCommand { Policy = "consumerFeatures", Enable = true });
        Assert.True(ok.Success);
        Assert.Equal(("consumerFeatures", true), seen);

        ResultResponse failed = await RoundTrip(new SetMachinePolicyCommand { Policy = "other", Enable = false });
        Assert.False(failed.Success);
        Assert.Equal("Unknown policy: other", failed.Error);

        // A command without a handler is refused, not run.
        ResultResponse refused = await RoundTrip(new CreateSystemRestorePointCommand());
        Assert.False(refused.Success);
        // A refused command reports exit code 1.
        Assert.Equal(1, refused.ExitCode);
    }
}
