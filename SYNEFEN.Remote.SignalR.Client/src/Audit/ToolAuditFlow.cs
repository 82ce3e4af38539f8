using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;

namespace SYNEFEN.Remote.SignalR.Client.Audit;

/// <summary>
/// How a tool write and a channel call become change log lines: the begin line, the result line,
/// the denial, and the mark an exception carries once its line was written.
/// </summary>
internal static class ToolAuditFlow
{
    internal const string RecordedKey = "synefen.audit.recorded";
    internal const string UnavailableKey = "synefen.audit.unavailable";

    /// <summary>
    /// Runs one recorded tool write. Wrapped: the before-state is read and the begin line written
    /// before the write runs. Deferred: the tool writes the begin line through
    /// <see cref="ToolAuditScope.Begin"/>. One result line follows either way; a failure is
    /// recorded, marked and rethrown unchanged.
    /// </summary>
    internal static List<AgentToolResultChunk> Run(ToolAuditPlan plan, Dictionary<string, string> p, ChangeLogEntry pre,
        Func<ChangeLogEntry, ChangeLogWriteResult> append, Action before, Func<List<AgentToolResultChunk>> run,
        Action<List<AgentToolResultChunk>> afterRun, ToolChangeDescriber describer, string toolId)
    {
        Describe(plan, p, pre, describer);
        var call = new ToolAuditScope.Call(pre, append);
        using (ToolAuditScope.Enter(call))
        {
            List<AgentToolResultChunk> chunks;
            try
            {
                if (plan.Mode == ToolAuditMode.Wrapped)
                {
                    before?.Invoke();
                    ToolAuditScope.Begin();
                }
                chunks = run() ?? new List<AgentToolResultChunk>();
                afterRun?.Invoke(chunks);
            }
            catch (Exception ex)
            {
                Mark(ex, call.Finish(null, ex));
                throw;
            }
            var unrecorded = call.Finish(chunks, null);
            return unrecorded == null ? chunks : ChangeLogPolicy.WithUnavailable(chunks, unrecorded, toolId);
        }
    }

    /// <summary>
    /// A write that could not start: one failed result line with the reason in its note. The
    /// failure is marked so its answer is not recorded twice. Null when recorded, else the reason.
    /// </summary>
    internal static string NotStarted(ToolAuditPlan plan, Dictionary<string, string> p, ChangeLogEntry pre,
        Func<ChangeLogEntry, ChangeLogWriteResult> append, Exception failure, ToolChangeDescriber describer, string note)
    {
        Describe(plan, p, pre, describer);
        var r = pre.AsResult();
        Fail(r, failure, null, null);
        r.Note = Join(r.Note, note);
        var done = append(r);
        var unrecorded = done.Ok ? null : done.Reason;
        Mark(failure, unrecorded);
        return unrecorded;
    }

    private static void Describe(ToolAuditPlan plan, IReadOnlyDictionary<string, string> p, ChangeLogEntry pre, ToolChangeDescriber describer)
    {
        pre.Phase = ChangeLogPolicy.PhaseBegin;
        pre.Tool ??= plan.Tool;
        pre.Action ??= plan.Action;
        if (describer == null) return;
        pre.Target ??= ToolChangeDescriber.SubjectOf(plan.Tool, plan.Action, p);
        var planned = ToolChangeDescriber.ChangesOf(plan.Tool, plan.Action, p);
        if (planned != null) pre.Changes.AddRange(planned);
    }

    /// <summary>A channel call's line for one phase, from the provider's template.</summary>
    internal static ChangeLogEntry ChannelLine(ChangeLogEntry template, ChannelAuditCall call, string phase)
    {
        var e = template;
        e.Phase = phase;
        e.Tool ??= call.Tool;
        e.Action ??= call.Action;
        e.Channel = call.Channel;
        e.RequestId = call.RequestId;
        e.McpTool = call.McpTool;
        if (call.Target != null) e.Target = call.Target.Copy();
        if (call.Note != null) e.Note = call.Note;
        e.Changes.AddRange(call.Changes.Select(c => c.Copy()));
        call.RunAs?.ApplyTo(e);
        return e;
    }

    /// <summary>The result line of a channel call: ok, or failed with the failure's text and code.</summary>
    internal static ChangeLogEntry ChannelResult(ChangeLogEntry begin, Exception failure, string failedCode,
        IEnumerable<ChangeLogChange> changes, string note, ChangeLogSubject target)
    {
        var r = begin.AsResult();
        if (changes != null) r.Changes.AddRange(changes.Where(c => c != null).Select(c => c.Copy()));
        r.Note = Join(r.Note, note);
        if (target != null) r.Target = target.Copy();
        if (failure != null || failedCode != null) Fail(r, failure, failedCode, null);
        else r.Result = ChangeLogPolicy.ResultOk;
        return r;
    }

    /// <summary>Why a call went unrecorded: a failed result line first, then a failed begin line; null when both were written.</summary>
    internal static string ChannelUnrecorded(ChangeLogWriteResult begun, ChangeLogWriteResult done)
        => done.Ok ? (begun.Ok ? null : begun.Reason) : done.Reason;

    /// <summary>A write refused because the session may not change anything: what was asked for, as denied.</summary>
    internal static ChangeLogEntry Denied(ChangeLogEntry e, ChangeLogSubject subject, IEnumerable<ChangeLogChange> requested)
    {
        e.Phase = ChangeLogPolicy.PhaseResult;
        e.Result = ChangeLogPolicy.ResultDenied;
        if (subject != null) e.Target = subject;
        if (requested != null) e.Changes.AddRange(requested.Where(c => c != null));
        e.Error ??= "the session is view-only or paused";
        return e;
    }

    /// <summary>The exception a denied write throws, marked with whether its line was written.</summary>
    internal static Exception DeniedException(ChangeLogWriteResult written)
    {
        var ex = new UnauthorizedAccessException("The session is view-only or paused: the change was not made.");
        Mark(ex, written.Ok ? null : written.Reason);
        return ex;
    }

    /// <summary>Marks an exception as recorded, with the reason the change log could not take its line, if any.</summary>
    internal static void Mark(Exception ex, string unavailable)
    {
        if (ex == null) return;
        ex.Data[RecordedKey] = true;
        if (unavailable != null) ex.Data[UnavailableKey] = unavailable;
    }

    internal static void ReadMark(Exception ex, out bool recorded, out string unavailable)
    {
        recorded = ex?.Data[RecordedKey] is true;
        unavailable = ex?.Data[UnavailableKey] as string;
    }

    internal static void Fail(ChangeLogEntry r, Exception failure, string code, string error)
    {
        r.Result = ChangeLogPolicy.ResultFailed;
        r.Code = code ?? r.Code;
        r.Error = failure?.Message ?? error ?? r.Error;
        if (failure is Win32Exception w) r.Win32 ??= w.NativeErrorCode.ToString(CultureInfo.InvariantCulture);
    }

    internal static string Join(string a, string b)
        => string.IsNullOrEmpty(a) ? b : string.IsNullOrEmpty(b) ? a : a + "; " + b;
}

/// <summary>
/// The recorder of the tool write running now (ambient per call): the facts it reads, the changes
/// it makes, and how it ended. Outside <see cref="ToolAuditFlow.Run"/> every call does nothing.
/// </summary>
internal static class ToolAuditScope
{
    private static readonly AsyncLocal<Call> current = new();

    /// <summary>True while a recorded write runs; tools skip reads that only the record needs.</summary>
    public static bool Active => current.Value != null;

    /// <summary>Writes the begin line, once, right before the write changes anything.</summary>
    public static void Begin()
    {
        var c = current.Value;
        if (c == null || c.Begun.HasValue) return;
        c.Begun = c.Append(c.Entry);
    }

    /// <summary>
    /// A state read for the record. A key ending in "After" gives the new value of the fact read
    /// before it ("enabled" then "enabledAfter"); other facts are old values.
    /// </summary>
    public static void Fact(string key, string value)
    {
        var c = current.Value;
        if (c == null || string.IsNullOrEmpty(key) || value == null) return;
        if (key.Length > 5 && key.EndsWith("After", StringComparison.Ordinal))
        {
            var name = key.Substring(0, key.Length - 5);
            var before = c.Entry.Changes.LastOrDefault(x => x.Attr == name && x.New == null && !x.Secret);
            if (before != null) before.New = value;
            else c.Entry.Changes.Add(new ChangeLogChange(name, null, value));
            return;
        }
        c.Entry.Changes.Add(new ChangeLogChange(key, value, null));
    }

    public static void Note(string note)
    {
        var c = current.Value;
        if (c != null && !string.IsNullOrEmpty(note)) c.Notes.Add(note);
    }

    /// <summary>Nothing needed changing: the result is ok with this note, and no begin line is needed.</summary>
    public static void NoOp(string note)
    {
        var c = current.Value;
        if (c != null) c.NoOp = note ?? string.Empty;
    }

    /// <summary>The write was refused before it changed anything: not-found, protected, exists or invalid.</summary>
    public static void Refuse(string code)
    {
        var c = current.Value;
        if (c != null) c.RefuseCode ??= code;
    }

    /// <summary>The write failed; the first failure reported is the one recorded.</summary>
    public static void Failed(Exception ex)
    {
        var c = current.Value;
        if (c != null) c.Failure ??= ex;
    }

    public static void FailedCode(string code)
    {
        var c = current.Value;
        if (c != null) c.FailedCode ??= code;
    }

    public static void FailedWin32(int error)
    {
        var c = current.Value;
        if (c != null) c.Win32 ??= error.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The server the write went to.</summary>
    public static void Server(string server)
    {
        var c = current.Value;
        if (c != null && !string.IsNullOrEmpty(server)) c.Entry.Server = server;
    }

    public static void Change(ChangeLogChange change)
    {
        var c = current.Value;
        if (c != null && change != null) c.Entry.Changes.Add(change);
    }

    internal static IDisposable Enter(Call call)
    {
        var previous = current.Value;
        current.Value = call;
        return new Restore(previous);
    }

    private sealed class Restore(Call previous) : IDisposable
    {
        public void Dispose() => current.Value = previous;
    }

    /// <summary>One recorded write: its begin line, filled as facts come in, and its outcome.</summary>
    internal sealed class Call(ChangeLogEntry entry, Func<ChangeLogEntry, ChangeLogWriteResult> append)
    {
        internal ChangeLogEntry Entry { get; } = entry;
        internal Func<ChangeLogEntry, ChangeLogWriteResult> Append { get; } = append;
        internal ChangeLogWriteResult? Begun { get; set; }
        internal List<string> Notes { get; } = new();
        internal string NoOp { get; set; }
        internal string RefuseCode { get; set; }
        internal Exception Failure { get; set; }
        internal string FailedCode { get; set; }
        internal string Win32 { get; set; }

        /// <summary>Writes the result line. Null when every line was written, else the reason one was not.</summary>
        internal string Finish(List<AgentToolResultChunk> chunks, Exception thrown)
        {
            var r = Entry.AsResult();
            var error = chunks?.Select(c => c.Error).FirstOrDefault(e => !string.IsNullOrEmpty(e));
            var failure = thrown ?? Failure;
            if (RefuseCode != null)
            {
                r.Result = ChangeLogPolicy.ResultRefused;
                r.Code = RefuseCode;
                r.Error = error ?? failure?.Message;
            }
            else if (failure != null || FailedCode != null || Win32 != null || (error != null && Begun.HasValue))
            {
                r.Win32 = Win32;
                ToolAuditFlow.Fail(r, failure, FailedCode, error);
            }
            else if (error != null)
            {
                // Stopped before it began: nothing was changed.
                r.Result = ChangeLogPolicy.ResultRefused;
                r.Error = error;
            }
            else
            {
                r.Result = ChangeLogPolicy.ResultOk;
            }
            r.Note = ToolAuditFlow.Join(r.Note, ToolAuditFlow.Join(string.IsNullOrEmpty(NoOp) ? null : NoOp,
                Notes.Count == 0 ? null : string.Join("; ", Notes)));
            var done = Append(r);
            return ToolAuditFlow.ChannelUnrecorded(Begun ?? done, done);
        }
    }
}
