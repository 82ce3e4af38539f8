// Stands in for the SYNEFEN Remote server, which is not in the tree: the parts of it that the
// desktop programs talk to, answered for real on this machine: the attachment file store
// (Files.cs), the agent's hub and the MCP tunnel's hub (Hubs.cs), the plain HTTP side through
// which a person or a test plays the supporter's console and the MCP client (Supporter.cs), and
// the quick-support API (QuickSupport.cs).
// Start it with --urls http://127.0.0.1:<port> and point SYNEFEN_SERVER_URL at it.

using SYNEFEN.Remote.Stubs;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// A fitted tool answer is up to about 900 KB, well past SignalR's default 32 KB.
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 2 * 1024 * 1024);
builder.Services.AddSingleton<Sessions>();
var app = builder.Build();

app.MapFiles(Files.CreateStore());
app.MapHub<AgentHub>("/agenthub");
app.MapHub<TunnelHub>("/tunnelhub");
app.MapSupporter();
app.MapQuickSupport();

app.Run();
