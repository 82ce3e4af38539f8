using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace SYNEFEN.Remote.SignalR.Client.Mcp;

/// <summary>
/// The agent's tunnel connection for a session that runs in mcp mode.
/// Frames travel here as single JSON strings.
/// </summary>
/// <remarks>
/// SignalR's automatic reconnect is enabled; after a reconnect the tunnel registers again.
/// </remarks>
public sealed class McpTunnel : IDisposable
{
    private static readonly ILog log = LogManager.GetLogger("McpTunnel");

    private readonly string sessionId;
    private readonly string mcpToken;
    private readonly McpServer server;
    private readonly CancellationTokenSource cts = new CancellationTokenSource();
    private HubConnection connection;
    private volatile bool disposed;

    /// <summary>
    /// Prepares the connection (does not dial). Incoming frames are handed to
    /// <paramref name="server"/>; its responses travel back over the same hub connection.
    /// </summary>
    public McpTunnel(string serverUrl, string sessionId, string mcpToken, McpServer server)
    {
        this.sessionId = sessionId;
        this.mcpToken = mcpToken;
        this.server = server;

        // The MCP token travels in the query string as well as in the register call.
        string url = serverUrl.TrimEnd('/') + "/tunnelhub"
            + $"?sessionId={Uri.EscapeDataString(sessionId)}&hostname={Uri.EscapeDataString(Environment.MachineName)}&clientType=mcp"
            + $"&mcpToken={Uri.EscapeDataString(mcpToken)}";

        connection = new HubConnectionBuilder()
            .WithUrl(url, options => options.AccessTokenProvider = () => Task.FromResult(sessionId))
            .WithAutomaticReconnect()
            .Build();

        connection.On<string>("McpFromRelay", OnFrameFromRelay);
        // Registering after reconnect is needed because the hub sees a new connection id.
        connection.Reconnected += OnReconnected;
    }

    /// <summary>
    /// Dials the hub and claims this session's MCP connection.
    /// </summary>
    /// <remarks>
    /// <c>RegisterMcpTunnel</c> is sent after every connection, the initial one and each reconnect.
    /// </remarks>
    public async Task StartAsync()
    {
        if (connection == null) { return; }

        log.Info(sessionId + ": MCP tunnel connecting");
        await connection.StartAsync(cts.Token).ConfigureAwait(false);
        // Registration is sent only after the dial succeeds; if it throws, the connection stays
        // open but unclaimed.
        await connection.SendAsync("RegisterMcpTunnel", sessionId, mcpToken, cts.Token).ConfigureAwait(false);
        log.Info(sessionId + ": MCP tunnel connected and registered");
    }

    private async Task OnReconnected(string connectionId)
    {
        // A new connection id needs registering again.
        try
        {
            if (connection != null && !disposed)
            {
                // No cancellation token here: cts may already be disposed when this fires during
                // shutdown.
                await connection.SendAsync("RegisterMcpTunnel", sessionId, mcpToken).ConfigureAwait(false);
                log.Info(sessionId + ": MCP tunnel re-registered after reconnect");
            }
        }
        catch (Exception ex)
        {
            log.Warn(sessionId + ": MCP tunnel re-register after reconnect failed", ex);
        }
    }

    /// <summary>
    /// Forwards one tool-call record to the relay. Fire-and-forget and exception-free:
    /// observability must never affect the tunnel.
    /// </summary>
    public void SendCallLog(string entryJson)
    {
        if (disposed || connection == null) { return; }
        // The send is not awaited, so its failures are discarded and records may arrive out of
        // order.
        try { _ = connection.SendAsync("McpCallLog", sessionId, entryJson, cts.Token); } catch { }
    }

    private async Task OnFrameFromRelay(string frame)
    {
        if (disposed) { return; }

        try
        {
            string response = await server.HandleFrameAsync(frame, cts.Token).ConfigureAwait(false);
            // Notifications yield null and get no reply; a dispose during handling drops the
            // response.
            if (response != null && connection != null && !disposed)
            {
                await connection.SendAsync("McpToRelay", sessionId, response, cts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            log.Warn(sessionId + ": MCP frame handling failed", ex);
        }
    }

    public void Dispose()
    {
        if (disposed) { return; }
        disposed = true;

        try { cts.Cancel(); } catch { }

        HubConnection c = connection;
        // Cleared first so handlers racing with dispose see no connection and skip sending.
        connection = null;
        if (c != null)
        {
            // Stopping runs in the background so Dispose does not block on the network.
            _ = Task.Run(async () =>
            {
                try { await c.StopAsync().ConfigureAwait(false); } catch { }
                try { await c.DisposeAsync().ConfigureAwait(false); } catch { }
            });
        }
        try { cts.Dispose(); } catch { }
        log.Info(sessionId + ": MCP tunnel disposed");
    }
}
