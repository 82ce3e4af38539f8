using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;

namespace SYNEFEN.Remote.SignalR.Client.Mcp;

/// <summary>
/// One tool as it is advertised in <c>tools/list</c>.
/// </summary>
public sealed class McpTool
{
    /// <summary>A JSON Schema for a tool that takes no arguments.</summary>
    public const string NoArgsSchema = "{\"type\":\"object\",\"properties\":{},\"additionalProperties\":false}";

    /// <summary>The tool name clients call.</summary>
    public string Name { get; }

    /// <summary>Sent verbatim in <c>tools/list</c>.</summary>
    public string Description { get; }

    /// <summary>A JSON Schema object, sent verbatim in <c>tools/list</c>.</summary>
    public string InputSchemaJson { get; }

    /// <summary>Whether the tool changes the remote PC's state.</summary>
    public bool Mutating { get; }

    /// <summary>
    /// Whether the tool's action cannot be undone. Drives the <c>destructiveHint</c> annotation,
    /// the same way <c>readOnlyHint</c> comes from <see cref="Mutating"/>.
    /// </summary>
    public bool Destructive { get; }

    /// <summary>Receives the validated <c>arguments</c> object; resolves to the answer.</summary>
    public Func<JsonObject, CancellationToken, Task<McpToolResult>> Handler { get; }

    /// <summary>
    /// Mutating and Destructive are independent; a destructive tool is expected to also be
    /// mutating, but nothing here enforces it.
    /// </summary>
    public McpTool(
        string name,
        string description,
        string inputSchemaJson,
        bool mutating,
        Func<JsonObject, CancellationToken, Task<McpToolResult>> handler,
        bool destructive = false)
    {
        Name = name;
        Description = description;
        InputSchemaJson = inputSchemaJson;
        Mutating = mutating;
        Destructive = destructive;
        // The handler gets arguments only after the enum check; other schema rules are not
        // validated before it runs.
        Handler = handler;
    }
}
