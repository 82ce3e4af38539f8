using System.Text;
using System.Text.Json.Nodes;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;

namespace SYNEFEN.Remote.SignalR.Client.Mcp;

/// <summary>
/// The tools an MCP client sees: one per tool id that the session's provider answers, named by
/// the id, each run through <see cref="ToolProvider.RunTool"/> and its chunks given back as text.
/// </summary>
internal static class McpToolCatalog
{
    private enum Os { All, Windows, Unix }

    private sealed record Entry(string Name, string ToolId, string Description, string[] Parameters, string[] Actions = null,
        Os On = Os.All, string FixedAction = null);

    private static readonly string[] Destroying = { "delete", "format", "kill", "logoff", "decline", "withdraw" };

    private static readonly Entry[] Entries =
    {
        new("inventory", "inventory", "Hardware and system overview of the remote computer.", Array.Empty<string>()),
        new("routes", "routes", "The IPv4 routing table.", Array.Empty<string>()),
        new("installed-software", "installed-software", "Installed programs and their versions.", Array.Empty<string>()),
        new("services", "services", "The system services and their state.", Array.Empty<string>()),
        new("users", "users", "Who is signed in.", Array.Empty<string>()),
        new("scheduled-tasks", "scheduled-tasks", "Scheduled tasks; action 'detail' shows one task.", new[] { "action", "name" }, new[] { "list", "detail" }),
        new("service-start", "service-start", "Starts a service.", new[] { "name" }),
        new("service-stop", "service-stop", "Stops a service.", new[] { "name" }),
        new("service-restart", "service-restart", "Restarts a service.", new[] { "name" }),
        new("file-read", "file-read", "Reads a text file; tail=true with a cursor follows a growing file.", new[] { "path", ToolAnswerCaps.ChunksParameter, "tail", "cursor" }),
        new("folder-download", "folder-download", "Zips a folder and gives a download link.", new[] { "path" }),
        new("clipboard-get", "clipboard-get", "Reads the clipboard text.", Array.Empty<string>()),
        new("file-copy", "file-copy", "Copies a file or folder into a folder.", new[] { "source", "dest", "newName" }),
        new("file-move", "file-move", "Moves a file or folder into a folder.", new[] { "source", "dest", "newName" }),
        new("file-delete", "file-delete", "Deletes a file or folder.", new[] { "path", "recycle" }),
        new("file-write", "file-write", "Writes text to a file.", new[] { "path", "content" }),
        new("file-download-url", "file-download-url", "Downloads a URL into a folder.", new[] { "url", "dest", "newName" }),
        new("chg_list", "change-log", "Lists the change log, newest first; page with the cursor.",
            new[] { "guid", "text", "from", "to", "actions", "results", "tools", "channels", "session", "cursor", "limit" }, FixedAction: "list"),
        new("chg_verify", "change-log", "Verifies the change log's hash chain.", Array.Empty<string>(), FixedAction: "verify"),
        new("chg_status", "change-log", "The change log's folder and state.", Array.Empty<string>(), FixedAction: "status"),
    };

    /// <summary>The tools for the provider of this platform.</summary>
    internal static List<McpTool> For(ToolProvider provider)
    {
        Os here = OperatingSystem.IsWindows() ? Os.Windows : Os.Unix;
        var tools = new List<McpTool>();
        foreach (Entry entry in Entries.Where(e => e.On == Os.All || e.On == here))
        {
            bool mutating = IsMutating(entry);
            bool destructive = mutating && (Destroying.Any(entry.ToolId.Contains)
                || (entry.Actions ?? Array.Empty<string>()).Any(a => Destroying.Any(a.Contains)));
            tools.Add(new McpTool(entry.Name, entry.Description, Schema(entry), mutating,
                (args, ct) => Task.Run(() => Render(provider.RunTool(entry.ToolId, Arguments(args, entry.FixedAction))), ct),
                destructive));
        }
        return tools;
    }

    private static bool IsMutating(Entry entry)
    {
        if (ToolAuditCatalog.PlanFor(entry.ToolId, new Dictionary<string, string>()) != null) return true;
        if (entry.ToolId == ToolAuditCatalog.ToolRegistry) return true;
        return AgentToolIds.WriteActions.TryGetValue(entry.ToolId, out var writes)
               && (entry.Actions ?? Array.Empty<string>()).Any(writes.Contains);
    }

    private static string Schema(Entry entry)
    {
        var properties = new JsonObject();
        foreach (string name in entry.Parameters)
        {
            var property = new JsonObject { ["type"] = "string" };
            if (name == "action" && entry.Actions != null)
                property["enum"] = new JsonArray(entry.Actions.Select(a => (JsonNode) a).ToArray());
            properties[name] = property;
        }
        return new JsonObject { ["type"] = "object", ["properties"] = properties, ["additionalProperties"] = false }.ToJsonString();
    }

    /// <summary>The arguments as RunTool takes them: strings as they are, anything else as its JSON text.</summary>
    internal static Dictionary<string, string> Arguments(JsonObject args, string fixedAction)
    {
        var p = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in args ?? new JsonObject())
        {
            if (value == null) continue;
            p[key] = value is JsonValue v && v.TryGetValue(out string text) ? text : value.ToJsonString();
        }
        if (fixedAction != null) p["action"] = fixedAction;
        return p;
    }

    /// <summary>The chunks as text: an error fails the call, a table becomes rows, pairs "key: value".</summary>
    internal static McpToolResult Render(List<AgentToolResultChunk> chunks)
    {
        var text = new StringBuilder();
        string cursor = null, header = null;
        foreach (var chunk in chunks)
        {
            if (!string.IsNullOrEmpty(chunk.Error)) return McpToolResult.Fail(chunk.Error);
            // A table split over chunks repeats its columns: they are written once.
            if (chunk.Columns.Count > 0 && string.Join(" | ", chunk.Columns) != header)
                text.AppendLine(header = string.Join(" | ", chunk.Columns));
            foreach (var row in chunk.Rows) text.AppendLine(string.Join(" | ", row));
            foreach (var pair in chunk.Pairs) text.Append(pair.Key).Append(": ").AppendLine(pair.Value);
            foreach (var line in chunk.Lines) text.AppendLine(line);
            cursor = chunk.Cursor ?? cursor;
        }
        if (cursor != null) text.Append("cursor: ").AppendLine(cursor);
        return McpToolResult.Ok(text.ToString());
    }

    /// <summary>One call-log line as it goes to the relay.</summary>
    internal static string CallLogEntry(string tool, string args, bool ok, long ms) =>
        new JsonObject { ["ts"] = DateTime.UtcNow.ToString("o"), ["tool"] = tool, ["args"] = args, ["ok"] = ok, ["ms"] = ms }.ToJsonString();
}
