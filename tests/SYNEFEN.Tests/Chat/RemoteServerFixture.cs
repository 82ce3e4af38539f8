using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SYNEFEN.Remote.Lib;
using Xunit;

namespace SYNEFEN.Tests.Chat;

/// <summary>
/// Runs the stand-in server (stubs/RemoteServer) on a free loopback port and points
/// SYNEFEN_SERVER_URL at it.
/// </summary>
public sealed class RemoteServerFixture : IDisposable
{
    private readonly Process process;

    public RemoteServerFixture()
    {
        // Port 0 lets the system pick a free port. The listener is stopped so the server can bind
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "SYNEFEN.sln"))) root = Path.GetDirectoryName(root)!;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "run", "--project", Path.Combine(root, "stubs", "RemoteServer"), "--urls", BaseUrl }) start.ArgumentList.Add(arg);
        process = Process.Start(start)!;
        // Redirected output must be read, or the server can block once its buffers fill.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var http = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(120);
        while (true)
        {
            // A 404 for an unknown file means the server is answering. Errors are retried until
            // 120 s pass or the process exits; after that they propagate.
            try { if (http.GetAsync(BaseUrl + "/files/none").Result.StatusCode == HttpStatusCode.NotFound) break; }
            catch (AggregateException) when (DateTime.UtcNow < deadline && !process.HasExited) { Thread.Sleep(300); }
        }
        // The variable is set only once the server answers, so clients built from then on reach
        // it.
        Environment.SetEnvironmentVariable(ServerSettings.EnvironmentVariable, BaseUrl);
    }

    public string BaseUrl { get; }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited.
        try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}

/// <summary>
/// Tests in this collection share one server and do not run in parallel with each other.
/// </summary>
[CollectionDefinition(Name)]
public sealed class RemoteServerCollection : ICollectionFixture<RemoteServerFixture>
{
    public const string Name = "stand-in server";
}
