using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.SignalR.Client;
using SYNEFEN.Tests.Chat;
using Xunit;

namespace SYNEFEN.Tests.Agent;

/// <summary>
/// The agent joined to the stand-in server as the program joins it, driven from the supporter's
/// HTTP side: tool calls, session setup, the server's other calls, the MCP share and the terminal.
/// </summary>
[Collection(RemoteServerCollection.Name)]
public class AgentTests(RemoteServerFixture server)
{
    /// <summary>
    /// The 90-second timeout sits well above the 20-second polling window of EventuallyAsync.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(90) };

    /// <summary>
    /// Connects an agent for the session at the given access level. Callers hold it with await
    /// using, so the connection ends with the test.
    /// </summary>
    private async Task<SignalRClient> ConnectAsync(string sessionId, AccessLevel level = AccessLevel.fullAccess)
    {
        var agent = new SignalRClient(sessionId, server.BaseUrl, level);
        await agent.StartAsync();
        return agent;
    }

    /// <summary>
    /// A non-success status throws. An empty body gives a default JsonElement. Clone detaches the
    /// result from the parsed document, so it stays readable after the document is gone.
    /// </summary>
    private async Task<JsonElement> PostAsync(string path, object body = null)
    {
        var response = await http.PostAsync(server.BaseUrl + path, body == null ? null : JsonContent.Create(body));
        response.EnsureSuccessStatusCode();
        string text = await response.Content.ReadAsStringAsync();
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// Reads at least once, then every 200 ms for up to 20 s. It returns the last value even when
    /// it is not done, so the caller's assert reports the failure.
    /// </summary>
    private static async Task<T> EventuallyAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        T value;
        while (!done(value = await read()) && DateTime.UtcNow < deadline) await Task.Delay(200);
        return value;
    }

    [Fact]
    public async Task ProgramAgentCommandServesToolCallsUntilTheServerEndsTheSession()
    {
        // Runs the built program as its own process with the "agent" verb, as it runs outside
        // tests. Its logs go to the temp folder.
        string dir = Directory.CreateTempSubdirectory("synefen-agent").FullName;
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { typeof(SYNEFEN.Remote.Desktop.Program).Assembly.Location, "agent", "--SessionId", "prog-1", "--LogLocation", dir })
            start.ArgumentList.Add(arg);
        using var agent = Process.Start(start)!;

        // The process connects in its own time, so wait until the server reports the agent
        // connected.
        var status = await EventuallyAsync(() => http.GetFromJsonAsync<JsonElement>(server.BaseUrl + "/sessions/prog-1"),
            s => s.GetProperty("agentConnected").GetBoolean());
        Assert.True(status.GetProperty("agentConnected").GetBoolean());

        // A tool answer is a list of chunks. Only the last one carries isLast.
        var chunks = await PostAsync("/sessions/prog-1/tools/routes");
        Assert.Equal("Destination", chunks[0].GetProperty("columns")[0].GetString());
        Assert.True(chunks[chunks.GetArrayLength() - 1].GetProperty("isLast").GetBoolean());

        // Ending the session from the server must make the process exit by itself with code 0
        // within 20 s.
        await PostAsync("/sessions/prog-1/end");
        Assert.True(agent.WaitForExit(20_000));
        Assert.Equal(0, agent.ExitCode);
    }

    [Fact]
    public async Task ReadOnlySessionAnswersAWriteWithTheRefusal()
    {
        await using var agent = await ConnectAsync("ro-1", AccessLevel.readOnly);
        string file = Path.GetTempFileName();

        // In a read-only session the write is answered with one final refusal chunk, and the file
        // stays.
        var chunk = (await PostAsync("/sessions/ro-1/tools/file-delete", new { path = file }))[0];

        Assert.Contains("view-only", chunk.GetProperty("error").GetString());
        Assert.True(chunk.GetProperty("isLast").GetBoolean());
        Assert.True(File.Exists(file));
    }

    [Fact]
    public async Task FolderDownloadZipsTheFolderToTheFileStore()
    {
        await using var agent = await ConnectAsync("zip-1");
        string dir = Directory.CreateTempSubdirectory("synefen-zip").FullName;
        File.WriteAllText(Path.Combine(dir, "a.txt"), "zipped");

        var answer = await PostAsync("/sessions/zip-1/tools/folder-download", new { path = dir });
        var pairs = answer[0].GetProperty("pairs")
            .EnumerateArray().ToDictionary(p => p.GetProperty("key").GetString(), p => p.GetProperty("value").GetString());

        // "included" counts the files put in the zip. The url points at the server's file store.
        Assert.Equal("1", pairs["included"]);
        using var zip = new System.IO.Compression.ZipArchive(await http.GetStreamAsync(pairs["url"]));
        Assert.Equal("a.txt", Assert.Single(zip.Entries).FullName);
    }

    [Fact]
    public async Task SetupThatThePlatformCannotServeIsToldToTheSupporter()
    {
        await using var agent = await ConnectAsync("setup-1");

        // The agent does not fail the call for RDP on this platform. It tells the supporter
        // through a session message.
        await PostAsync("/sessions/setup-1/setup", new SetupData { Host = "127.0.0.1", Type = "rdp", Port = 3389 });

        var messages = await EventuallyAsync(() => http.GetFromJsonAsync<string[]>(server.BaseUrl + "/sessions/setup-1/messages"), m => m.Length > 0);
        Assert.Contains(messages, m => m.Contains("RDP on Unix is not supported"));
    }

    [Fact]
    public async Task MonitorsTempUserExecuteAndFileLocationAnswerOrTellTheRefusalAndTheAgentServesOn()
    {
        await using var agent = await ConnectAsync("calls-1");

        Assert.Equal(0, (await http.GetFromJsonAsync<JsonElement>(server.BaseUrl + "/sessions/calls-1/monitors")).GetArrayLength());
        await PostAsync("/sessions/calls-1/temp-user", new { username = "tmp1", password = "pw", admin = false });
        // Execute answers false, and its reason comes only as a message.
        Assert.False((await PostAsync("/sessions/calls-1/execute", new { command = "true" })).GetBoolean());
        await PostAsync("/sessions/calls-1/open-file-location", new { path = "/tmp" });

        // Wait for all three messages. The routes call afterwards shows the agent still serves
        // after the refusals.
        var messages = await EventuallyAsync(() => http.GetFromJsonAsync<string[]>(server.BaseUrl + "/sessions/calls-1/messages"), m => m.Length >= 3);
        Assert.Contains(messages, m => m.Contains("local user account is not yet supported on Unix"));
        Assert.Contains(messages, m => m.Contains("Execute on Unix is not yet supported"));
        Assert.Contains(messages, m => m.Contains("Opening a file location on Unix is not supported"));
        Assert.True((await PostAsync("/sessions/calls-1/tools/routes"))[0].GetProperty("isLast").GetBoolean());
    }

    [Fact]
    public async Task McpShareAnswersThroughTheTunnelAndRemintRetiresTheOldToken()
    {
        await using var agent = await ConnectAsync("mcp-1");
        string token = (await PostAsync("/sessions/mcp-1/mcp-share/start")).GetProperty("token").GetString();
        // The tunnel connects after the share starts, so poll for it before sending frames.
        await EventuallyAsync(() => http.GetFromJsonAsync<JsonElement>(server.BaseUrl + "/sessions/mcp-1"), s => s.GetProperty("tunnelConnected").GetBoolean());

        async Task<HttpResponseMessage> Mcp(string bearer, string frame)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, server.BaseUrl + "/mcp/mcp-1") { Content = new StringContent(frame, Encoding.UTF8, "application/json") };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            return await http.SendAsync(request);
        }

        var list = JsonDocument.Parse(await (await Mcp(token, "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}")).Content.ReadAsStringAsync());
        var tools = list.RootElement.GetProperty("result").GetProperty("tools").EnumerateArray().ToDictionary(t => t.GetProperty("name").GetString());
        Assert.Contains("chg_list", tools.Keys);
        Assert.True(tools["file-delete"].GetProperty("annotations").GetProperty("destructiveHint").GetBoolean());
        Assert.True(tools["routes"].GetProperty("annotations").GetProperty("readOnlyHint").GetBoolean());

        // The password argument must not appear in the call log.
        string call = await (await Mcp(token, "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"file-read\",\"arguments\":{\"path\":\"/proc/self/status\",\"password\":\"hunter2\"}}}")).Content.ReadAsStringAsync();
        Assert.Contains("Name:", call);
        // A frame without an id is a JSON-RPC notification and is answered 202 Accepted.
        Assert.Equal(HttpStatusCode.Accepted, (await Mcp(token, "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}")).StatusCode);
        var log = await EventuallyAsync(() => http.GetFromJsonAsync<string[]>(server.BaseUrl + "/sessions/mcp-1/call-log"), l => l.Length > 0);
        Assert.Contains("file-read", log[0]);
        Assert.DoesNotContain("hunter2", log[0]);

        string fresh = (await PostAsync("/sessions/mcp-1/mcp-share/remint")).GetProperty("token").GetString();
        // After a remint the old token is refused at once. The new token may take a moment to
        // reach the tunnel, hence the polling.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Mcp(token, "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"ping\"}")).StatusCode);
        var ping = await EventuallyAsync(() => Mcp(fresh, "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"ping\"}"), r => r.StatusCode == HttpStatusCode.OK);
        Assert.Equal(HttpStatusCode.OK, ping.StatusCode);

        await PostAsync("/sessions/mcp-1/mcp-share/stop");
        var stopped = await EventuallyAsync(() => http.GetFromJsonAsync<JsonElement>(server.BaseUrl + "/sessions/mcp-1"), s => !s.GetProperty("tunnelConnected").GetBoolean());
        Assert.False(stopped.GetProperty("tunnelConnected").GetBoolean());
    }

    [Fact]
    public async Task TerminalRunsACommandAndReturnsItsOutputAndExitCode()
    {
        await using var agent = await ConnectAsync("term-1");
        // An empty shell leaves the choice to the agent. The arithmetic expansion shows the shell
        // ran the line: the output holds "out-42", not the echoed text. "exit 4" gives the exit
        // code checked below.
        await PostAsync("/sessions/term-1/terminal/start", new { shell = "", cols = 80, rows = 24 });
        await http.PostAsync(server.BaseUrl + "/sessions/term-1/terminal/input", new StringContent("echo out-$((6*7))\nexit 4\n"));

        var terminal = await EventuallyAsync(() => http.GetFromJsonAsync<JsonElement>(server.BaseUrl + "/sessions/term-1/terminal"),
            t => t.GetProperty("exitCode").ValueKind == JsonValueKind.Number);
        Assert.Contains("out-42", terminal.GetProperty("output").GetString());
        Assert.Equal(4, terminal.GetProperty("exitCode").GetInt32());
    }
}
