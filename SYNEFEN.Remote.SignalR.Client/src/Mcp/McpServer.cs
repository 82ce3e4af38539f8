using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using SYNEFEN.Remote.Lib;

namespace SYNEFEN.Remote.SignalR.Client.Mcp;

/// <summary>
/// The JSON-RPC dispatcher: turns one inbound frame into zero or one response frame.
/// It has no transport: the hub calls it with frames that arrived through the tunnel,
/// and it decides nothing about them beyond the MCP method set.
/// </summary>
public sealed class McpServer
{
    /// <summary>MCP protocol version advertised in <c>initialize</c>.</summary>
    private const string ProtocolVersion = "2025-06-18";

    /// <summary>
    /// Shared by all sessions; each message carries the session id so interleaved sessions stay
    /// apart in one log.
    /// </summary>
    private static readonly ILog log = LogManager.GetLogger("McpServer");

    /// <summary>Argument names whose values never appear in the call log.</summary>
    private static readonly HashSet<string> SensitiveArgKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "password", "newPassword", "content", "data", "secret", "token", "pwd"
    };

    private readonly string sessionId;
    private readonly IReadOnlyDictionary<string, McpTool> tools;
    private readonly IReadOnlyDictionary<string, Dictionary<string, HashSet<string>>> enums;
    private readonly Action<string, string, bool, long> onToolCall;

    public McpServer(string sessionId, IEnumerable<McpTool> tools, Action<string, string, bool, long> onToolCall = null)
    {
        this.sessionId = sessionId;
        this.onToolCall = onToolCall;

        // Ordinal: tool names match exactly as sent, case included. A later tool with the same
        // name replaces the earlier one.
        Dictionary<string, McpTool> byName = new Dictionary<string, McpTool>(StringComparer.Ordinal);
        Dictionary<string, Dictionary<string, HashSet<string>>> enumsByName = new Dictionary<string, Dictionary<string, HashSet<string>>>(StringComparer.Ordinal);
        foreach (McpTool tool in tools)
        {
            byName[tool.Name] = tool;
            // Allowed values are parsed once here, so a malformed schema throws at construction,
            // not on the first call.
            enumsByName[tool.Name] = EnumsOf(tool.InputSchemaJson);
        }

        this.tools = byName;
        enums = enumsByName;
    }

    /// <summary>
    /// The allowed values of every top-level property of the schema that declares an <c>enum</c>
    /// (compared case-insensitively).
    /// </summary>
    internal static Dictionary<string, HashSet<string>> EnumsOf(string inputSchemaJson)
    {
        Dictionary<string, HashSet<string>> result = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Only top-level properties are read; enums nested deeper in the schema are not enforced
        // here.
        if (JsonNode.Parse(inputSchemaJson)?["properties"] is JsonObject properties)
        {
            foreach (KeyValuePair<string, JsonNode> property in properties)
            {
                if (property.Value?["enum"] is JsonArray values)
                {
                    HashSet<string> allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (JsonNode value in values)
                    {
                        // Non-string enum members (numbers, booleans, null) are skipped, so a
                        // property whose enum has only numbers gets an empty set and rejects every
                        // value.
                        if (value is JsonValue jsonValue && jsonValue.TryGetValue(out string text) && text != null)
                        {
                            allowed.Add(text);
                        }
                    }
                    // Assigned even when empty; an empty set then refuses any supplied value for
                    // that key.
                    result[property.Key] = allowed;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Checks the given arguments against their allowed values. Returns the complaint about the
    /// first one that is not allowed, or null when all are.
    /// </summary>
    internal static string CheckEnums(JsonObject args, Dictionary<string, HashSet<string>> restricted)
    {
        foreach (KeyValuePair<string, HashSet<string>> entry in restricted)
        {
            // An absent argument, or an explicit JSON null, is not checked; only present values
            // must be in the set.
            if (args.TryGetPropertyValue(entry.Key, out JsonNode node) && node != null)
            {
                // A number or object where a string is expected counts as not allowed, even if its
                // text would match.
                string text = node is JsonValue value && value.TryGetValue(out string s) ? s : null;
                if (text == null || !entry.Value.Contains(text))
                {
                    string got = node.ToJsonString();
                    // The rejected value is echoed back to the caller, so it is capped at 60
                    // characters to keep the complaint short.
                    if (got.Length > 60) { got = got.Substring(0, 60) + "…"; }
                    return $"'{entry.Key}' must be one of {string.Join(", ", entry.Value)}; got {got}.";
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Handles one frame. Returns the response frame to send back, or null when there is
    /// nothing to answer (notifications of unknown or failing methods get no error).
    /// </summary>
    public async Task<string> HandleFrameAsync(string frame, CancellationToken ct)
    {
        JsonNode parsed;
        try
        {
            parsed = JsonNode.Parse(frame);
        }
        catch (Exception ex)
        {
            // Per JSON-RPC, a parse error has no known id, so the id is null.
            return Error(null, -32700, "Parse error: " + ex.Message);
        }

        if (parsed is not JsonObject request)
        {
            return Error(null, -32600, "Invalid Request");
        }

        JsonNode idNode = request["id"];
        // An id of JSON null also reads as null here, so such a request is treated as a
        // notification.
        bool isNotification = idNode == null;   // no id: nowhere to send an answer
        // GetValue throws when "method" is not a string; that happens outside the try below and
        // escapes to the caller.
        string method = request["method"]?.GetValue<string>();
        if (method == null)
        {
            return isNotification ? null : Error(idNode, -32600, "Missing method");
        }

        try
        {
            // Notifications for "initialize", "ping" or "tools/list" still get a response with a
            // null id; only unknown or failing methods are suppressed.
            return method switch
            {
                "initialize" => Result(idNode, Initialize()),
                "notifications/initialized" => null,
                "notifications/cancelled" => null,
                "ping" => Result(idNode, new JsonObject()),
                "tools/list" => Result(idNode, ToolsList()),
                "tools/call" => FittedResult(idNode, await ToolsCall(request["params"] as JsonObject, idNode, ct).ConfigureAwait(false)),
                _ => isNotification ? null : Error(idNode, -32601, "Method not found: " + method)
            };
        }
        catch (Exception ex)
        {
            // The exception message goes into the error response, so the full exception is logged
            // only here.
            log.Warn(sessionId + ": MCP method '" + method + "' failed", ex);
            return isNotification ? null : Error(idNode, -32603, ex.Message);
        }
    }

    private JsonObject Initialize()
    {
        return new JsonObject
        {
            ["protocolVersion"] = ProtocolVersion,
            ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
            ["serverInfo"] = new JsonObject { ["name"] = "synefen-remote-agent", ["version"] = "1.0.0" }
        };
    }

    private JsonObject ToolsList()
    {
        JsonArray list = new JsonArray();
        foreach (McpTool tool in tools.Values)
        {
            list.Add(new JsonObject
            {
                ["name"] = tool.Name,
                ["description"] = tool.Description,
                ["inputSchema"] = JsonNode.Parse(tool.InputSchemaJson),
                // What the client-side confirmation dialogs build on (MCP 2025-06-18):
                // readOnlyHint = false marks tools that change the remote PC;
                // destructiveHint = true marks the ones that cannot be undone.
                ["annotations"] = new JsonObject { ["readOnlyHint"] = !tool.Mutating, ["destructiveHint"] = tool.Destructive }
            });
        }
        return new JsonObject { ["tools"] = list };
    }

    private async Task<McpToolResult> ToolsCall(JsonObject p, JsonNode idNode, CancellationToken ct)
    {
        string name = p?["name"]?.GetValue<string>();
        if (name == null || !tools.TryGetValue(name, out McpTool tool))
        {
            return McpToolResult.Fail("Unknown tool: " + (name ?? "(null)"));
        }

        // Missing or non-object "arguments" is treated as no arguments, so no-argument tools can
        // be called without it.
        JsonObject args = p?["arguments"] as JsonObject ?? new JsonObject();

        // The whole call runs under the call's correlation id.
        Stopwatch sw = Stopwatch.StartNew();
        McpToolResult result;
        try
        {
            // Enum check runs before the handler; a rejected value never reaches the tool but is
            // still timed and logged like a call.
            string enumError = CheckEnums(args, enums[name]);
            // The context is disposed before the catch blocks run, so denials and failures are
            // handled outside the correlation scope.
            using (Audit.ToolCallContext.Enter("mcp", RequestIdOf(idNode), name))
            {
                result = enumError != null
                    ? McpToolResult.Fail(name + ": " + enumError)
                    : await tool.Handler(args, ct).ConfigureAwait(false);
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // Denial: pass its reason on.
            result = McpToolResult.Fail(Audit.AuditedAnswer.Text(ex, ex.Message));
        }
        catch (Exception ex)
        {
            log.Warn(sessionId + ": MCP tool '" + name + "' threw", ex);
            result = McpToolResult.Fail(Audit.AuditedAnswer.Text(ex, "Tool '" + name + "' failed: " + ex.Message));
        }
        // Elapsed time includes the enum check and error formatting, not just the handler.
        sw.Stop();

        // The per-call "call log": arguments go out summarized, with secrets redacted.
        // Observability must never turn a successful call into an error: any failure here is swallowed.
        try { onToolCall?.Invoke(name, ArgsSummary(args), !result.IsError, sw.ElapsedMilliseconds); } catch { }

        return result;
    }

    /// <summary>
    /// Wraps a response, adjusting an oversized tool answer to the MCP message budget.
    /// </summary>
    /// <remarks>
    /// Elements that would not fit are cut off at their end and marked. At worst the answer is
    /// replaced by a short error text: the caller <strong>must</strong> get some response to its
    /// request. The check measures the actual serialized message — not the individual elements:
    /// "everything byte-exact inside can still be too large as a whole".
    /// </remarks>
    internal static string FittedResult(JsonNode id, McpToolResult result)
    {
        string frame = Result(id, ToolContent(result));
        int size = MessageBudget.Measure(frame);
        int rounds = 0;
        // HardLimitBytes is the budget; 8 rounds bound the loop when the cut element is not what
        // keeps the frame large.
        while (size > MessageBudget.HardLimitBytes && rounds < 8)
        {
            rounds++;
            // cut the LONGEST element — usually the cause (content/full transcript)
            int longest = -1;
            for (int i = 0; i < result.Text.Count; i++)
            {
                if (longest < 0 || result.Text[i].Length > result.Text[longest].Length) { longest = i; }
            }
            // Nothing left to cut: stop and let the size check below fall back to the error text.
            if (longest < 0 || result.Text[longest].Length == 0) { break; }

            string text = result.Text[longest];
            // roughly: the excess (measured incl. envelope) is removed from this element,
            // plus a safety margin for the remarker and possible surrogates
            int shrunkTo = (int)((long)text.Length * 905216 / size);
            // Clamped below the current length so each round shrinks the element; SafeCut keeps
            // the cut off a split character.
            shrunkTo = MessageBudget.SafeCut(text, Math.Max(0, Math.Min(shrunkTo, text.Length - 1)));
            // The result's list is modified in place, so the caller's result holds the cut texts
            // afterwards.
            result.Text[longest] = text.Substring(0, shrunkTo) + "\n… [truncated: the answer was too large to send]";
            frame = Result(id, ToolContent(result));
            size = MessageBudget.Measure(frame);
        }

        // Still too large after the rounds: answer with a short error instead, so the request is
        // never left unanswered.
        return size <= MessageBudget.HardLimitBytes
            ? frame
            : Result(id, ToolContent(McpToolResult.Fail(MessageBudget.TooLargeMessage(size))));
    }

    /// <summary>The id on the wire to a correlation id (capped at 64 characters).</summary>
    internal static string RequestIdOf(JsonNode id)
    {
        if (id is JsonValue value)
        {
            // Numeric ids use their JSON text, e.g. 42 becomes "42".
            string text = value.TryGetValue(out string s) ? s : value.ToJsonString();
            // An empty id gives no correlation id rather than an empty one.
            if (string.IsNullOrEmpty(text) || text == "null") { return null; }
            return text.Length <= 64 ? text : text.Substring(0, 64);
        }
        return null;
    }

    private static JsonObject ToolContent(McpToolResult r)
    {
        JsonArray content = new JsonArray();
        foreach (string t in r.Text)
        {
            content.Add(new JsonObject { ["type"] = "text", ["text"] = t });
        }
        return new JsonObject { ["content"] = content, ["isError"] = r.IsError };
    }

    private static string Result(JsonNode id, JsonObject result)
    {
        return new JsonObject { ["jsonrpc"] = "2.0", ["id"] = CloneNode(id), ["result"] = result }.ToJsonString();
    }

    private static string Error(JsonNode id, int code, string message)
    {
        return new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = CloneNode(id),
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message }
        }.ToJsonString();
    }

    /// <summary>A node belongs to one parent; reusing one inside a new tree throws, so clone it.</summary>
    private static JsonNode CloneNode(JsonNode n)
    {
        // Round-trips through text, so the copy has no parent and can be attached to the new
        // response.
        return n == null ? null : JsonNode.Parse(n.ToJsonString());
    }

    /// <summary>
    /// The arguments as they go into the call log: secret-named values redacted, URLs and free
    /// text masked, capped at 200 characters.
    /// </summary>
    internal static string ArgsSummary(JsonObject args)
    {
        JsonObject summary = new JsonObject();
        foreach (KeyValuePair<string, JsonNode> entry in args)
        {
            // Redacted by name before any value check, so a secret in a nested object under such a
            // key is hidden too.
            if (entry.Key != null && (SensitiveArgKeys.Contains(entry.Key) || LogRedaction.IsSecretName(entry.Key)))
            {
                summary[entry.Key] = "[redacted]";
                continue;
            }

            if (entry.Value is JsonValue value && value.TryGetValue(out string text) && text != null)
            {
                string safeUrl = LogRedaction.SafeUrl(text);
                // A string that SafeUrl changed is treated as a URL; all other strings are masked
                // as free text.
                summary[entry.Key] = safeUrl != text ? safeUrl : LogRedaction.MaskFreeText(text);
            }
            else
            {
                // Non-string values (numbers, objects, arrays) go in as they are; secrets nested
                // under a non-secret key are not redacted here.
                summary[entry.Key] = CloneNode(entry.Value);
            }
        }

        string json = summary.ToJsonString();
        // The cap can cut through JSON syntax; the summary is for reading, not for parsing.
        return json.Length <= 200 ? json : json.Substring(0, 200) + "…";
    }
}
