using System.Diagnostics;
using System.Text.Json;
using SYNEFEN.Remote.Lib.AgentTools;
using Xunit;

namespace SYNEFEN.Tests.Desktop;

/// <summary>
/// The program as started from a command line: logging set up first, then the command.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// Runs the built program through dotnet in a child process, so logging setup and the exit code
    /// behave as from a real command line.
    /// </summary>
    internal static (int ExitCode, string StdErr) RunProgram(string workDir, params string[] args)
    {
        string dll = typeof(SYNEFEN.Remote.Desktop.Program).Assembly.Location;
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardError = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(dll);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        string err = process.StandardError.ReadToEnd();
        // Standard output is read only to drain it. Its content is not checked.
        process.StandardOutput.ReadToEnd();
        // The 60 s bound makes a hung process fail the test instead of blocking the run.
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, err);
    }

    [Fact]
    public void EnumMonitorsWritesJsonListAndLogRedactsSessionId()
    {
        string dir = Directory.CreateTempSubdirectory("synefen-prog").FullName;
        string outFile = Path.Combine(dir, "mon.json");

        // The session id value must appear nowhere in the log. Only the flag name followed by
        // [redacted] may appear.
        var (code, _) = RunProgram(dir, "enum-monitors", "--out", outFile, "--SessionId", "7f3c-secret-session", "--LogLocation", dir, "--LogFileName", "run");

        Assert.Equal(0, code);
        Assert.NotNull(JsonSerializer.Deserialize<List<MonitorInfo>>(File.ReadAllText(outFile)));
        string log = File.ReadAllText(Path.Combine(dir, "run.log"));
        Assert.Contains("Command Line:", log);
        Assert.Contains("--SessionId [redacted]", log);
        Assert.DoesNotContain("7f3c-secret-session", log);
    }

    [Fact]
    public void EnumMonitorDetailsWritesJsonList()
    {
        string dir = Directory.CreateTempSubdirectory("synefen-prog").FullName;
        string outFile = Path.Combine(dir, "det.json");

        // No --LogFileName is given here; only the JSON output is checked.
        var (code, _) = RunProgram(dir, "enum-monitor-details", "--out", outFile, "--LogLocation", dir);

        Assert.Equal(0, code);
        Assert.NotNull(JsonSerializer.Deserialize<List<MonitorDetail>>(File.ReadAllText(outFile)));
    }

    [Fact]
    public void UnknownCommandFailsAfterLoggingWithTheChatSessionIdMasked()
    {
        string dir = Directory.CreateTempSubdirectory("synefen-prog").FullName;
        // Even for an unknown command, the command line is logged first. Then the process exits
        // non-zero and names the command on stderr.
        var (code, err) = RunProgram(dir, "no-such-command", "--ChatSessionId", "chat-secret-77", "--LogLocation", dir, "--LogFileName", "run");

        Assert.NotEqual(0, code);
        Assert.Contains("no-such-command", err);
        string log = File.ReadAllText(Path.Combine(dir, "run.log"));
        Assert.Contains("Command Line:", log);
        Assert.DoesNotContain("chat-secret-77", log);
    }
}
