using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using SYNEFEN.Remote.Lib.Chat;
using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.MSRA.Chat;
using Xunit;

namespace SYNEFEN.Tests.Chat;

/// <summary>
/// The chat's wire: ChatPipeChannel at both ends of a pipe, and the window's client that keeps
/// reconnecting to the session's pipe.
/// </summary>
public class ChatPipeTests
{
    /// <summary>
    /// How long any single wait in these tests may take.
    /// </summary>
    internal static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    internal static async Task<(NamedPipeServerStream Server, NamedPipeClientStream Client)> PipePair()
    {
        string name = "synefen-test-" + Guid.NewGuid().ToString("N");
        // One instance only, opened asynchronously so both ends can be awaited.
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Both sides must run together: either one alone waits for the other.
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());
        return (server, client);
    }

    /// <summary>Takes the next item, or fails after <see cref="Wait"/>.</summary>
    internal static T Next<T>(BlockingCollection<T> items)
    {
        Assert.True(items.TryTake(out var item, Wait), "nothing arrived");
        return item;
    }

    [Fact]
    public async Task ChannelsCarryMessagesBothWaysInOrderAndEndWithThePeer()
    {
        var (server, client) = await PipePair();
        var atServer = new BlockingCollection<ChatMessage>();
        var atClient = new BlockingCollection<ChatMessage>();
        // b is not in a using because it is disposed by hand to end the peer.
        using var a = new ChatPipeChannel(server, atServer.Add);
        var b = new ChatPipeChannel(client, atClient.Add);

        // 300,000 'ü' is 600,000 UTF-8 bytes, so the channel must rebuild one message from several
        // reads.
        string big = new string('ü', 300_000); // larger than one pipe read
        var stamp = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        Assert.True(a.Send(new ChatMessage { Sender = "agent", Kind = "text", Text = big, TimestampUtc = stamp }));
        Assert.True(a.Send(new ChatMessage { Kind = "file", FileName = "r.pdf", FileSize = 42, S3Key = "s/k/r.pdf", Mime = "application/pdf" }));
        Assert.True(b.Send(new ChatMessage { Sender = "user", Text = "hi" }));

        var first = Next(atClient);
        Assert.Equal((big, stamp, "agent"), (first.Text, first.TimestampUtc, first.Sender));
        var second = Next(atClient);
        Assert.Equal(("r.pdf", 42L, "s/k/r.pdf", "application/pdf"), (second.FileName, second.FileSize, second.S3Key, second.Mime));
        Assert.Equal("hi", Next(atServer).Text);

        b.Dispose();
        // Disposing the peer completes this channel, and Send then returns false rather than
        // throwing.
        Assert.Same(a.Completion, await Task.WhenAny(a.Completion, Task.Delay(Wait)));
        Assert.False(a.Send(new ChatMessage { Text = "gone" }));
    }

    [Fact]
    public async Task FrameThatIsNoMessageIsDroppedAndReadingGoesOn()
    {
        var (server, client) = await PipePair();
        var received = new BlockingCollection<ChatMessage>();
        using var reader = new ChatPipeChannel(server, received.Add);

        // A hand-built frame: a 4-byte little-endian length, then a payload that is not JSON.
        byte[] junk = "not json"u8.ToArray();
        byte[] header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, junk.Length);
        client.Write(header);
        client.Write(junk);
        using var writer = new ChatPipeChannel(client, _ => { });
        writer.Send(new ChatMessage { Text = "after" });

        Assert.Equal("after", Next(received).Text);
        // The bad frame produced nothing.
        Assert.Equal(0, received.Count);
    }

    [Fact]
    public async Task ClientConnectsWhenTheBridgeComesLaterAndAgainAfterItLeaves()
    {
        string session = "t" + Guid.NewGuid().ToString("N");
        var events = new BlockingCollection<string>();
        using var client = new ChatPipeClientService(session);
        client.Connected += () => events.Add("connected");
        client.Disconnected += () => events.Add("disconnected");
        client.MessageReceived += m => events.Add("got " + m.Text);
        _ = client.StartAsync();

        // Before any bridge is connected, Send throws.
        Assert.Throws<InvalidOperationException>(() => client.Send(new ChatMessage { Text = "too early" }));

        for (int round = 1; round <= 2; round++)
        {
            // The pipe appears only after the client has started, and again after each disconnect.
            // This checks that the client keeps retrying.
            using var server = new NamedPipeServerStream(ChatPipe.PipeName(session), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await server.WaitForConnectionAsync().WaitAsync(Wait);
            var fromUser = new BlockingCollection<ChatMessage>();
            var bridge = new ChatPipeChannel(server, fromUser.Add);
            Assert.Equal("connected", Next(events));

            bridge.Send(new ChatMessage { Text = "agent " + round });
            Assert.Equal("got agent " + round, Next(events));
            client.Send(new ChatMessage { Text = "user " + round });
            Assert.Equal("user " + round, Next(fromUser).Text);

            bridge.Dispose();
            Assert.Equal("disconnected", Next(events));
        }
    }
}
