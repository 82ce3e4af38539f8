using System.Text.Json.Nodes;
using SYNEFEN.Remote.SignalR.Client.Audit;
using SYNEFEN.Remote.SignalR.Client.Mcp;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;
using Xunit;

namespace SYNEFEN.Tests.Mcp;

/// <summary>The MCP dispatcher, frame in and frame out, with tools that use the audit context.</summary>
public class McpServerTests
{
    /// <summary>
    /// The enum is matched without regard to case: "FAST" passes below and "turbo" is rejected.
    /// </summary>
    private const string ModeSchema = "{\"type\":\"object\",\"properties\":{\"mode\":{\"type\":\"string\",\"enum\":[\"fast\",\"slow\"]}}}";

    /// <summary>
    /// Filled by the server's completion callback, one entry per tool call in call order.
    /// </summary>
    private readonly List<(string Name, string Args, bool Ok)> calls = new();

    private McpServer Server() => new("s1", new[]
    {
        new McpTool("echo", "Echoes the call context.", ModeSchema, false, async (args, ct) =>
        {
            // The yield makes the tool resume after an await, so the call context must flow across
            // it.
            await Task.Yield();
            return McpToolResult.Ok(ToolCallContext.Channel + "/" + ToolCallContext.RequestId + "/" + ToolCallContext.McpTool);
        }),
        new McpTool("wipe", "Denied while view-only.", McpTool.NoArgsSchema, true,
            (args, ct) => throw ToolAuditFlow.DeniedException(ChangeLogWriteResult.Failed("the disk is full")), destructive: true),
        new McpTool("big", "A 3 MB answer.", McpTool.NoArgsSchema, false,
            (args, ct) => Task.FromResult(McpToolResult.Ok(new string('x', 3 * 1024 * 1024)))),
    }, (name, args, ok, ms) => calls.Add((name, args, ok)));

    private static JsonNode Send(McpServer server, string frame)
        => JsonNode.Parse(server.HandleFrameAsync(frame, CancellationToken.None).GetAwaiter().GetResult()!)!;

    private static JsonNode Call(McpServer server, object id, string tool, string args = "{}")
        => Send(server, "{\"jsonrpc\":\"2.0\",\"id\":" + System.Text.Json.JsonSerializer.Serialize(id)
            + ",\"method\":\"tools/call\",\"params\":{\"name\":\"" + tool + "\",\"arguments\":" + args + "}}")["result"]!;

    [Fact]
    public void AnswersTheProtocolMethods()
    {
        var server = Server();
        // initialize answers with this protocol version string.
        Assert.Equal("2025-06-18", (string)Send(server, "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\"}")["result"]!["protocolVersion"]!);
        // ping answers with an empty object.
        Assert.Empty(Send(server, "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"ping\"}")["result"]!.AsObject());
        var tools = Send(server, "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/list\"}")["result"]!["tools"]!.AsArray();
        var echo = tools.Single(t => (string)t!["name"]! == "echo")!["annotations"]!;
        var wipe = tools.Single(t => (string)t!["name"]! == "wipe")!["annotations"]!;
        // readOnlyHint is the inverse of the fourth constructor argument. destructiveHint comes
        // from the named destructive argument.
        Assert.Equal((true, false), ((bool)echo["readOnlyHint"]!, (bool)echo["destructiveHint"]!));
        Assert.Equal((false, true), ((bool)wipe["readOnlyHint"]!, (bool)wipe["destructiveHint"]!));
        // JSON-RPC codes: -32700 for a frame that does not parse, -32601 for an unknown method.
        Assert.Equal(-32700, (int)Send(server, "not json")["error"]!["code"]!);
        Assert.Equal(-32601, (int)Send(server, "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"nope\"}")["error"]!["code"]!);
    }

    [Fact]
    public void ToolCallsRunInTheirContextAndFailAsAnswers()
    {
        var server = Server();
        var ok = Call(server, "r3", "echo", "{\"mode\":\"FAST\"}");
        Assert.Equal((false, "mcp/r3/echo"), ((bool)ok["isError"]!, (string)ok["content"]![0]!["text"]!));
        // The context is cleared once the call returns.
        Assert.Null(ToolCallContext.Channel);

        var rejected = Call(server, 5, "echo", "{\"mode\":\"turbo\"}");
        Assert.True((bool)rejected["isError"]!);
        Assert.Contains("'mode' must be one of", (string)rejected["content"]![0]!["text"]!);

        var denied = Call(server, 6, "wipe");
        Assert.True((bool)denied["isError"]!);
        var text = (string)denied["content"]![0]!["text"]!;
        Assert.StartsWith("The session is view-only or paused", text);
        Assert.Contains(ChangeLogPolicy.UnavailableMarker + " the disk is full", text);

        // A call rejected by schema checks is still recorded, as failed.
        Assert.Equal(new[] { ("echo", true), ("echo", false), ("wipe", false) }, calls.Select(c => (c.Name, c.Ok)));
    }

    [Fact]
    public void AnOversizedAnswerIsCutUnderTheBudget()
    {
        var frame = Server().HandleFrameAsync("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"tools/call\",\"params\":{\"name\":\"big\"}}", CancellationToken.None).GetAwaiter().GetResult()!;
        // The 3 MB answer must be cut so the whole UTF-8 frame is at most 921,600 bytes, and still
        // above 800,000.
        Assert.InRange(System.Text.Encoding.UTF8.GetByteCount(frame), 800_000, 921_600);
        var text = (string)JsonNode.Parse(frame)!["result"]!["content"]![0]!["text"]!;
        Assert.EndsWith("[truncated: the answer was too large to send]", text);
    }

    [Fact]
    public void TheToolListHoldsWhatTheSessionsProviderAnswers()
    {
        var unix = McpToolCatalog.For(new UnixToolProvider("s-u")).Select(t => t.Name).ToList();
        var windows = McpToolCatalog.For(new WindowsToolProvider("s-w")).Select(t => t.Name).ToList();
        string[] unixOnly = { "installed-software", "services", "users", "service-start", "service-stop", "service-restart" };
        // Intersect keeps unixOnly's order, so equality means every Unix-only tool is listed.
        Assert.Equal(unixOnly, unixOnly.Intersect(unix));
        Assert.Empty(unixOnly.Intersect(windows));
        Assert.Contains("local-users", windows);
        Assert.DoesNotContain("local-users", unix);
    }
}
