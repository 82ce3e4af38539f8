using System.Runtime.Versioning;
using System.Text;
using log4net;
using Microsoft.AspNetCore.SignalR.Client;
using SYNEFEN.Remote.Lib;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.Lib.Pty;
using SYNEFEN.Remote.SignalR.Client.Audit;
using SYNEFEN.Remote.SignalR.Client.Chat;
using SYNEFEN.Remote.SignalR.Client.Mcp;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;

namespace SYNEFEN.Remote.SignalR.Client;

/// <summary>
/// The agent of one session: connects to the server's agent hub with the session id and serves the
/// supporter's console through the platform's tool provider: session setup, tool calls, the MCP
/// share, the terminal and the chat.
/// </summary>
public sealed class SignalRClient : IAsyncDisposable
{
    private static readonly ILog log = LogManager.GetLogger(nameof(SignalRClient));

    /// <summary>The path of the agent's hub on the server.</summary>
    public const string HubPath = "/agenthub";

    private static SignalRClient instance;

    private readonly string sessionId;
    private readonly string serverUrl;
    private readonly HubConnection connection;
    private readonly TaskCompletionSource ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object shareLock = new();
    private readonly object terminalLock = new();
    private McpTunnel tunnel;
    private IPtySession terminal;
    private ChatBridge chat;

    /// <summary>The running agent; null before one starts.</summary>
    public static SignalRClient GetInstance => instance;

    public SignalRClient(string sessionId, string serverUrl, AccessLevel accessLevel = AccessLevel.fullAccess)
    {
        this.sessionId = sessionId;
        this.serverUrl = serverUrl.TrimEnd('/');
        Provider = OperatingSystem.IsWindows()
            ? new WindowsToolProvider(sessionId)
            : new UnixToolProvider(sessionId);
        Provider.AccessLevel = accessLevel;
        Provider.StartupCleanup();

        connection = new HubConnectionBuilder()
            .WithUrl($"{this.serverUrl}{HubPath}?sessionId={Uri.EscapeDataString(sessionId)}&hostname={Uri.EscapeDataString(Environment.MachineName)}",
                options => options.AccessTokenProvider = () => Task.FromResult(sessionId))
            .WithAutomaticReconnect()
            .Build();
        connection.Reconnecting += _ => Changed();
        connection.Reconnected += _ => Changed();
        connection.Closed += _ =>
        {
            Changed();
            ended.TrySetResult();
            return Task.CompletedTask;
        };

        connection.On<SetupData>("Setup", Setup);
        connection.On<string, string, Dictionary<string, string>>("RunTool", (requestId, toolId, parameters) =>
            Task.Run(() => RunToolAsync(requestId, toolId, parameters)));
        connection.On<string>("McpShareStart", token => Task.Run(() => StartShareAsync(token, ToolAuditCatalog.ActionShareStart)));
        connection.On<string>("McpShareRemint", token => Task.Run(() => StartShareAsync(token, ToolAuditCatalog.ActionShareRemint)));
        connection.On("McpShareStop", StopShare);
        connection.On<string, string, int, int>("TerminalStart", StartTerminal);
        connection.On<string>("TerminalInput", text => terminal?.Write(Encoding.UTF8.GetBytes(text)));
        connection.On<int, int>("TerminalResize", (cols, rows) => terminal?.Resize(cols, rows));
        connection.On("TerminalEnd", EndTerminal);
        connection.On("EndSession", () => { ended.TrySetResult(); });
        connection.On("GetMonitors", () => Task.Run(() => connection.SendAsync("Monitors", sessionId, Provider.GetMonitors())));
        connection.On<string, string, bool>("CreateLocalTempUser", (username, password, admin) =>
            Task.Run(() => Call("creating the temporary account", () => Provider.CreateLocalTempUser(username, password, admin))));
        connection.On<string>("Execute", command => Task.Run(() => ExecuteAsync(command)));
        connection.On<string>("OpenFileLocation", path => Task.Run(() => Call("opening the file location", () => Provider.OpenFileLocation(path))));
        // The bridge queues what comes before the chat window connects, so it is there before the handshake.
        if (OperatingSystem.IsWindows())
            chat = new ChatBridge(sessionId);
        connection.On<ChatMessage>("ChatToUser", message => chat?.SendToUser(message));
        instance = this;
    }

    public ToolProvider Provider { get; }

    /// <summary>Raised when the connection to the server changes state.</summary>
    public event Action<HubConnectionState> StateChanged;

    /// <summary>Completes when the server ends the session or the connection is gone for good.</summary>
    public Task Ended => ended.Task;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await connection.StartAsync(cancellationToken).ConfigureAwait(false);
        log.Info(sessionId + ": agent connected");
        Changed();
        if (OperatingSystem.IsWindows())
            StartChat();
    }

    private Task Changed()
    {
        StateChanged?.Invoke(connection.State);
        return Task.CompletedTask;
    }

    private void Setup(SetupData data) => Call("session setup", () => Provider.ClientSetup(connection, data));

    /// <summary>A call that answers nothing, session setup among them; its failure is told to the supporter.</summary>
    private void Call(string what, Action call)
    {
        try
        {
            call();
        }
        catch (Exception e)
        {
            log.Error($"{sessionId}: {what} failed", e);
            ShowErrorMessageWebsupporter(e.Message);
        }
    }

    /// <summary>Runs a command line through the provider and answers whether it succeeded.</summary>
    private Task ExecuteAsync(string command)
    {
        bool succeeded = false;
        Call("executing a command", () => succeeded = Provider.Execute(command).GetAwaiter().GetResult());
        return connection.SendAsync("ExecuteResult", sessionId, succeeded);
    }

    /// <summary>A message for the supporter's console.</summary>
    public void ShowErrorMessageWebsupporter(string text)
    {
        log.Warn(sessionId + ": to the supporter: " + text);
        _ = connection.SendAsync("MessageToSupporter", sessionId, text);
    }

    // ---- Tool calls from the console -----------------------------------------------------------

    private async Task RunToolAsync(string requestId, string toolId, Dictionary<string, string> parameters)
    {
        List<AgentToolResultChunk> chunks;
        using (ToolCallContext.Enter("console", requestId, null))
            chunks = RunTool(toolId, parameters);
        foreach (var chunk in chunks)
        {
            chunk.RequestId = requestId;
            await connection.InvokeAsync("ToolResult", requestId, chunk).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The provider's answer fitted to the hub's message size, its last chunk marked; a failure
    /// becomes one error chunk.
    /// </summary>
    internal List<AgentToolResultChunk> RunTool(string toolId, Dictionary<string, string> parameters)
    {
        List<AgentToolResultChunk> chunks;
        try
        {
            chunks = Provider.RunTool(toolId, parameters ?? new Dictionary<string, string>());
        }
        catch (Exception e)
        {
            log.Warn($"{sessionId}: tool '{toolId}' failed", e);
            chunks = new List<AgentToolResultChunk>
            {
                new() { ToolId = toolId, Kind = AgentToolResultKind.Error, Error = AuditedAnswer.Text(e, e.Message) },
            };
        }
        chunks = MessageBudget.Fit(chunks);
        if (chunks.Count == 0)
            chunks.Add(new AgentToolResultChunk { ToolId = toolId, Kind = AgentToolResultKind.Info });
        for (int i = 0; i < chunks.Count; i++)
            chunks[i].IsLast = i == chunks.Count - 1;
        return chunks;
    }

    // ---- MCP share -------------------------------------------------------------------------------

    private async Task StartShareAsync(string token, string action)
    {
        var audit = Provider.ChannelAudit?.Begin(new ChannelAuditCall(ToolAuditCatalog.ToolMcpShare, action));
        try
        {
            McpTunnel started = null;
            var server = new McpServer(sessionId, McpToolCatalog.For(Provider),
                (name, args, ok, ms) => started?.SendCallLog(McpToolCatalog.CallLogEntry(name, args, ok, ms)));
            started = new McpTunnel(serverUrl, sessionId, token, server);
            lock (shareLock)
            {
                tunnel?.Dispose();
                tunnel = started;
            }
            await started.StartAsync().ConfigureAwait(false);
            audit?.End();
            log.Info($"{sessionId}: MCP share {action}");
        }
        catch (Exception e)
        {
            audit?.End(e);
            log.Error($"{sessionId}: MCP share {action} failed", e);
            ShowErrorMessageWebsupporter("The AI share could not be started: " + e.Message);
        }
    }

    private void StopShare()
    {
        McpTunnel stopped;
        lock (shareLock)
        {
            stopped = tunnel;
            tunnel = null;
        }
        if (stopped == null) return;
        Provider.ChannelAudit?.Record(new ChannelAuditCall(ToolAuditCatalog.ToolMcpShare, ToolAuditCatalog.ActionShareStop));
        stopped.Dispose();
    }

    // ---- Terminal --------------------------------------------------------------------------------

    private void StartTerminal(string shell, string runAs, int cols, int rows)
    {
        IChannelAuditWrite audit = Provider.ChannelAudit?.Begin(new ChannelAuditCall(ToolAuditCatalog.ToolShell, ToolAuditCatalog.ActionTerminalStart));
        IPtySession session;
        try
        {
            session = Provider.CreatePtySession(shell, runAs, cols, rows);
            audit?.End();
        }
        catch (Exception e)
        {
            audit?.End(e);
            ShowErrorMessageWebsupporter("The terminal could not be opened: " + AuditedAnswer.Text(e, e.Message));
            return;
        }
        lock (terminalLock)
        {
            terminal?.Dispose();
            terminal = session;
        }
        _ = Task.Run(() => RelayTerminalAsync(session));
    }

    private async Task RelayTerminalAsync(IPtySession session)
    {
        var buffer = new byte[8192];
        var decoder = Encoding.UTF8.GetDecoder();
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        int read;
        while ((read = await session.ReadAsync(buffer, CancellationToken.None).ConfigureAwait(false)) > 0)
        {
            int count = decoder.GetChars(buffer, 0, read, chars, 0);
            await connection.SendAsync("TerminalOutput", sessionId, new string(chars, 0, count)).ConfigureAwait(false);
        }
        int exitCode = await session.Exited.ConfigureAwait(false);
        await connection.SendAsync("TerminalEnded", sessionId, exitCode).ConfigureAwait(false);
        EndTerminal(session);
    }

    private void EndTerminal() => EndTerminal(null);

    private void EndTerminal(IPtySession which)
    {
        IPtySession ending;
        lock (terminalLock)
        {
            if (terminal == null || (which != null && terminal != which)) return;
            ending = terminal;
            terminal = null;
        }
        Provider.ChannelAudit?.Record(new ChannelAuditCall(ToolAuditCatalog.ToolShell, ToolAuditCatalog.ActionTerminalEnd));
        ending.Dispose();
    }

    // ---- Chat ------------------------------------------------------------------------------------

    [SupportedOSPlatform("windows")]
    private void StartChat()
    {
        chat.MessageFromUser += message => _ = connection.SendAsync("ChatFromUser", sessionId, message);
        chat.Start();
        (Provider as WindowsToolProvider)?.StartChatWindow();
    }

    public async ValueTask DisposeAsync()
    {
        StopShare();
        EndTerminal();
        chat?.Dispose();
        chat = null;
        try
        {
            Provider.Cleanup();
        }
        finally
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            if (instance == this) instance = null;
        }
    }
}
