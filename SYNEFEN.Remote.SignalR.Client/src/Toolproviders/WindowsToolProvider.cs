using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Net.NetworkInformation;
using System.Text;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Threading;
using SYNEFEN.Remote.Lib;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Audit;
using SYNEFEN.Remote.Lib.Windows;
using SYNEFEN.Remote.SignalR.Client.Platform;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Claims;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    public partial class WindowsToolProvider : ToolProvider
    {
        private List<AgentToolResultChunk> AdObjectTable(List<AdObject> objects, bool withLinkAdded = false)
        {
            var rows = objects.Select(o =>
            {
                var row = new List<string>
                {
                    o.Name, o.Type, o.Status, o.Description, o.Dn, o.LastLogon,
                    o.Locked ? "true" : string.Empty, o.Sam, o.Upn, o.IsPrimaryGroup ? "true" : string.Empty
                };
                // A LinkAdded cell is added only together with its column below, so every row
                // stays as wide as the header.
                if (withLinkAdded) row.Add(o.LinkAdded);
                return row;
            }).ToList();
            var cols = new List<string> { "Name", "Type", "Status", "Description", "DistinguishedName", "LastLogon", "Locked", "SamAccountName", "UserPrincipalName", "PrimaryGroup" };
            if (withLinkAdded) cols.Add("LinkAdded");
            return ChunkTable("active-directory", cols, rows);
        }

        private List<AgentToolResultChunk> AdAttrHistoryTable(ActiveDirectoryManager.AdAttrHistory history)
        {
            if (!history.Available) return AdHistoryStatus("unavailable");
            var rows = history.Rows.Select(r => new List<string> { r.Attribute, r.Changed, r.ValueState, r.DomainController, r.Version, r.Group }).ToList();
            return ChunkTable("active-directory", new List<string> { "Attribute", "Changed", "ValueState", "DomainController", "Version", "Group" }, rows);
        }

        private List<AgentToolResultChunk> AdHistoryStatus(string status)
        {
            return ChunkTable("active-directory", new List<string> { "Status" }, new List<List<string>> { new List<string> { status } });
        }

        private List<AgentToolResultChunk> AdGpoTable(List<GpoLink> links)
        {
            var rows = links.Select(g => new List<string> { g.Name, g.Enabled ? "Enabled" : "Disabled", g.Enforced ? "Enforced" : "", g.Scope, g.Guid }).ToList();
            return ChunkTable("active-directory", new List<string> { "GPO", "Link", "Enforced", "Linked at", "GUID" }, rows);
        }

        private static List<AgentToolResultChunk> AdKeyValue(List<KeyValuePair<string, string>> pairs)
        {
            return KeyValueChunks("active-directory", pairs);
        }

        // Label/value pairs packed to the transport's size ceiling. A chunk never splits a pair, and a value too large for
        // transport is cut, with the count of values it held.
        private static List<AgentToolResultChunk> KeyValueChunks(string toolId, List<KeyValuePair<string, string>> pairs)
        {
            var chunks = new List<AgentToolResultChunk>();
            var current = new List<AgentToolPair>();
            int currentBytes = 0;
            void Flush(bool isLast)
            {
                chunks.Add(new AgentToolResultChunk { ToolId = toolId, Kind = AgentToolResultKind.KeyValue, Pairs = current, IsLast = isLast });
                current = new List<AgentToolPair>();
                currentBytes = 0;
            }
            foreach (var pair in pairs)
            {
                string key = pair.Key ?? string.Empty;
                string value = TruncateForTransport(pair.Value ?? string.Empty);
                // Each pair is charged its UTF-8 byte sizes plus 24 bytes of overhead. For
                // example, a 10-byte label with a 30-byte value costs 64 bytes.
                int pairBytes = Encoding.UTF8.GetByteCount(key) + Encoding.UTF8.GetByteCount(value) + 24;
                // The Count check lets a single pair above the 24576-byte budget still be sent,
                // alone in its own chunk, rather than producing an empty chunk ahead of it.
                if (current.Count > 0 && currentBytes + pairBytes > 24576) Flush(false);
                current.Add(new AgentToolPair(key, value));
                currentBytes += pairBytes;
            }
            // The final flush always runs. Empty input still yields one chunk, with no pairs and
            // marked last, so the console always sees an end.
            Flush(true);
            return chunks;
        }

        // No value runs away: one past the per-cell ceiling is cut, since a one-line grid cell was never the place for it.
        private static string TruncateForTransport(string value)
        {
            // The ceiling is in UTF-8 bytes, but the cut below is made in characters. For example,
            // a 10,000-character ASCII value becomes its first 8,192 characters, then is trimmed
            // back to the last "; " before that point.
            if (Encoding.UTF8.GetByteCount(value) <= 8192) return value;
            var cut = value.Substring(0, Math.Min(value.Length, 8192));
            // Back up to the last separator so the operator is not shown half of a value.
            var lastBreak = cut.LastIndexOf("; ", StringComparison.Ordinal);
            // With no separator, or one only at position 0, the 8,192-character cut is kept as it
            // is.
            if (lastBreak > 0) cut = cut.Substring(0, lastBreak);
            // The count covers every value in the original text, not just those still shown. For
            // example, "a; b; c" counts 3.
            int values = value.Split(new[] { "; " }, StringSplitOptions.None).Length;
            return cut + $"; {"… (truncated,"} {values} values)";
        }

        private static List<AgentToolResultChunk> AdOk()
        {
            return AdText("OK");
        }

        private static List<AgentToolResultChunk> AdLines(params string[] lines)
        {
            return new List<AgentToolResultChunk>
            {
                new AgentToolResultChunk { ToolId = "active-directory", Kind = AgentToolResultKind.Text, Lines = lines.ToList(), IsLast = true }
            };
        }

        private static List<AgentToolResultChunk> AdText(string line)
        {
            return new List<AgentToolResultChunk>
            {
                new AgentToolResultChunk { ToolId = "active-directory", Kind = AgentToolResultKind.Text, Lines = new List<string> { line }, IsLast = true }
            };
        }

        private static List<AgentToolResultChunk> AdErr(string message)
        {
            return new List<AgentToolResultChunk>
            {
                new AgentToolResultChunk { ToolId = "active-directory", Kind = AgentToolResultKind.Text, Error = message, IsLast = true }
            };
        }

        /// <summary>
        /// Runs one directory operation over the connection held for the requested identity (the signed-in operator or this
        /// machine), binding one on first use and rebinding when the held one has gone. Each identity's connection has its own
        /// gate, held for the whole operation; when another operation holds it, this one binds a connection of its own instead
        /// of waiting.
        /// </summary>
        private T WithDirectory<T>(bool asOperator, bool retryOnDrop, Func<ActiveDirectoryManager, T> work)
        {
            var slot = asOperator ? _adOperatorSlot : _adMachineSlot;
            // TryEnter does not wait. If another operation holds this identity's gate, the request
            // gets its own connection at once instead of queueing. That connection never enters
            // the slot, is disposed by the using block, and gets no rebind-and-retry when it
            // drops.
            if (!Monitor.TryEnter(slot.Gate))
            {
                // Another operation holds this connection; queueing behind it would turn this request into a wait, so it binds its own.
                log.Debug($"{sessionId}: the shared directory connection is busy - binding one for this request");
                using (var dedicated = ConnectDirectory(asOperator)) return work(dedicated);
            }
            try
            {
            // The key is computed under the gate, so the key check and the bind below see one
            // consistent slot.
            var key = DirectoryKey(asOperator);
            var manager = TakeDirectory(slot, key, asOperator);
            try
            {
                // Run under the gate, so no other user of this slot can dispose the manager while it is in use.
                var result = work(manager);
                slot.LastUsedUtc = DateTime.UtcNow;
                return result;
            }
            // A connection lost under the operation is rebound and the operation asked once more, when the caller allows a retry.
            catch (Exception ex) when (retryOnDrop && IsConnectionLost(ex))
            {
                log.Info($"{sessionId}: the directory connection was closed under us ({ex.GetType().Name}); rebinding and asking once more");
                // The slot is emptied before TakeDirectory runs, so TakeDirectory always binds a
                // new connection instead of handing back the dead one.
                DropDirectory(slot);
                var rebound = TakeDirectory(slot, key, asOperator);
                try
                {
                    var result = work(rebound);
                    slot.LastUsedUtc = DateTime.UtcNow;
                    return result;
                }
                // A connection that dies again is not retried a second time; the operator hears it the way they hear any other.
                catch (Exception retryEx) when (IsConnectionLost(retryEx))
                {
                    log.Debug($"{sessionId}: the rebound directory connection failed as well - dropping it");
                    DropDirectory(slot);
                    throw;
                }
            }
            // A lost connection is dropped, so the next use binds afresh rather than meeting the same dead connection.
            catch (Exception ex) when (IsConnectionLost(ex))
            {
                DropDirectory(slot);
                throw;
            }
            finally
            {
                // If the credential changed while the operation ran (sign in, sign out or expiry), the held connection no longer
                // matches the current key; discard it rather than keep it.
                if (slot.Manager != null && slot.Key != DirectoryKey(asOperator))
                {
                    log.Debug($"{sessionId}: the directory credential changed mid-request - dropping the connection it was bound with");
                    DropDirectory(slot);
                }
            }
            }
            finally { Monitor.Exit(slot.Gate); }
        }

        /// <summary>
        /// The connection this identity works over: the held one when its key still matches and it still answers, otherwise a
        /// new one. A connection that has sat unused past IdleProbeAfter is probed before it is trusted.
        /// </summary>
        private ActiveDirectoryManager TakeDirectory(AdConnectionSlot slot, string key, bool asOperator)
        {
            if (slot.Manager != null && !string.Equals(slot.Key, key, StringComparison.Ordinal))
                DropDirectory(slot);
            // Only a connection idle longer than IdleProbeAfter costs an IsAlive round trip. A
            // recently used one is taken on trust, and a drop during the work is left to
            // WithDirectory's retry.
            if (slot.Manager != null && DateTime.UtcNow - slot.LastUsedUtc > IdleProbeAfter
                && !slot.Manager.IsAlive())
            {
                log.Debug($"{sessionId}: the idle directory connection is gone - rebinding");
                DropDirectory(slot);
            }
            if (slot.Manager == null)
            {
                slot.Manager = ConnectDirectory(asOperator);
                slot.Key = key;
                log.Debug($"{sessionId}: bound to {slot.Manager.Server} as {(asOperator ? "the signed-in operator" : "this machine")}");
            }
            // Taking a connection counts as use, so the next take within IdleProbeAfter skips the
            // probe.
            slot.LastUsedUtc = DateTime.UtcNow;
            return slot.Manager;
        }

        private ActiveDirectoryManager ConnectDirectory(bool asOperator)
        {
            var manager = asOperator
                ? (_adCredential == null
                    ? throw new InvalidOperationException("Active Directory sign-in required.")
                    : ActiveDirectoryManager.ConnectAsOperator(computerDomain, _adCredential.User, _adCredential.Password, _adCredential.Server))
                : ActiveDirectoryManager.ConnectAsMachineAccount(computerDomain);
            manager.Note = message => log.Info($"{sessionId}: {message}");
            return manager;
        }

        private void DropDirectory(AdConnectionSlot slot)
        {
            // Errors from Dispose are swallowed, so the slot is always cleared even when the
            // connection was already broken.
            try { slot.Manager?.Dispose(); } catch { }
            slot.Manager = null;
            // An empty key never equals a built key, which always starts with "machine|" or "op|".
            slot.Key = string.Empty;
        }

        // Includes the credential generation, so a connection is only reused under the credential it was bound with.
        private string DirectoryKey(bool asOperator)
        {
            // The generation is read with Volatile because CloseDirectoryConnections bumps it from
            // another thread with Interlocked.
            var generation = Volatile.Read(ref _adCredentialGeneration);
            if (!asOperator) return $"machine|{generation}|{computerDomain}";
            return $"op|{generation}|{_adCredential?.User}|{_adCredential?.Server}|{computerDomain}";
        }

        // Clears the cached GPO names on every other identity's connection.
        private void ForgetGpoNamesElsewhere(AdConnectionSlot mine)
        {
            foreach (var other in new[] { _adMachineSlot, _adOperatorSlot })
                if (!ReferenceEquals(other, mine)) other.Manager?.ForgetGpoNames();
        }

        /// <summary>
        /// Bumps the credential generation and drops every identity's connection that is not in use, because removing the
        /// credential removes who those connections answer to. A connection in use is dropped by its own operation when it sees
        /// the key change.
        /// </summary>
        private void CloseDirectoryConnections()
        {
            // The generation is bumped before any slot is touched. Any operation still running
            // then sees its key change in its finally block, even when the slot below is skipped.
            Interlocked.Increment(ref _adCredentialGeneration);
            foreach (var slot in new[] { _adMachineSlot, _adOperatorSlot })
            {
                // IsEntered covers the case where this thread already holds the gate, because the
                // sign-out runs from inside an operation. Dropping here would pull the manager out
                // from under that operation; its own finally drops it once it sees the new
                // generation. A failed TryEnter means another thread holds the gate, and the same
                // rule applies.
                if (Monitor.IsEntered(slot.Gate) || !Monitor.TryEnter(slot.Gate)) continue;
                try { DropDirectory(slot); }
                finally { Monitor.Exit(slot.Gate); }
            }
        }

        // True when the failure means the connection itself is gone, so the caller rebinds once. A server-side refusal of the
        // operation (NoSuchObject, insufficient access, a name collision) proves the connection is fine and is surfaced as it arrived.
        private static bool IsConnectionLost(Exception ex)
        {
            const int LdapBusy = 51, LdapUnavailable = 52, LdapServerDown = 81, LdapConnectError = 91;
            for (var e = ex; e != null; e = e.InnerException)
            {
                // The inner-exception chain is walked from the outside in, and the first match
                // decides. A DirectoryOperationException anywhere before a socket or IO error
                // makes the whole failure count as a refusal, not a lost connection.
                if (e is DirectoryOperationException) return false;
                // Only these four LDAP result codes count as a lost connection. Any other
                // LdapException is surfaced as it arrived.
                if (e is LdapException le) { int c = le.ErrorCode; if (c == LdapBusy || c == LdapUnavailable || c == LdapServerDown || c == LdapConnectError) return true; }
                if (e is SocketException || e is System.IO.IOException) return true;
                // A connection already disposed is as gone as one that dropped.
                if (e is System.ObjectDisposedException) return true;
            }
            return false;
        }

        private static ChangeLogWriter ChangeLog => SharedChangeLog.Value;

        private static ChangeLogWriter CreateChangeLog()
        {
            var userSid = UserScopeSid();
            // When running as SYSTEM, or when the identity cannot be read, the log goes to the
            // shared default folder with the trusted lock and the event sink. Otherwise each user
            // gets their own folder, and a global mutex named after their SID, so separate users
            // never share a lock.
            if (userSid is null)
                return new ChangeLogWriter(new ChangeLogOptions
                {
                    Folder = ChangeLogOptions.DefaultFolder,
                    SecureFolder = dir => ChangeLogFolderAcl.Secure(dir, message => log.Info($"change log: {message}")),
                    TrustedLock = true,
                    EventSink = new WindowsChangeLogEventSink(),
                    Warn = message => log.Warn(message),
                    Info = message => log.Info(message),
                    Exe = DescribeThisExe(), Pid = Compat.ProcessId,
                });
            return new ChangeLogWriter(new ChangeLogOptions
            {
                Folder = ChangeLogOptions.UserFolder,
                MutexName = @"Global\SYNEFENRemote-audit-user-" + userSid,
                UserLockSid = userSid,
                SecureFolder = ChangeLogFolderAcl.SecureUserFolder,
                Warn = message => log.Warn(message),
                Info = message => log.Info(message),
                Exe = DescribeThisExe(), Pid = Compat.ProcessId,
            });
        }

        // The current Windows identity's SID; null when running as SYSTEM or when it cannot be read.
        private static string UserScopeSid()
        {
            // Any failure reading the identity falls back to null, and so to the machine-wide log.
            try { using var identity = WindowsIdentity.GetCurrent(); return identity.IsSystem ? null : identity.User?.Value; }
            catch (Exception) { return null; }
        }

        // How this build identifies itself in change-log entries.
        private static string DescribeThisExe()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetEntryAssembly();
                string informational = assembly?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                string semanticFallback = assembly?.GetName().Version?.ToString(3);
                // The informational version is passed first, with the three-part assembly version
                // as the fallback. If anything throws, the fixed name below is used.
                return ChangeLogPolicy.DescribeExe(Path.GetFileName(Compat.ProcessPath), informational, semanticFallback);
            }
            catch (Exception) { return "SYNEFENRemote"; }
        }

        // Assembles a record's telling parts.
        private ChangeLogEntry NewEntry(string tool, string action, string phase)
        {
            var entry = new ChangeLogEntry
            {
                OpId = Guid.NewGuid().ToString("D"),
                Phase = phase,
                SessionId = string.IsNullOrEmpty(sessionId) ? null : sessionId,
                SessionType = string.IsNullOrEmpty(type) ? null : type,
                Channel = ToolCallContext.Channel,
                RequestId = ToolCallContext.RequestId,
                Tool = tool,
                Action = action,
            };
            // Active Directory entries carry no MCP tool name; every other tool records the one it was called through.
            if (!string.Equals(tool, "active-directory", StringComparison.Ordinal))
                entry.McpTool = ToolCallContext.McpTool;
            return entry;
        }

        // An entry stamped with Active Directory's tool id.
        private ChangeLogEntry NewAdEntry(string action, string phase)
        {
            return NewEntry("active-directory", action, phase);
        }

        // Journals one Active Directory write made under the operator's credential: a begin record, the directory call and its
        // result, all through AdAuditFlow.
        private List<AgentToolResultChunk> AdAuditedWrite(string action, Dictionary<string, string> p, ActiveDirectoryManager ad)
        {
            var begin = NewAdEntry(action, "begin");
            begin.BindKind = "operator-credential";
            // The verified audit name when known, otherwise the name the operator signed in with.
            begin.BindAs = _adCredential?.AuditName ?? _adCredential?.User;

            // Collects the group memberships the dispatched write added.
            var membershipsAdded = new List<string>();
            return AdAuditFlow.Run(action, p, begin,
                ad,
                ChangeLog.Append,
                () => AdDispatch(action, p, ad, true, membershipsAdded),
                IsConnectionLost,
                membershipsAdded);
        }

        // Stepwise variant for copy-user and copy-group: every step runs over the same directory connection and is journalled
        // against the same begin record.
        private List<AgentToolResultChunk> AdAuditedCopy(string action, Dictionary<string, string> p, ActiveDirectoryManager ad)
        {
            var begin = NewAdEntry(action, "begin");
            begin.BindKind = "operator-credential";
            begin.BindAs = _adCredential?.AuditName ?? _adCredential?.User;
            // Any action other than copy-user is run as a group copy.
            if (action == "copy-user")
            {
                // The password is looked up once and handed to the step planner. When the request
                // has none, it stays null.
                p.TryGetValue("password", out var password);
                return AdAuditFlow.RunSteps(action, p, begin, ad, ChangeLog.Append,
                    () => ad.PrepareCopyUser(p), AdChangeDescriber.DescribeCopyUserBegin,
                    (plan, onStep) => ad.ExecuteCopyUser(plan, password, onStep, IsConnectionLost),
                    IsConnectionLost, steps => ChunkTable("active-directory", AdCopyPolicy.StepColumns.ToList(), AdCopyPolicy.Rows(steps)));
            }
            return AdAuditFlow.RunSteps(action, p, begin, ad, ChangeLog.Append,
                () => ad.PrepareCopyGroup(p), AdChangeDescriber.DescribeCopyGroupBegin,
                (plan, onStep) => ad.ExecuteCopyGroup(plan, onStep, IsConnectionLost),
                IsConnectionLost, steps => ChunkTable("active-directory", AdCopyPolicy.StepColumns.ToList(), AdCopyPolicy.Rows(steps)));
        }

        // The result record for a write that failed, classified from the exception.
        private string AdAuditFailedWrite(string action, Dictionary<string, string> p, Exception ex, string text)
        {
            return AdAuditFlow.FailedText(ex, text, () =>
            {
                var failed = NewAdEntry(action, "result");
                failed.BindKind = "operator-credential";
                failed.BindAs = _adCredential?.AuditName ?? _adCredential?.User;
                // The result names the audited domain controller when known, else the server the
                // operator signed in against.
                failed.Dc = _adCredential?.AuditDc ?? _adCredential?.Server;
                AdChangeDescriber.DescribeBegin(failed, action, p, null);
                AdChangeDescriber.Apply(failed, AdChangeDescriber.Classify(action, p, ex, false));
                return failed;
            }, ChangeLog.Append);
        }

        // The result record for a refused write; null when it was written, otherwise the reason it was not.
        private string AdAuditDenied(string action, Dictionary<string, string> p, string error, string note)
        {
            var result = NewAdEntry(action, "result");
            AdChangeDescriber.DescribeDenied(result, action, p, _adCredential != null,
                _adCredential?.AuditName ?? _adCredential?.User, _adCredential?.AuditDc ?? _adCredential?.Server, error, note);
            var landed = ChangeLog.Append(result);
            // Null means the record was written; otherwise the writer's reason is returned for the
            // caller to report.
            return landed.Ok ? null : landed.Reason;
        }

        private string AdAuditSignIn(string typedUser, string server, string canonical, string dc, string error)
        {
            var entry = NewAdEntry("sign-in", "result");
            AdChangeDescriber.DescribeSignIn(entry, typedUser, server, canonical, dc, error);
            var written = ChangeLog.Append(entry);
            return written.Ok ? null : written.Reason;
        }

        private string AdAuditSignOut(OperatorCredential held, string note)
        {
            var entry = NewAdEntry("sign-out", "result");
            AdChangeDescriber.DescribeSignOut(entry, held.AuditName ?? held.User, held.AuditDc ?? held.Server, note);
            var written = ChangeLog.Append(entry);
            return written.Ok ? null : written.Reason;
        }

        private List<AgentToolResultChunk> AdChangeLogRead(Dictionary<string, string> p)
        {
            return ChangeLogChunks("active-directory", ChangeLogTool.List(p, ChangeLog.Folder, ChangeLogQuery.AdTools));
        }

        private List<AgentToolResultChunk> AdChangeLogVerify()
        {
            return AdKeyValue(ChangeLogReader.Verify(ChangeLog.Folder).ToPairs());
        }

        private List<AgentToolResultChunk> AdChangeLogStatus()
        {
            return AdKeyValue(ChangeLog.Probe().ToPairs());
        }

        // The standalone change-log tool.
        private List<AgentToolResultChunk> BuildChangeLogTool(Dictionary<string, string> p)
        {
            return ChangeLogChunks("change-log", ChangeLogTool.Run(p, ChangeLog.Folder, () => ChangeLog.Probe()));
        }

        private List<AgentToolResultChunk> ChangeLogChunks(string toolId, ChangeLogAnswer answer)
        {
            if (answer.Error != null)
                return new List<AgentToolResultChunk> { new AgentToolResultChunk { ToolId = toolId, Kind = AgentToolResultKind.Text, Error = answer.Error, IsLast = true } };
            if (answer.Pairs != null)
                return KeyValueChunks(toolId, answer.Pairs);
            var chunks = ChunkTable(toolId, ChangeLogQuery.Columns.ToList(), answer.Rows);
            // The cursor rides on the last chunk only, so the console reads it once the table is
            // complete.
            if (answer.Cursor != null) chunks[chunks.Count - 1].Cursor = answer.Cursor;
            return chunks;
        }

        private List<AgentToolResultChunk> BuildLocalUsers()
        {
            var rows = new List<List<string>>();
            try
            {
                foreach (var u in LocalAccountsUtility.GetLocalUsers())
                    rows.Add(new List<string> { u.Name, u.FullName, LocalUserStatus(u), u.PasswordNeverExpires ? "Yes" : "No", u.Description });
            }
            catch (Exception ex) { log.Warn($"{sessionId}: Could not enumerate local users", ex); }
            // Sorting happens after the catch, so users read before a failure are still listed, in
            // name order. A failure before any user leaves an empty table with headers.
            rows = rows.OrderBy(r => r[0], StringComparer.OrdinalIgnoreCase).ToList();
            return ChunkTable("local-users", new List<string> { "Username", "Full name", "Status", "Password never expires", "Description" }, rows);
        }

        private static string LocalUserStatus(LocalAccountsUtility.LocalUserEntry u)
        {
            var status = u.Disabled ? "Disabled" : "Enabled";
            // A locked account keeps its enabled or disabled state, for example "Enabled, Locked".
            return u.LockedOut ? status + ", Locked" : status;
        }

    }
}
