using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using SYNEFEN.Remote.Lib.Chat;
using SYNEFEN.Remote.Lib.DataClasses;

namespace SYNEFEN.Remote.MSRA.Chat;

/// <summary>
/// The chat window's end of the session's pipe, served by the agent's ChatBridge. The bridge may
/// come later, never, or several times in turn, so the client keeps connecting for its lifetime.
/// Events are raised on the pipe's threads.
/// </summary>
public sealed class ChatPipeClientService : IDisposable
{
    private static readonly ILog log = LogManager.GetLogger("ChatPipeClient");

    /// <summary>Pause between a lost connection and the next attempt.</summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

    private readonly string sessionId;
    private readonly CancellationTokenSource cts = new CancellationTokenSource();
    private ChatPipeChannel channel;

    public ChatPipeClientService(string sessionId)
    {
        this.sessionId = sessionId;
    }

    public event Action<ChatMessage> MessageReceived;
    public event Action Connected;
    public event Action Disconnected;

    /// <summary>Runs until disposed: connect, serve the connection until it ends, connect again.</summary>
    public async Task StartAsync()
    {
        while (!cts.IsCancellationRequested)
        {
            var stream = new NamedPipeClientStream(".", ChatPipe.PipeName(sessionId), PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await stream.ConnectAsync(cts.Token);
                var connected = new ChatPipeChannel(stream, message => MessageReceived?.Invoke(message));
                channel = connected;
                log.Info(sessionId + ": Chat pipe connected");
                Connected?.Invoke();

                await connected.Completion;
                Interlocked.CompareExchange(ref channel, null, connected);
                connected.Dispose();
                log.Info(sessionId + ": Chat pipe disconnected");
                Disconnected?.Invoke();
            }
            catch (OperationCanceledException)
            {
                stream.Dispose();
                break;
            }
            catch (Exception e)
            {
                stream.Dispose();
                log.Debug($"{sessionId}: Chat pipe connect failed: {e.Message}");
            }

            try { await Task.Delay(RetryDelay, cts.Token); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Throws when no bridge is connected or the message could not be written.</summary>
    public void Send(ChatMessage message)
    {
        var current = channel ?? throw new InvalidOperationException("The chat is not connected.");
        if (!current.Send(message))
        {
            throw new IOException("The chat message could not be sent.");
        }
    }

    public void Dispose()
    {
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
        Interlocked.Exchange(ref channel, null)?.Dispose();
    }
}
