// Part of the stand-in for the SYNEFEN Remote server (not in this tree): the agent's two hubs.
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace SYNEFEN.Remote.Stubs;

/// <summary>The hub an agent joins with its session id; its answers are kept for the HTTP side.</summary>
public sealed class AgentHub(Sessions sessions) : Hub
{
    private string SessionId => Context.GetHttpContext()?.Request.Query["sessionId"].ToString() ?? string.Empty;

    public override Task OnConnectedAsync()
    {
        sessions.Get(SessionId).AgentConnection = Context.ConnectionId;
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        var state = sessions.Get(SessionId);
        if (state.AgentConnection == Context.ConnectionId) state.AgentConnection = null;
        return Task.CompletedTask;
    }

    public void ToolResult(string requestId, JsonElement chunk)
    {
        if (!sessions.Get(SessionId).Tools.TryGetValue(requestId, out var call)) return;
        lock (call.Chunks) call.Chunks.Add(chunk.Clone());
        if (chunk.TryGetProperty("isLast", out var last) && last.GetBoolean()) call.Done.TrySetResult();
    }

    public void MessageToSupporter(string sessionId, string text) => sessions.Get(sessionId).SupporterMessages.Enqueue(text);

    public void TerminalOutput(string sessionId, string text)
    {
        var state = sessions.Get(sessionId);
        lock (state.TerminalOutput) state.TerminalOutput.Append(text);
    }

    public void TerminalEnded(string sessionId, int exitCode) => sessions.Get(sessionId).TerminalExit = exitCode;

    public void ChatFromUser(string sessionId, JsonElement message) => sessions.Get(sessionId).ChatFromUser.Enqueue(message.Clone());

    public void Monitors(string sessionId, JsonElement monitors) => sessions.Get(sessionId).Monitors?.TrySetResult(monitors.Clone());

    public void ExecuteResult(string sessionId, bool succeeded) => sessions.Get(sessionId).Executed?.TrySetResult(succeeded);
}

/// <summary>The hub of the MCP tunnel: frames relayed between an MCP client and the agent.</summary>
public sealed class TunnelHub(Sessions sessions) : Hub
{
    public void RegisterMcpTunnel(string sessionId, string mcpToken)
    {
        var state = sessions.Get(sessionId);
        // A tunnel with a stale or unknown token is not served.
        if (state.McpToken != null && state.McpToken == mcpToken) state.TunnelConnection = Context.ConnectionId;
    }

    public void McpToRelay(string sessionId, string frame)
    {
        using var doc = JsonDocument.Parse(frame);
        if (doc.RootElement.TryGetProperty("id", out var id)
            && sessions.Get(sessionId).McpPending.TryRemove(id.GetRawText(), out var pending))
            pending.TrySetResult(frame);
    }

    public void McpCallLog(string sessionId, string entryJson) => sessions.Get(sessionId).CallLog.Enqueue(entryJson);

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        string sessionId = Context.GetHttpContext()?.Request.Query["sessionId"].ToString() ?? string.Empty;
        var state = sessions.Get(sessionId);
        if (state.TunnelConnection == Context.ConnectionId) state.TunnelConnection = null;
        return Task.CompletedTask;
    }
}
