using System.Buffers.Binary;
using System.Text.Json;
using log4net;
using SYNEFEN.Remote.Lib.DataClasses;

namespace SYNEFEN.Remote.Lib.Chat;

/// <summary>
/// One chat connection over a stream, used by both ends of the session's pipe: each
/// <see cref="ChatMessage"/> goes as a 4-byte little-endian length followed by that many bytes of
/// UTF-8 JSON. Reading runs on its own loop from construction; the channel owns the stream.
/// </summary>
public sealed class ChatPipeChannel : IDisposable
{
    private static readonly ILog log = LogManager.GetLogger("ChatPipeChannel");

    private readonly Stream stream;
    private readonly Action<ChatMessage> onMessage;
    private readonly object writeGate = new object();
    private readonly CancellationTokenSource cts = new CancellationTokenSource();

    public ChatPipeChannel(Stream stream, Action<ChatMessage> onMessage)
    {
        this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
        this.onMessage = onMessage;
        Completion = Task.Run(ReadLoop);
    }

    /// <summary>Completes when the peer disconnects, the stream fails or the channel is disposed.</summary>
    public Task Completion { get; }

    private async Task ReadLoop()
    {
        byte[] header = new byte[4];
        try
        {
            while (!cts.IsCancellationRequested)
            {
                if (!await ReadFully(header)) { return; }
                byte[] body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
                if (!await ReadFully(body)) { return; }

                ChatMessage message;
                try { message = JsonSerializer.Deserialize<ChatMessage>(body); }
                catch (JsonException e) { log.Warn("Dropped a chat frame that is not a message", e); continue; }
                if (message == null) { continue; }

                try { onMessage?.Invoke(message); }
                catch (Exception e) { log.Warn("A chat message handler failed", e); }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException)
        {
            log.Debug("Chat pipe closed: " + e.Message);
        }
    }

    /// <summary>False at the end of the stream.</summary>
    private async Task<bool> ReadFully(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(read), cts.Token);
            if (n == 0) { return false; }
            read += n;
        }
        return true;
    }

    /// <summary>Writes one message; false when it could not be written (the peer is gone).</summary>
    public bool Send(ChatMessage message)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(message);
        byte[] frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        try
        {
            lock (writeGate)
            {
                stream.Write(frame, 0, frame.Length);
                stream.Flush();
            }
            return true;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            log.Debug("Chat message not sent: " + e.Message);
            return false;
        }
    }

    public void Dispose()
    {
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
        stream.Dispose();
    }
}
