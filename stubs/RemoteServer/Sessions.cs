// Part of the stand-in for the SYNEFEN Remote server (not in this tree): what it keeps per session.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace SYNEFEN.Remote.Stubs;

/// <summary>One session as the stand-in sees it: the agent's and the tunnel's connections, and what they sent.</summary>
public sealed class SessionState
{
    public string? AgentConnection;
    public string? TunnelConnection;
    public string? McpToken;
    public readonly ConcurrentDictionary<string, ToolCall> Tools = new();
    public readonly ConcurrentDictionary<string, TaskCompletionSource<string>> McpPending = new();
    public readonly ConcurrentQueue<string> CallLog = new();
    public readonly ConcurrentQueue<string> SupporterMessages = new();
    public readonly ConcurrentQueue<JsonElement> ChatFromUser = new();
    public readonly StringBuilder TerminalOutput = new();
    public int? TerminalExit;
    public TaskCompletionSource<JsonElement>? Monitors;
    public TaskCompletionSource<bool>? Executed;
}

/// <summary>The chunks of one tool call, complete once the chunk marked last arrives.</summary>
public sealed class ToolCall
{
    public readonly List<JsonElement> Chunks = new();
    public readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public sealed class Sessions
{
    private readonly ConcurrentDictionary<string, SessionState> sessions = new(StringComparer.OrdinalIgnoreCase);

    public SessionState Get(string sessionId) => sessions.GetOrAdd(sessionId, _ => new SessionState());
}
