using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;
using SYNEFEN.Remote.SignalR.Client;
using log4net;

namespace SYNEFEN.Remote.SignalR.Client.Audit;

/// <summary>
/// The change log's settings: its folder, lock, caps, clock and hooks.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class ChangeLogOptions
{
    public string Folder { get; set; } = string.Empty;
    /// <summary>
    /// The machine-wide mutex that guards the folder.
    /// </summary>
    public string MutexName { get; set; } = "Global\\SYNEFENRemote-audit";
    /// <summary>
    /// The wait to take the folder mutex before giving up.
    /// </summary>
    public TimeSpan MutexTimeout { get; set; } = ChangeLogPolicy.MutexTimeout;

    public long FileCap { get; set; } = ChangeLogPolicy.FileCapBytes;
    public long FolderCap { get; set; } = ChangeLogPolicy.FolderCapBytes;
    public int RetentionMonths { get; set; } = ChangeLogPolicy.RetentionMonths;

    /// <summary>
    /// Replaceable so the clock can be pinned where times matter.
    /// </summary>
    public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
    public Func<string> NewOpId { get; set; } = () => Guid.NewGuid().ToString("D");

    /// <summary>Whether this process is trusted to own the folder.</summary>
    public Func<bool> ProcessIsTrusted { get; set; } = ChangeLogLock.ThisProcessIsTrusted;

    /// <summary>Whether this thread is impersonating.</summary>
    public Func<bool> ThreadIsImpersonating { get; set; } = DefaultThreadIsImpersonating;
    /// <summary>Why a line cannot be appended while impersonating.</summary>
    internal const string ImpersonatingReason = "the change log was asked to write while impersonating the signed-in user - the line belongs outside the impersonation";
    /// <summary>Why a user's change log has no event-log copy.</summary>
    internal const string UserScopeNoEventLog = "a user's own change log has no event log copy";

    internal static bool DefaultThreadIsImpersonating()
    {
        // With true, GetCurrent returns null when the thread holds no impersonation token, so a
        // non-null identity means impersonating.
        using var id = WindowsIdentity.GetCurrent(true);
        return id != null;
    }
    public IChangeLogEventSink EventSink { get; set; }
    public string Host { get; set; } = Environment.MachineName;
    public string Exe { get; set; } = string.Empty;
    public Action<string> Warn { get; set; }
    public Action<string> Info { get; set; }
    public int Pid { get; set; }

    /// <summary>
    /// A machine-wide folder under ProgramData, shared by all users.
    /// </summary>
    internal static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SYNEFENRemote", "audit");

    /// <summary>
    /// Where each user's own change log is kept: under that user only.
    /// </summary>
    internal static string UserFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYNEFEN", "Remote", "audit");
    /// <summary>Secures a folder before it is used.</summary>
    public Func<string, string> SecureFolder { get; set; }

    /// <summary>
    /// Whether the folder lock is held by a trusted process.
    /// </summary>
    public bool TrustedLock { get; set; }
    /// <summary>
    /// The SID a user's agent takes the folder lock for.
    /// </summary>
    public string UserLockSid { get; set; }
}
