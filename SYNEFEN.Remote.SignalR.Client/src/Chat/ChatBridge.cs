using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using SYNEFEN.Remote.Lib.Chat;
using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.Lib.Windows;

namespace SYNEFEN.Remote.SignalR.Client.Chat;

/// <summary>
/// The agent side of user chat (see the <c>SYNEFEN.Remote.Lib.Chat</c> map).
/// </summary>
/// <remarks>
/// It serves the session's pipe unconditionally: the window may connect later, never, or
/// several times in turn. One window per session: a connect replaces the previous one.
/// Messages agent → user that arrive while no window is connected wait in a queue.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class ChatBridge : IDisposable
{
    private static readonly ILog log = LogManager.GetLogger("ChatBridge");

    /// <summary>The retry backoff caps at this.</summary>
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(30);

    private readonly string sessionId;
    private readonly object gate = new object();
    private readonly CancellationTokenSource cts = new CancellationTokenSource();

    /// <summary>The one current window's channel; null while none is connected.</summary>
    private ChatPipeChannel channel;

    /// <summary>Agent messages waiting for a window to connect, oldest first.</summary>
    private readonly Queue<ChatMessage> pendingToUser = new Queue<ChatMessage>();

    private bool started;

    /// <summary>The user's message to the agent (arrives on the pipe's thread).</summary>
    public event Action<ChatMessage> MessageFromUser;

    public ChatBridge(string sessionId)
    {
        this.sessionId = sessionId;
    }

    /// <summary>
    /// Starts serving the pipe. Idempotent.
    /// </summary>
    public void Start()
    {
        lock (gate)
        {
            if (started) { return; }
            started = true;
        }
        // The loop runs for the bridge's lifetime; only Dispose ends it.
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        int failures = 0;
        while (!cts.IsCancellationRequested)
        {
            NamedPipeServerStream server = null;
            try
            {
                server = CreateServer();
                log.Debug(sessionId + ": Waiting for chat window to connect");
                await server.WaitForConnectionAsync(cts.Token);
                // Reset only after a window connects, so creation failures keep growing the
                // backoff.
                failures = 0;

                (ChatPipeChannel connected, int flushed) = Attach(server);
                // Cleared so the finally block does not dispose a stream the channel now owns.
                server = null;   // ownership moved into the channel
                log.Info(flushed == 0
                    ? sessionId + ": Chat window connected"
                    : $"{sessionId}: Chat window connected, {flushed} message(s) that waited for it sent");

                await connected.Completion;
                // Detach clears the current channel only if no newer window replaced it.
                Detach(connected);
                log.Info(sessionId + ": Chat window disconnected");
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Log once, then at debug, keep retrying on a backoff.
                failures++;
                if (failures == 1) { log.Warn(sessionId + ": The chat pipe could not be served, retrying", ex); }
                else { log.Debug($"{sessionId}: The chat pipe could not be served ({failures} times): {ex.Message}"); }

                // Backoff grows a second per failure: 1 s, 2 s, 3 s, capped at 30 s.
                TimeSpan delay = TimeSpan.FromSeconds(Math.Min(failures, MaxRetryDelay.TotalSeconds));
                try { await Task.Delay(delay, cts.Token); } catch (OperationCanceledException) { break; }
            }
            finally
            {
                server?.Dispose();
            }
            server = null;
        }
    }

    private NamedPipeServerStream CreateServer()
    {
        // Only the chat window's user may read and write: the console user when the agent runs as
        // SYSTEM (the window is started in that session), else the agent's own user; with no one
        // at the console the rule throws and the loop retries. SYSTEM keeps full control.
        using WindowsIdentity self = WindowsIdentity.GetCurrent();
        PipeSecurity security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(self.IsSystem ? ImpersonationHelper.ResolveSessionUserSid(null) : self.User,
            PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

        // One instance at a time: a second window can only connect after the first disconnects.
        return NamedPipeServerStreamAcl.Create(ChatPipe.PipeName(sessionId),
            PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            0, 0, security, HandleInheritability.None, 0);
    }

    private (ChatPipeChannel, int) Attach(Stream stream)
    {
        ChatPipeChannel connected = new ChatPipeChannel(stream, message => MessageFromUser?.Invoke(message));
        int flushed = 0;
        lock (gate)
        {
            channel = connected;
            // Peek before Dequeue: a message whose send fails stays at the head, keeping the order
            // for the next window.
            while (pendingToUser.Count > 0 && connected.Send(pendingToUser.Peek()))
            {
                pendingToUser.Dequeue();
                flushed++;
            }
        }
        return (connected, flushed);
    }

    private void Detach(ChatPipeChannel gone)
    {
        lock (gate)
        {
            if (ReferenceEquals(channel, gone)) { channel = null; }
        }
        gone.Dispose();
    }

    /// <summary>Agent → user. Without a connected window the message waits for the next one.</summary>
    public void SendToUser(ChatMessage message)
    {
        lock (gate)
        {
            // A failed send queues the message instead of dropping it; the queue has no size
            // limit.
            if (channel == null || !channel.Send(message))
            {
                pendingToUser.Enqueue(message);
            }
        }
    }

    public void Dispose()
    {
        // Cancel ends the accept loop, which then stops recreating the pipe.
        try { cts.Cancel(); } catch { }
        lock (gate)
        {
            channel?.Dispose();
            channel = null;
        }
    }
}
