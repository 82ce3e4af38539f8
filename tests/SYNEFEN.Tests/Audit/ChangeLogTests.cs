using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Audit;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;
using Xunit;

namespace SYNEFEN.Tests.Audit;

/// <summary>
/// The change log on this machine: the writer with its default options, the audit flow that
/// feeds it, and the change-log tool that reads it back.
/// </summary>
public class ChangeLogTests
{
    /// <summary>
    /// Each writer gets its own folder and its own mutex name, so tests never share a log or a
    /// lock.
    /// </summary>
    private static ChangeLogWriter NewWriter(out string folder, Func<bool> impersonating = null)
    {
        folder = Path.Combine(Directory.CreateTempSubdirectory("synefen-audit").FullName, "audit");
        var o = new ChangeLogOptions { Folder = folder, MutexName = "Global\\synefen-test-" + Guid.NewGuid().ToString("N") };
        // The default check reads the Windows identity; off Windows the test says who is impersonating.
        o.ThreadIsImpersonating = impersonating ?? (() => false);
        return new ChangeLogWriter(o);
    }

    private static ChangeLogEntry Pre(string session) => new() { OpId = Guid.NewGuid().ToString("D"), SessionId = session };

    private static List<AgentToolResultChunk> Ok(string text)
        => new() { new AgentToolResultChunk { ToolId = "service-stop", Kind = AgentToolResultKind.Text, Lines = { text }, IsLast = true } };

    /// <summary>
    /// Takes key, value pairs in turn. An odd count throws on the last key.
    /// </summary>
    private static Dictionary<string, string> P(params string[] kv)
    {
        var p = new Dictionary<string, string>();
        for (int i = 0; i < kv.Length; i += 2) p[kv[i]] = kv[i + 1];
        return p;
    }

    /// <summary>
    /// Reads every change file in the folder and skips blank lines.
    /// </summary>
    private static List<string> Lines(string folder)
        => Directory.GetFiles(folder, "changes-*.jsonl").SelectMany(File.ReadAllLines).Where(l => l.Length > 0).ToList();

    [Fact]
    public void CallsAreWrittenAsBeginAndResultAndListedNewestFirstWithCursor()
    {
        var writer = NewWriter(out var folder);
        var deferred = new ToolAuditPlan("services", "service-stop", ToolAuditMode.Deferred, false);

        // A deferred write: the facts read before Begin go into the begin line, the "After" fact
        // completes the change on the result line.
        var chunks = ToolAuditFlow.Run(deferred, P("name", "Spooler"), Pre("s1"), writer.Append, null, () =>
        {
            ToolAuditScope.Fact("state", "Running");
            ToolAuditScope.Begin();
            ToolAuditScope.Fact("stateAfter", "Stopped");
            return Ok("stopped");
        }, null, ToolChangeDescriber.Instance, "service-stop");
        Assert.Equal("stopped", Assert.Single(chunks).Lines.Single());

        // A wrapped write that throws: its begin line is written before the run, the failure is
        // recorded, marked, and rethrown unchanged.
        var wrapped = new ToolAuditPlan("explorer", "file-delete", ToolAuditMode.Wrapped, true);
        // In wrapped mode the pre callback records the facts before the run.
        var boom = Assert.Throws<IOException>(() => ToolAuditFlow.Run(wrapped, P("path", "/tmp/x"), Pre("s1"), writer.Append,
            () => ToolAuditScope.Fact("exists", "true"), () => throw new IOException("locked"), null, ToolChangeDescriber.Instance, "file-delete"));
        // ReadMark reads back what the flow attached to the rethrown exception.
        ToolAuditFlow.ReadMark(boom, out var recorded, out var unavailable);
        Assert.True(recorded);
        Assert.Null(unavailable);

        // A channel call begun and never ended stays a lone begin line.
        using (ToolCallContext.Enter("mcp", "r9", "run_command"))
        {
            // The channel entry takes its channel, request id and MCP tool from the surrounding
            // ToolCallContext.
            var channel = new ChannelAuditLog((call, phase) => Pre("s2"), writer.Append);
            channel.Begin(new ChannelAuditCall("command", "run-command"));
        }

        var lines = Lines(folder).Select(ChangeLogPolicy.Parse).ToList();
        // Five lines from three calls. Seq runs 1 to 5 without a gap across them, and begin and
        // result share one OpId.
        Assert.Equal(new[] { "begin", "result", "begin", "result", "begin" }, lines.Select(e => e.Phase));
        Assert.Equal(lines[0].OpId, lines[1].OpId);
        Assert.Equal(new[] { 1L, 2, 3, 4, 5 }, lines.Select(e => e.Seq));
        var stop = lines[1];
        // The "state" fact before Begin and "stateAfter" after it merge into one change, Running
        // to Stopped.
        Assert.Equal(("ok", "Spooler"), (stop.Result, stop.Target.Name));
        var state = Assert.Single(stop.Changes);
        Assert.Equal(("state", "Running", "Stopped"), (state.Attr, state.Old, state.New));
        Assert.Equal(("failed", "locked"), (lines[3].Result, lines[3].Error));
        Assert.Equal(("mcp", "r9", "run_command"), (lines[4].Channel, lines[4].RequestId, lines[4].McpTool));

        // Newest first, begin lines hidden behind their results, the lone begin shown as unknown.
        var first = ChangeLogTool.Run(P("action", "list", "limit", "2"), folder, null);
        Assert.Null(first.Error);
        Assert.Equal(new[] { "unknown", "failed" }, first.Page.Entries.Select(ChangeLogPolicy.ShownResult));
        Assert.NotNull(first.Cursor);
        var next = ChangeLogTool.Run(P("action", "list", "limit", "2", "cursor", first.Cursor), folder, null);
        Assert.Equal("service-stop", Assert.Single(next.Page.Entries).Action);
        Assert.Null(next.Cursor);
    }

    [Fact]
    public void VerifyFindsAHandEditedLineAndStatusNamesTheFolder()
    {
        var writer = NewWriter(out var folder);
        var log = new ChannelAuditLog((call, phase) => Pre("s1"), writer.Append);
        for (int i = 0; i < 3; i++) Assert.Null(log.Record(new ChannelAuditCall("clipboard", "clipboard-set") { Note = "n" + i }));

        var ok = ChangeLogTool.Run(P("action", "verify"), folder, null).Pairs;
        Assert.Contains(new KeyValuePair<string, string>("state", "ok"), ok);

        var file = Directory.GetFiles(folder, "changes-*.jsonl").Single();
        // The edited line is the one with note n1, yet Verify reports seq 3, the line after it.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"note\":\"n1\"", "\"note\":\"n7\""));
        var broken = ChangeLogReader.Verify(folder);
        Assert.Equal(("broken", 3L), (broken.State, broken.BrokenSeq));

        // "STATUS " with different case and a trailing space still selects the status action.
        var status = ChangeLogTool.Run(P("action", "STATUS "), folder, writer.Probe).Pairs;
        Assert.Contains(new KeyValuePair<string, string>("path", folder), status);
        Assert.Contains(new KeyValuePair<string, string>("state", "ok"), status);
        Assert.Contains("no event log", status.Single(kv => kv.Key == "eventLogReason").Value);

        // Purge is refused, and the error quotes the action name.
        Assert.Contains("'purge'", ChangeLogTool.Run(P("action", "purge"), folder, writer.Probe).Error);
    }

    [Fact]
    public void ARefusedLineComesBackWithItsReason()
    {
        // With the check saying impersonating, nothing is written and the folder is never created.
        // The refusal reaches the caller as a marked line in the tool's own result.
        var writer = NewWriter(out var folder, impersonating: () => true);
        var plan = new ToolAuditPlan("services", "service-start", ToolAuditMode.Deferred, false);

        var chunks = ToolAuditFlow.Run(plan, P("name", "Spooler"), Pre("s1"), writer.Append, null, () =>
        {
            ToolAuditScope.Begin();
            return Ok("started");
        }, null, ToolChangeDescriber.Instance, "service-start");

        Assert.Contains(chunks.Single().Lines, l => l.StartsWith(ChangeLogPolicy.UnavailableMarker) && l.Contains("impersonating"));
        Assert.False(Directory.Exists(folder));
        var status = writer.Probe();
        Assert.Equal("unavailable", status.State);
        Assert.Contains("impersonating", status.Reason);
    }

    [Fact]
    public void AWriteThatNeverBeganLeavesOnlyItsResult()
    {
        var writer = NewWriter(out var folder);
        var plan = new ToolAuditPlan("local-users", "local-user-unlock", ToolAuditMode.Deferred, false);
        List<AgentToolResultChunk> Run(Action tool) => ToolAuditFlow.Run(plan, P("username", "bob"), Pre("s1"), writer.Append, null,
            () => { tool(); return Ok("done"); }, null, ToolChangeDescriber.Instance, plan.Action);

        // NoOp and Refuse come before Begin, so they leave only a result line. FailedWin32 after
        // Begin leaves a begin and a result.
        Run(() => ToolAuditScope.NoOp("was not locked out"));
        Run(() => ToolAuditScope.Refuse("not-found"));
        Run(() => { ToolAuditScope.Begin(); ToolAuditScope.FailedWin32(5); });

        var lines = Lines(folder).Select(ChangeLogPolicy.Parse).ToList();
        Assert.Equal(new[] { "result", "result", "begin", "result" }, lines.Select(e => e.Phase));
        Assert.Equal(("ok", "was not locked out"), (lines[0].Result, lines[0].Note));
        Assert.Equal(("refused", "not-found"), (lines[1].Result, lines[1].Code));
        Assert.Equal(("failed", "5"), (lines[3].Result, lines[3].Win32));
        // The scope must not outlive a run.
        Assert.False(ToolAuditScope.Active);
    }

    [Fact]
    public void ACheckThatThrowsCountsAsImpersonating()
    {
        // A check that throws is taken as impersonating. Append reports not Ok instead of
        // throwing.
        var writer = NewWriter(out _, impersonating: () => throw new InvalidOperationException());
        var written = writer.Append(Pre("s1"));
        Assert.False(written.Ok);
        Assert.Contains("impersonating", written.Reason);
    }

    [Fact]
    public void AsResultCopiesWhatTheCallerChanges()
    {
        // AsResult switches the phase to result, keeps the OpId, and drops the Error. Changes to
        // the copy's Object and Changes must not reach the begin entry.
        var begin = new ChangeLogEntry { OpId = "op", Phase = "begin", Error = "x", Object = new ChangeLogObject { Dn = "CN=a,DC=x" } };
        begin.Changes.Add(new ChangeLogChange("member", "", "CN=b"));
        var result = begin.AsResult();
        result.Object.Dn = "CN=c,DC=x";
        result.Changes[0].New = "CN=d";
        Assert.Equal(("result", "op", null), (result.Phase, result.OpId, result.Error));
        Assert.Equal(("CN=a,DC=x", "CN=b"), (begin.Object.Dn, begin.Changes[0].New));
    }

    /// <summary>
    /// Escapes read as RFC 4514 DNs: "\," is a comma, "\\" a backslash, and hex pairs are UTF-8
    /// bytes. A leading space is dropped, but an escaped trailing space is kept. A DN with one RDN
    /// has an empty parent.
    /// </summary>
    [Theory]
    [InlineData(@"CN=Smith\, John,OU=Staff,DC=corp", "CN", "Smith, John", "OU=Staff,DC=corp")]
    [InlineData(@"CN=a\\,DC=corp", "CN", @"a\", "DC=corp")]
    [InlineData(@"CN=caf\C3\A9", "CN", "café", "")]
    [InlineData(@" OU=a\ ,DC=corp", "OU", "a ", "DC=corp")]
    public void AdDnReadsTheFirstRdn(string dn, string type, string value, string parent)
    {
        Assert.Equal((type, value, parent), (AdDn.RdnType(dn), AdDn.RdnValue(dn), AdDn.ParentOf(dn)));
        // EscapeRdn followed by RdnValue gives back the original value.
        Assert.Equal(value, AdDn.RdnValue("CN=" + AdDn.EscapeRdn(value)));
    }
}
