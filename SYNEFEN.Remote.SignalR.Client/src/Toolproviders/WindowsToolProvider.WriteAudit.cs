using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Xml.XPath;
using System.DirectoryServices.Protocols;
using Microsoft.Win32;
using SYNEFEN.Remote.Lib;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Audit;
using System.Xml.Serialization;
using System.Linq;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
  public partial class WindowsToolProvider : ToolProvider
  {
    // Read back what was actually stored and record that, not what the agent expected to write.
    private void ReadAfterWrite(ToolAuditPlan plan, Dictionary<string, string> p, List<AgentToolResultChunk> answer)
    {
      if (answer.Any(c => !string.IsNullOrEmpty(c.Error)))
        return; // It failed — the reason is the fact already on the entry. Do not compound it.

      if (plan.Action == "file-write")
        ToolAuditReads.Report(ToolAuditReads.Read(p.GetValueOrDefault("path"), ChangeLogPolicy.HashCapBytes,
          ChangeLogPolicy.FolderWalkEntries, null, null), after: true);
      else if (string.Equals(plan.Tool, "registry", StringComparison.Ordinal) && plan.Action == "setvalue")
      {
        var path = p.GetValueOrDefault("path") ?? string.Empty;
        var name = p.GetValueOrDefault("name") ?? string.Empty;
        using var key = TryOpenRegistryKey(path);
        if (key == null)
          return;
        var (kind, value) = key.Value(name == "(Default)" ? string.Empty : name);
        if (value == null)
          return;
        ToolAuditScope.Fact("typeAfter", RegFile.TypeName(kind));
        ToolAuditScope.Fact("dataAfter", RegFile.EditableData(value, kind));
      }
    }

    /// <summary>What a reg write is about to change — read before the write so the change log can
    /// say what it replaced, and so we know whether the target existed at all.</summary>
    private void ReadRegistryBefore(string action, Dictionary<string, string> p, WrappedState state)
    {
      var path = p.GetValueOrDefault("path") ?? string.Empty;
      var name = p.GetValueOrDefault("name") ?? string.Empty;
      switch (action)
      {
        case "setvalue":
        case "deletevalue":
        case "renamevalue":
        {
          using var key = TryOpenRegistryKey(path);
          if (key == null)
            return;
          var (kind, value) = key.Value(name == "(Default)" ? string.Empty : name);
          ToolAuditScope.Fact("existed", value != null ? "true" : "false");
          if (value == null)
            return;
          ToolAuditScope.Fact("type", RegFile.TypeName(kind));
          ToolAuditScope.Fact("data", RegFile.EditableData(value, kind));
          break;
        }

        case "newkey":
          if (string.IsNullOrWhiteSpace(name))
            return;
          using (var child = TryOpenRegistryKey($@"{path.TrimEnd('\\')}\{name}"))
            ToolAuditScope.Fact("existed", child != null ? "true" : "false");
          break;

        case "deletekey":
        case "renamekey":
        {
          using var key = TryOpenRegistryKey(path);
          if (key == null)
            return;
          var root = RegFile.NormalizeRoot(path) ?? path; // Key names in the form this agent writes them.
          var snap = RegFile.TakeSnapshot(key, root, null);
          var (changes, note, valuesNotListed) = ToolChangeDescriber.SnapshotChanges(snap, action == "deletekey");
          foreach (var change in changes)
            ToolAuditScope.Change(change);
          if (note != null)
            ToolAuditScope.Note(note);
          if (valuesNotListed > 0)
            ToolAuditScope.Fact("valuesNotListed", valuesNotListed.ToString(CultureInfo.InvariantCulture));
          break;
        }

        case "import":
          ReadImportBefore(p, state);
          break;
      }
    }

    /// <summary>Fetch the .reg file the import will load, parse it, and record its hash and the
    /// changes it would make before the import runs. A fetch or parse failure is kept on the
    /// state rather than thrown.</summary>
    private void ReadImportBefore(Dictionary<string, string> p, WrappedState state)
    {
      state.ImportRead = true;
      var s3Key = p.GetValueOrDefault("s3Key") ?? string.Empty;
      if (string.IsNullOrWhiteSpace(s3Key))
        return; // Nothing to read.
      try
      {
        var bytes = FetchRegFile(s3Key);
        ToolAuditScope.Fact("importSha256", ChangeLogPolicy.Sha256Hex(bytes));
        var ops = RegFile.Parse(RegFile.Decode(bytes));
        state.Import = ops;

        var (changes, note) = ToolChangeDescriber.ImportChanges(bytes, ops, TryOpenRegistryKey, ChangeLogPolicy.ImportDetailOps);
        foreach (var change in changes)
          ToolAuditScope.Change(change);
        if (note != null)
          ToolAuditScope.Note(note);
      }
      catch (Exception error)
      {
        state.Import = null;
        state.ImportFailure = error;
      }
    }

    /// <summary>A key by the same paths reg.exe takes, read in the 64-bit view. Null when it is
    /// not there or the path does not parse.</summary>
    private static RegFile.IRegistryKeyView TryOpenRegistryKey(string fullPath)
    {
      try
      {
        var (hive, sub) = SplitPath(fullPath);
        var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        if (string.IsNullOrEmpty(sub))
          return new RegistryKeyView(root);
        using (root)
        {
          var key = root.OpenSubKey(sub, writable: false);
          return key == null ? null : new RegistryKeyView(key);
        }
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>The session's 'roles' entry for a sign-in attempt, written under the agent's own
    /// identity with the typed username, the server and any error. Returns the refusal reason;
    /// null once written.</summary>
    private string RoleAuditSignIn(string tool, string typedUser, string server, string error)
    {
      var entry = NewEntry(tool, "sign-in", "result");
      AgentIdentity.ApplyTo(entry);
      ToolChangeDescriber.DescribeRoleSignIn(entry, typedUser, server, error);
      var written = ChangeLog.Append(entry);
      return written.Ok ? null : written.Reason;
    }

    /// <summary>The session's 'roles' entry for ending held credentials. Returns the refusal
    /// reason; null once written.</summary>
    private string RoleAuditSignOut(string tool, OperatorCredential held, string note)
    {
      var entry = NewEntry(tool, "sign-out", "result");
      AgentIdentity.ApplyTo(entry);
      ToolChangeDescriber.DescribeRoleSignOut(entry, held.User, held.Server, note);
      var written = ChangeLog.Append(entry);
      return written.Ok ? null : written.Reason;
    }

    /// <summary>Refuse a write while the session is view-only or paused. The attempt is recorded
    /// in the change log (plus what was about to happen) before the refusal is thrown.</summary>
    internal override void GateWrite(string tool, string action, Func<ChangeLogSubject> subject = null, Func<IEnumerable<ChangeLogChange>> requested = null, bool asUser = false)
    {
      if (!ReadOnlyAccess()) return;
      // Written under the identity the write would have run as.
      ChangeLogWriteResult written;
      try
      {
        var entry = NewEntry(tool, action, "result");
        WouldRunAs(asUser).ApplyTo(entry);
        written = ChangeLog.Append(ToolAuditFlow.Denied(entry, Safely(subject), Safely(requested)));
      }
      catch (Exception error)
      {
        written = ChangeLogWriteResult.Failed($"the change log could not be written ({error.GetType().Name})");
      }
      log.Info($"{sessionId}: {tool} {action} refused: the session is view-only or paused");
      throw ToolAuditFlow.DeniedException(written);
    }

    /// <summary>What the denied entry needs, described defensively: a failed read here must not throw away the write it is about.</summary>
    private static T Safely<T>(Func<T> describe) where T : class
    {
      if (describe == null) return null;
      try { return describe(); } catch (Exception) { return null; }
    }

    // Channel audit: the same change log, under the identity the call would have run as.
    internal override IChannelAudit ChannelAudit =>
      _channelLog ??= new ChannelAuditLog(
        (call, phase) =>
        {
          var entry = NewEntry(call.Tool, call.Action, phase);
          (call.RunAs ?? AgentIdentity).ApplyTo(entry);
          return entry;
        },
        entry => ChangeLog.Append(entry));

    private static HashSet<string> WsusWriteActions => AgentToolIds.WriteActions["wsus"];

    /// <summary>End the held WSUS operator identity, if there is one — a session's must not outlive the session. Returns the
    /// change-log refusal reason if the sign-out entry could not be written (the credential is released either way).</summary>
    private string DisposeWsusCredential(string auditNote = null)
    {
      var held = _wsusCredential;
      _wsusCredential?.Dispose();
      _wsusCredential = null;
      return held == null ? null : RoleAuditSignOut("wsus", held, auditNote);
    }

    /// <summary>The WSUS operator credential a 'sign-in' started, if one is held.</summary>
    private OperatorCredential EffectiveWsusCredential => _wsusCredential;
  }
}
