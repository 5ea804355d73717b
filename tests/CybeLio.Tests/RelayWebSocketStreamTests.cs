/*
 * Checks RelayWebSocketStream against a real web socket on loopback. Relay picks a free port and
 * serves exactly one connection with HttpListener on a background task. It connects a
 * ClientWebSocket, wraps it in the stream and runs the client code against it. Both sides must
 * finish within ten seconds. The tests cover how writes are split into messages, how one message
 * is read back in parts, and what happens on text frames, a server close and a socket that isn't
 * open.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace CybeLio.Tests;

public class RelayWebSocketStreamTests
{
    /// <summary>Runs a web-socket server on 127.0.0.1 for one client, the stream over that client.</summary>
    private static async Task Relay(Func<WebSocket, Task> server, Func<RelayWebSocketStream, Task> client)
    {
        // Port 0 makes the system choose a free port, which is read and released so HttpListener
        // can bind to it.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using HttpListener listener = new();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task serving = Task.Run(async () =>
        {
            // Only one context is accepted, so each test gets exactly one client.
            HttpListenerContext context = await listener.GetContextAsync();
            using WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            await server(socket);
        });
        ClientWebSocket webSocket = new();
        await webSocket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
        // The timeouts turn a hung read or write into a failed test instead of a stuck run.
        using (RelayWebSocketStream stream = new(webSocket)) await client(stream).WaitAsync(TimeSpan.FromSeconds(10));
        await serving.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task WriteSendsBinaryMessagesOfAtMost64KiB()
    {
        // 150 KiB splits into 64 + 64 + 22 KiB, hence three messages.
        byte[] data = new byte[150 * 1024];
        Random.Shared.NextBytes(data);
        List<byte[]> messages = [];
        await Relay(async server =>
        {
            byte[] buffer = new byte[256 * 1024];
            while (messages.Count < 3)
            {
                int length = 0;
                WebSocketReceiveResult result;
                // The inner loop joins frames until EndOfMessage, so each entry is one whole
                // message.
                do
                {
                    result = await server.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), CancellationToken.None);
                    Assert.Equal(WebSocketMessageType.Binary, result.MessageType);
                    length += result.Count;
                } while (!result.EndOfMessage);
                messages.Add(buffer[..length]);
            }
        }, stream => stream.WriteAsync(data).AsTask());

        Assert.Equal([64 * 1024, 64 * 1024, 22 * 1024], messages.Select(m => m.Length));
        Assert.Equal(data, messages.SelectMany(m => m));
    }

    [Fact]
    public async Task BinaryMessageIsReadBackInParts()
    {
        // A 100 KiB message read through a 40 KiB buffer needs at least three reads, for example
        // 40 + 40 + 20 KiB.
        byte[] data = new byte[100 * 1024];
        Random.Shared.NextBytes(data);
        List<int> reads = [];
        MemoryStream received = new();
        await Relay(server => server.SendAsync(data, WebSocketMessageType.Binary, true, CancellationToken.None), async stream =>
        {
            byte[] buffer = new byte[40 * 1024];
            while (received.Length < data.Length)
            {
                int count = await stream.ReadAsync(buffer);
                reads.Add(count);
                received.Write(buffer, 0, count);
            }
        });

        Assert.Equal(data, received.ToArray());
        // No read returns zero or more than the buffer holds while data remains.
        Assert.True(reads.Count >= 3 && reads.All(count => count is > 0 and <= 40 * 1024));
    }

    [Fact]
    public async Task TextMessageMakesTheReadThrow() =>
        await Relay(server => server.SendAsync("hola"u8.ToArray(), WebSocketMessageType.Text, true, CancellationToken.None),
            async stream => await Assert.ThrowsAsync<IOException>(() => stream.ReadAsync(new byte[16]).AsTask()));

    [Fact]
    public async Task CloseFromTheServerEndsTheStream() =>
        await Relay(server => server.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "fin", CancellationToken.None),
            async stream => Assert.Equal(0, await stream.ReadAsync(new byte[16])));

    [Fact]
    public void SocketNotOpenIsRefused() =>
        Assert.Throws<IOException>(() => new RelayWebSocketStream(new ClientWebSocket()));
}
