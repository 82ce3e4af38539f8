using System;
using System.Collections.Generic;
using System.Linq;

namespace SYNEFEN.Remote.SignalR.Client.Audit;

/// <summary>
/// One change log line: who did what to which object or target, and how it ended.
/// ChangeLogPolicy renders and parses it; a default Ts is stamped by the writer.
/// </summary>
internal sealed class ChangeLogEntry
{
    public int V { get; set; } = ChangeLogPolicy.FormatVersion;
    public long Seq { get; set; }
    public DateTime Ts { get; set; }
    public string OpId { get; set; }
    /// <summary>"begin" or "result".</summary>
    public string Phase { get; set; }
    public string Host { get; set; }
    public string Exe { get; set; }
    public int Pid { get; set; }

    public string SessionId { get; set; }
    public string SessionType { get; set; }
    /// <summary>"console", "mcp", or null.</summary>
    public string Channel { get; set; }
    public string McpTool { get; set; }
    public string RequestId { get; set; }
    public string OperatorSource { get; set; }

    public string BindAs { get; set; }
    /// <summary>"operator-credential" or "machine".</summary>
    public string BindKind { get; set; }
    public string Dc { get; set; }
    public string Server { get; set; }
    public string RunAs { get; set; }
    public string RunAsKind { get; set; }
    public string RunAsSid { get; set; }
    public string Tool { get; set; }
    public string Action { get; set; }

    /// <summary>The directory object, for Active Directory lines.</summary>
    public ChangeLogObject Object { get; set; }
    /// <summary>What a computer-side line is about.</summary>
    public ChangeLogSubject Target { get; set; }
    public List<ChangeLogChange> Changes { get; set; } = new();
    /// <summary>How many changes were left out of the line.</summary>
    public int ChangesCut { get; set; }
    public List<ChangeLogFile> Files { get; set; } = new();

    /// <summary>"ok", "failed", "refused", "denied" or "unknown".</summary>
    public string Result { get; set; }
    public int? Ldap { get; set; }
    public string Win32 { get; set; }
    public string Code { get; set; }
    public string Error { get; set; }
    public string Note { get; set; }
    /// <summary>The SHA-256 of the line before this one.</summary>
    public string Prev { get; set; }

    /// <summary>
    /// The result line of this begin line: the same operation, session, channel, bind and object,
    /// with its own copies of the object, target, changes and files. The time, chain position and
    /// failure fields are cleared so the writer and the caller set them anew.
    /// </summary>
    public ChangeLogEntry AsResult()
    {
        var r = (ChangeLogEntry)MemberwiseClone();
        r.Phase = ChangeLogPolicy.PhaseResult;
        r.Ts = default;
        r.Seq = 0;
        r.Prev = null;
        r.Result = null;
        r.Ldap = null;
        r.Win32 = null;
        r.Code = null;
        r.Error = null;
        r.Object = Object?.Copy();
        r.Target = Target?.Copy();
        r.Changes = (Changes ?? new()).Select(c => c.Copy()).ToList();
        r.Files = new List<ChangeLogFile>(Files ?? new());
        return r;
    }
}

/// <summary>One attribute's before and after values; a secret one carries no values.</summary>
internal sealed class ChangeLogChange
{
    public ChangeLogChange() { }

    public ChangeLogChange(string attr, string oldValue, string newValue)
    {
        Attr = attr;
        Old = oldValue;
        New = newValue;
    }

    public string Attr { get; set; }
    public string Old { get; set; }
    public string New { get; set; }
    public string OldSha256 { get; set; }
    public string NewSha256 { get; set; }
    public bool Secret { get; set; }

    /// <summary>A change to a credential attribute: recorded as made, never with its values.</summary>
    public static ChangeLogChange SecretOf(string attr) => new() { Attr = attr, Secret = true };

    internal ChangeLogChange Copy() => (ChangeLogChange)MemberwiseClone();
}

/// <summary>What a computer-side line is about: a registry value, a process, a session, a file…</summary>
internal sealed class ChangeLogSubject
{
    public string Kind { get; set; }
    public string Id { get; set; }
    public string Name { get; set; }
    public string Path { get; set; }
    public string NewPath { get; set; }
    public string Parent { get; set; }

    /// <summary>True where nothing names the subject.</summary>
    public bool IsEmpty => string.IsNullOrEmpty(Kind) && string.IsNullOrEmpty(Id) && string.IsNullOrEmpty(Name)
        && string.IsNullOrEmpty(Path) && string.IsNullOrEmpty(NewPath) && string.IsNullOrEmpty(Parent);

    public ChangeLogSubject Copy() => (ChangeLogSubject)MemberwiseClone();
}

/// <summary>The Active Directory object a line is about.</summary>
internal sealed class ChangeLogObject
{
    public string Guid { get; set; }
    public string Dn { get; set; }
    public string NewDn { get; set; }
    public string Class { get; set; }
    public string Name { get; set; }
    public string Sam { get; set; }

    public bool IsEmpty => string.IsNullOrEmpty(Guid) && string.IsNullOrEmpty(Dn) && string.IsNullOrEmpty(NewDn)
        && string.IsNullOrEmpty(Class) && string.IsNullOrEmpty(Name) && string.IsNullOrEmpty(Sam);

    internal ChangeLogObject Copy() => (ChangeLogObject)MemberwiseClone();
}

/// <summary>The account a change ran as: the agent, SYSTEM or the signed-in user.</summary>
internal sealed class ChangeLogIdentity
{
    public ChangeLogIdentity(string user, string sid, string kind)
    {
        User = user;
        Sid = sid;
        Kind = kind;
    }

    public string User { get; }
    public string Sid { get; }
    /// <summary>"agent", "system" or "user".</summary>
    public string Kind { get; }

    /// <summary>Puts this account on a line as its run-as fields.</summary>
    public void ApplyTo(ChangeLogEntry e)
    {
        e.RunAs = User;
        e.RunAsSid = Sid;
        e.RunAsKind = Kind;
    }
}

internal enum ChangeLogEventLevel
{
    Information,
    Warning,
    Error,
}

/// <summary>
/// How a tool write is recorded. Wrapped: the begin line is written before the write runs, after
/// the before-state was read. Deferred: the begin line is written when the tool calls
/// <see cref="ToolAuditScope.Begin"/>, right before it changes anything.
/// </summary>
internal enum ToolAuditMode
{
    Deferred,
    Wrapped,
}
