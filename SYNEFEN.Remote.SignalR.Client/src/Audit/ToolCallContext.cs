using System;
using System.Threading;

namespace SYNEFEN.Remote.SignalR.Client.Audit;

/// <summary>
/// Where the running tool call came from: the channel ("console" or "mcp"), the request id and
/// the MCP tool name. Ambient per call, so it flows across awaits and into Task.Run.
/// </summary>
internal static class ToolCallContext
{
    private sealed record Frame(string Channel, string RequestId, string McpTool);

    private static readonly AsyncLocal<Frame> current = new();

    public static string Channel => current.Value?.Channel;
    public static string RequestId => current.Value?.RequestId;
    public static string McpTool => current.Value?.McpTool;

    /// <summary>Sets the context for a call; disposing restores what was there before.</summary>
    public static IDisposable Enter(string channel, string requestId, string mcpTool)
    {
        var previous = current.Value;
        current.Value = new Frame(channel, requestId, mcpTool);
        return new Restore(previous);
    }

    private sealed class Restore(Frame previous) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) current.Value = previous;
        }
    }
}

/// <summary>The answer text of a failed or denied call, with the change log's unavailable line where the call went unrecorded.</summary>
internal static class AuditedAnswer
{
    public static string Text(Exception ex, string text)
    {
        ToolAuditFlow.ReadMark(ex, out _, out var unavailable);
        return unavailable == null ? text : ChangeLogPolicy.WithUnavailable(text, unavailable);
    }
}

/// <summary>The texts of the change-log tool's actions.</summary>
internal static class ChangeLogActions
{
    /// <summary>The error for an action that is not list, verify or status; quotes it as sent.</summary>
    internal static string UnknownToolAction(string rawAction)
        => string.IsNullOrWhiteSpace(rawAction)
            ? "No action was given: use list, verify or status."
            : "Unknown action '" + rawAction + "': use list, verify or status.";
}
