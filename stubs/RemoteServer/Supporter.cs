// Part of the stand-in for the SYNEFEN Remote server (not in this tree): the plain HTTP side through
// which a person or a test plays the supporter's console and the MCP client.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

namespace SYNEFEN.Remote.Stubs;

public static class Supporter
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

    public static void MapSupporter(this WebApplication app)
    {
        var s = app.MapGroup("/sessions/{id}");

        s.MapGet("/", (string id, Sessions sessions) =>
        {
            var state = sessions.Get(id);
            return Results.Json(new { agentConnected = state.AgentConnection != null, tunnelConnected = state.TunnelConnection != null, mcpShared = state.McpToken != null });
        });

        s.MapPost("/setup", (string id, JsonElement setup, Sessions sessions, IHubContext<AgentHub> hub) =>
            ToAgent(sessions, hub, id, "Setup", setup));

        s.MapPost("/tools/{toolId}", async (string id, string toolId, HttpRequest request, Sessions sessions, IHubContext<AgentHub> hub) =>
        {
            var state = sessions.Get(id);
            if (state.AgentConnection == null) return Results.Problem("The session's agent is not connected.", statusCode: 503);
            var parameters = request.HasJsonContentType()
                ? await request.ReadFromJsonAsync<Dictionary<string, string>>() ?? new()
                : new Dictionary<string, string>();
            string requestId = Guid.NewGuid().ToString("N");
            var call = state.Tools[requestId] = new ToolCall();
            await hub.Clients.Client(state.AgentConnection).SendAsync("RunTool", requestId, toolId, parameters);
            bool done = await Task.WhenAny(call.Done.Task, Task.Delay(Wait)) == call.Done.Task;
            state.Tools.TryRemove(requestId, out _);
            lock (call.Chunks)
                return done ? Results.Json(call.Chunks) : Results.Problem("The agent did not finish the call in time.", statusCode: 504);
        });

        s.MapPost("/mcp-share/start", (string id, Sessions sessions, IHubContext<AgentHub> hub) => Share(sessions, hub, id, "McpShareStart"));
        s.MapPost("/mcp-share/remint", (string id, Sessions sessions, IHubContext<AgentHub> hub) => Share(sessions, hub, id, "McpShareRemint"));
        s.MapPost("/mcp-share/stop", async (string id, Sessions sessions, IHubContext<AgentHub> hub) =>
        {
            sessions.Get(id).McpToken = null;
            sessions.Get(id).TunnelConnection = null;
            return await ToAgent(sessions, hub, id, "McpShareStop");
        });

        s.MapGet("/call-log", (string id, Sessions sessions) => Results.Json(sessions.Get(id).CallLog.ToArray()));
        s.MapGet("/messages", (string id, Sessions sessions) => Results.Json(sessions.Get(id).SupporterMessages.ToArray()));

        s.MapPost("/terminal/start", (string id, TerminalStart start, Sessions sessions, IHubContext<AgentHub> hub) =>
        {
            var state = sessions.Get(id);
            lock (state.TerminalOutput) state.TerminalOutput.Clear();
            state.TerminalExit = null;
            return ToAgent(sessions, hub, id, "TerminalStart", start.Shell ?? string.Empty, start.RunAs ?? string.Empty, start.Cols ?? 80, start.Rows ?? 24);
        });
        s.MapPost("/terminal/input", async (string id, HttpRequest request, Sessions sessions, IHubContext<AgentHub> hub) =>
            await ToAgent(sessions, hub, id, "TerminalInput", await new StreamReader(request.Body).ReadToEndAsync()));
        s.MapPost("/terminal/resize", (string id, TerminalStart size, Sessions sessions, IHubContext<AgentHub> hub) =>
            ToAgent(sessions, hub, id, "TerminalResize", size.Cols ?? 80, size.Rows ?? 24));
        s.MapPost("/terminal/end", (string id, Sessions sessions, IHubContext<AgentHub> hub) => ToAgent(sessions, hub, id, "TerminalEnd"));
        s.MapGet("/terminal", (string id, Sessions sessions) =>
        {
            var state = sessions.Get(id);
            lock (state.TerminalOutput) return Results.Json(new { output = state.TerminalOutput.ToString(), exitCode = state.TerminalExit });
        });

        s.MapPost("/chat", (string id, JsonElement message, Sessions sessions, IHubContext<AgentHub> hub) => ToAgent(sessions, hub, id, "ChatToUser", message));
        s.MapGet("/chat", (string id, Sessions sessions) => Results.Json(sessions.Get(id).ChatFromUser.ToArray()));

        s.MapPost("/end", (string id, Sessions sessions, IHubContext<AgentHub> hub) => ToAgent(sessions, hub, id, "EndSession"));

        s.MapGet("/monitors", (string id, Sessions sessions, IHubContext<AgentHub> hub) =>
            Answer(sessions.Get(id).Monitors = new(TaskCreationOptions.RunContinuationsAsynchronously), ToAgent(sessions, hub, id, "GetMonitors")));
        s.MapPost("/temp-user", (string id, AgentCall call, Sessions sessions, IHubContext<AgentHub> hub) =>
            ToAgent(sessions, hub, id, "CreateLocalTempUser", call.Username, call.Password, call.Admin ?? false));
        s.MapPost("/execute", (string id, AgentCall call, Sessions sessions, IHubContext<AgentHub> hub) =>
            Answer(sessions.Get(id).Executed = new(TaskCreationOptions.RunContinuationsAsynchronously), ToAgent(sessions, hub, id, "Execute", call.Command)));
        s.MapPost("/open-file-location", (string id, AgentCall call, Sessions sessions, IHubContext<AgentHub> hub) =>
            ToAgent(sessions, hub, id, "OpenFileLocation", call.Path));

        // The MCP client's side of the tunnel: a JSON-RPC frame in, the agent's answer out.
        app.MapPost("/mcp/{id}", async (string id, HttpRequest request, Sessions sessions, IHubContext<TunnelHub> tunnel) =>
        {
            var state = sessions.Get(id);
            if (state.McpToken == null || request.Headers.Authorization.ToString() != "Bearer " + state.McpToken)
                return Results.Unauthorized();
            if (state.TunnelConnection == null) return Results.Problem("The session's MCP tunnel is not connected.", statusCode: 503);
            string frame = await new StreamReader(request.Body).ReadToEndAsync();
            JsonObject? message = null;
            try { message = JsonNode.Parse(frame) as JsonObject; } catch (JsonException) { }
            if (message != null && message.ContainsKey("method") && !message.ContainsKey("id"))
            {
                // A notification gets no answer.
                await tunnel.Clients.Client(state.TunnelConnection).SendAsync("McpFromRelay", frame);
                return Results.Accepted();
            }
            // A frame without a usable id is answered with id null, as its error reply says.
            return await Relay(state, tunnel, frame, message?["id"]?.ToJsonString() ?? "null");
        });
    }

    private static async Task<IResult> Relay(SessionState state, IHubContext<TunnelHub> tunnel, string frame, string key)
    {
        var pending = state.McpPending[key] = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        await tunnel.Clients.Client(state.TunnelConnection!).SendAsync("McpFromRelay", frame);
        if (await Task.WhenAny(pending.Task, Task.Delay(Wait)) != pending.Task)
        {
            state.McpPending.TryRemove(key, out _);
            return Results.Problem("The agent did not answer in time.", statusCode: 504);
        }
        return Results.Text(pending.Task.Result, "application/json");
    }

    /// <summary>What the agent sends back for a call, once the call has reached it.</summary>
    private static async Task<IResult> Answer<T>(TaskCompletionSource<T> answer, Task<IResult> call)
    {
        var sent = await call;
        if (sent is IStatusCodeHttpResult { StatusCode: 503 }) return sent;
        return await Task.WhenAny(answer.Task, Task.Delay(Wait)) == answer.Task
            ? Results.Json(answer.Task.Result)
            : Results.Problem("The agent did not answer in time.", statusCode: 504);
    }

    private static async Task<IResult> Share(Sessions sessions, IHubContext<AgentHub> hub, string id, string method)
    {
        var state = sessions.Get(id);
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // A new token voids the tunnel registered under the old one until it registers again.
        state.McpToken = token;
        state.TunnelConnection = null;
        var sent = await ToAgent(sessions, hub, id, method, token);
        return sent is IStatusCodeHttpResult { StatusCode: 503 } ? sent : Results.Json(new { token, url = "/mcp/" + id });
    }

    private static async Task<IResult> ToAgent(Sessions sessions, IHubContext<AgentHub> hub, string id, string method, params object[] args)
    {
        string? connection = sessions.Get(id).AgentConnection;
        if (connection == null) return Results.Problem("The session's agent is not connected.", statusCode: 503);
        await hub.Clients.Client(connection).SendCoreAsync(method, args);
        return Results.Ok();
    }

    public sealed record TerminalStart(string? Shell, string? RunAs, int? Cols, int? Rows);

    public sealed record AgentCall(string? Username, string? Password, bool? Admin, string? Command, string? Path);
}
