using System;
using System.CommandLine;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SYNEFEN.Remote.SignalR.Client;
using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.Lib.Windows;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;

namespace SYNEFEN.Remote.Desktop;

/// <summary>
/// The program's start: parses the command line, sets up logging, then runs the command asked for.
/// </summary>
internal static class Program
{
    /// <summary>
    /// The UI commands run on this thread, and Windows UI and COM need a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // The log options come back out so Main can read them before any action runs.
        var root = BuildCommandLine(out var logLocation, out var logFileName);
        ParseResult parsed = root.Parse(args);
        // Logging is configured before Invoke, so every command action logs through the configured
        // appenders.
        LogUtility.SetupLogger(parsed.GetValue(logLocation), parsed.GetValue(logFileName));
        return parsed.Invoke();
    }

    internal static RootCommand BuildCommandLine(out Option<string?> logLocation, out Option<string?> logFileName)
    {
        // Read by LogUtility from the raw command line to redact it; declared so the parser accepts it.
        var sessionId = new Option<string?>("--SessionId") { Description = "The session this process serves.", Recursive = true };
        // Recursive lets these options also follow a subcommand, as in "agent --LogLocation
        // C:\logs".
        logLocation = new Option<string?>("--LogLocation") { Description = "Folder of the log file (default: the current folder).", Recursive = true };
        logFileName = new Option<string?>("--LogFileName") { Description = "Name of the log file (default: the program's name).", Recursive = true };

        var root = new RootCommand("SYNEFEN Remote");
        root.Options.Add(sessionId);
        root.Options.Add(logLocation);
        root.Options.Add(logFileName);

        var quickSupport = new Command("quick-support", "Opens the quick-support window.");
        quickSupport.SetAction(_ => UiHost.StartQuickSupport());
        root.Subcommands.Add(quickSupport);

        // An omitted --AccessLevel means ask.
        var accessLevel = new Option<AccessLevel>("--AccessLevel") { Description = "ask, readOnly or fullAccess.", DefaultValueFactory = _ => AccessLevel.ask };
        var quickSupportFlag = new Option<bool>("--QuickSupport") { Description = "The session is a quick-support session." };
        var useVnc = new Option<bool>("--UseVnc") { Description = "Share the screen over VNC instead of Remote Assistance." };
        var consent = new Command("consent", "Asks the user's consent and shows the sharing screens.") { accessLevel, quickSupportFlag, useVnc };
        consent.SetAction(r => UiHost.StartConsentGui(r.GetValue(accessLevel), r.GetValue(quickSupportFlag), r.GetValue(useVnc)));
        root.Subcommands.Add(consent);

        // Required makes a missing value a parse error, so the action can assume it is set.
        var chatSessionId = new Option<string>("--ChatSessionId") { Description = "The session whose chat to open.", Required = true };
        var chat = new Command("chat", "Opens the chat window of a session.") { chatSessionId };
        chat.SetAction(r => UiHost.StartChat(r.GetValue(chatSessionId)!));
        root.Subcommands.Add(chat);

        var agent = new Command("agent", "Runs the agent of a session until stopped.");
        // The token is the one System.CommandLine cancels on Ctrl+C.
        agent.SetAction((r, ct) => RunAgentAsync(r.GetValue(sessionId), Lib.ServerSettings.BaseUrl, ct));
        root.Subcommands.Add(agent);

        root.Subcommands.Add(JsonListCommand("enum-monitors", "Writes the monitor layout as JSON.", MonitorEnumeratorList));
        root.Subcommands.Add(JsonListCommand("enum-monitor-details", "Writes the monitors' EDID details as JSON.", MonitorDetailsList));
        return root;
    }

    /// <summary>Connects the session's agent and serves it until Ctrl+C or the server ends the session.</summary>
    private static async Task<int> RunAgentAsync(string? sessionId, string serverUrl, CancellationToken stop)
    {
        // A missing --SessionId arrives here as null.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            Console.Error.WriteLine("The agent needs --SessionId.");
            return 1;
        }
        // await using disposes the client on every return path, the early failure included.
        await using var client = new SignalRClient(sessionId, serverUrl);
        try
        {
            await client.StartAsync(stop);
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException || e is OperationCanceledException)
        {
            Console.Error.WriteLine($"The agent could not connect to {serverUrl}: {e.Message}");
            return 1;
        }
        // WhenAny does not throw for the canceled delay, so both a server end and Ctrl+C return 0.
        await Task.WhenAny(client.Ended, Task.Delay(Timeout.Infinite, stop)).ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// Other platforms get an empty list, written as "[]".
    /// </summary>
    private static object MonitorEnumeratorList() => OperatingSystem.IsWindows() ? MonitorEnumerator.EnumerateLocal() : new List<Lib.AgentTools.MonitorInfo>();

    private static object MonitorDetailsList() => OperatingSystem.IsWindows() ? MonitorDetailsUtility.EnumerateLocal() : new List<Lib.AgentTools.MonitorDetail>();

    /// <summary>
    /// A helper command that the agent runs in the user's session: it writes a JSON list to --out.
    /// </summary>
    private static Command JsonListCommand(string name, string description, Func<object> list)
    {
        var output = new Option<FileInfo>("--out") { Description = "The JSON file to write.", Required = true };
        var command = new Command(name, description) { output };
        command.SetAction(r =>
        {
            // Serialize with a declared type of object writes the runtime type's properties; an
            // existing file is overwritten.
            File.WriteAllText(r.GetValue(output)!.FullName, JsonSerializer.Serialize(list()));
            return 0;
        });
        return command;
    }
}
