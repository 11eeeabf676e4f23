/*
 * The helper's request loop served on a real named pipe (a Unix socket on Linux), with a client
 * talking to it through AgentProtocol: requests are answered with their Id, ChangePolicy refuses
 * before a handler writes, and a frame over the size cap ends the loop with InvalidDataException.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using Evdebex.Agent;
using Evdebex.Core.Changes;
using Evdebex.Security;
using Evdebex.Security.Agent;

namespace Evdebex.Tests.Agent;

public sealed class AgentPipeTests
{
    /// <summary>
    /// The server is given this handler for every kind. Capture returns an empty object and Apply
    /// only records the path, so a test can see whether any write reached a handler.
    /// </summary>
    private sealed class RecordingHandler : IChangeHandler
    {
        public List<string> Applied { get; } = [];
        public string Kind => ChangeKinds.RegistryValue;
        public string Capture(string path) => "{}";
        public void Apply(string path, string state) => Applied.Add(path);
        public bool StatesEqual(string a, string b) => a == b;
        public string Describe(string state) => state;
    }

    /// <summary>Runs the loop on a fresh pipe, lets <paramref name="talk"/> use the client end, then closes it.</summary>
    private static async Task Serve(RecordingHandler handler, Func<Stream, Task> talk)
    {
        string name = AgentProtocol.NewPipeName();
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Both ends connect concurrently because the server's wait completes only when a client
        // connects. The client gives up after 5000 ms.
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync(5000));
        var serving = new AgentServer(_ => handler).RunAsync(server, CancellationToken.None);
        try
        {
            await talk(client);
        }
        finally
        {
            // Disposing the client ends the stream so the loop can finish. The 10 second wait
            // turns a hung loop into a TimeoutException. An exception from the loop surfaces here,
            // which is how the oversized-frame test sees InvalidDataException.
            client.Dispose();
            await serving.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }

    private static async Task<AgentResponse> Send(Stream pipe, AgentRequest request)
    {
        await AgentProtocol.WriteAsync(pipe, request, CancellationToken.None);
        // The null-forgiving operator assumes the server always answers a request before the
        // stream ends.
        return (await AgentProtocol.ReadAsync<AgentResponse>(pipe, CancellationToken.None))!;
    }

    [Fact]
    public Task Ping_is_answered_with_its_id() => Serve(new RecordingHandler(), async pipe =>
    {
        var response = await Send(pipe, new AgentRequest { Id = 7, Command = AgentCommand.Ping });
        Assert.Equal(7, response.Id);
        Assert.True(response.Success);
    });

    [Fact]
    public async Task Apply_refused_by_the_policy_writes_nothing()
    {
        var handler = new RecordingHandler();
        var denied = new ChangeTarget(ChangeKinds.RegistryValue,
            @"HKLM\SOFTWARE\Microsoft\Windows Defender|DisableAntiSpyware", PrivilegeLevel.Administrator);
        // The with expression keeps the kind and privilege, so the two targets differ only in
        // path. The test asserts that the policy refuses the first and accepts the second.
        var allowed = denied with { Path = @"HKLM\SOFTWARE\EVDEBEX|Probe" };
        await Serve(handler, async pipe =>
        {
            var refused = await Send(pipe, new AgentRequest { Id = 1, Command = AgentCommand.Apply, Target = denied, State = "{}" });
            Assert.False(refused.Success);
            // The server's error text must be exactly the policy's refusal, showing the request
            // was stopped before any handler ran.
            Assert.Equal(ChangePolicy.Validate(denied), refused.Error);
            Assert.Empty(handler.Applied);

            var applied = await Send(pipe, new AgentRequest { Id = 2, Command = AgentCommand.Apply, Target = allowed, State = "{}" });
            Assert.True(applied.Success);
            Assert.Equal([allowed.Path], handler.Applied);
        });
    }

    [Fact]
    public Task Frame_over_the_cap_is_invalid_data() =>
        Assert.ThrowsAsync<InvalidDataException>(() => Serve(new RecordingHandler(), async pipe =>
        {
            byte[] header = new byte[4];
            // Only a four-byte little-endian length, one over MaxMessageBytes, is sent with no
            // body, so the server must reject the frame from its header alone.
            BinaryPrimitives.WriteInt32LittleEndian(header, AgentProtocol.MaxMessageBytes + 1);
            await pipe.WriteAsync(header);
            await pipe.FlushAsync();
        }));
}
