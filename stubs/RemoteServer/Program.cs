// Stands in for the SYNEFEN Remote server, which is not in the tree: the parts of it that the
// desktop programs talk to, answered for real on this machine. So far: the attachment file store
// (Files.cs). Start it with --urls http://127.0.0.1:<port> and point SYNEFEN_SERVER_URL at it.

using SYNEFEN.Remote.Stubs;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.MapFiles(Files.CreateStore());

app.Run();
