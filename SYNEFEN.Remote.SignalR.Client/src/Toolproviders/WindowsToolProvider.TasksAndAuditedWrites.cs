/*
 * Provides a remote agent's Windows tools for searching the registry, listing and controlling
 * scheduled tasks, and wrapping write operations in change-log auditing. RegFind walks registry
 * keys depth-first from one path or from every hive and returns matching keys, value names and
 * data as table chunks. The scheduled-task methods read tasks through TaskService.Instance. Run,
 * enable and disable record before and after facts into the active ToolAuditScope.
 * AuditedToolWrite ties the audit pieces together: it gates the write, builds a "begin" entry with
 * bind and identity details, and optionally takes the signed-in user's token. It then hands
 * before-read, write and after-read steps to ToolAuditFlow.Run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.Protocols;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using System.Runtime.Versioning;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.Lib.Windows;
using SYNEFEN.Remote.SignalR.Client.Audit;
using SYNEFEN.Remote.SignalR.Client.Toolproviders.DhcpServer;
using SYNEFEN.Remote.SignalR.Client.Toolproviders.DnsServer;
using SYNEFEN.Remote.SignalR.Client.Toolproviders.WsusServer;
using ScheduledTask = Microsoft.Win32.TaskScheduler.Task;
using TaskService = Microsoft.Win32.TaskScheduler.TaskService;
using TaskTrigger = Microsoft.Win32.TaskScheduler.Trigger;
using TaskAction = Microsoft.Win32.TaskScheduler.Action;
using ExecAction = Microsoft.Win32.TaskScheduler.ExecAction;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    public partial class WindowsToolProvider : ToolProvider
    {
        /// <summary>
        /// Byte cap of 8 MiB (8 × 1024 × 1024 = 8,388,608) passed to ToolAuditReads.Read when
        /// ReadBeforeWrite captures the prior state of a file copy, move, delete or write.
        /// </summary>
        private const long BeforeReadContentLimit = 8L * 1024 * 1024;

        /// <summary>
        /// Searches the registry with an explicit stack, so the walk is depth-first and needs no
        /// recursion. Each popped key can yield a "Key" row for its leaf name and one "Value" or
        /// "Data" row per value. The search stops early at the row limit or after 60,000 keys.
        /// </summary>
        private List<AgentToolResultChunk> RegFind(Dictionary<string, string> p)
        {
            string query = p.GetValueOrDefault("query") ?? string.Empty;
            if (string.IsNullOrEmpty(query))
                return Err("Enter a search term");

            // The three search scopes are on unless the parameter is exactly "false", while
            // matchCase and wholeString below are off unless exactly "true".
            bool searchKeys = p.GetValueOrDefault("keys") != "false";
            bool searchValues = p.GetValueOrDefault("values") != "false";
            bool searchData = p.GetValueOrDefault("data") != "false";
            bool matchCase = p.GetValueOrDefault("matchCase") == "true";
            bool wholeOnly = p.GetValueOrDefault("wholeString") == "true";
            // Row cap: "50" gives 50, "5000" is clamped to 1000, and a missing, non-numeric, zero
            // or negative value gives 200.
            int limit = int.TryParse(p.GetValueOrDefault("limit"), out int requested) && requested > 0
                ? Math.Min(requested, 1000)
                : 200;
            StringComparison cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            string start = p.GetValueOrDefault("path") ?? string.Empty;

            var pending = new Stack<string>();
            // With no start path every hive root is pushed; being a stack, the last hive in Hives
            // is searched first.
            if (string.IsNullOrWhiteSpace(start))
            {
                foreach (var hive in Hives)
                    pending.Push(hive.Item1);
            }
            else
            {
                pending.Push(NormalizeRoot(start));
            }

            var rows = new List<List<string>>();
            int visited = 0;
            bool truncated = false;
            while (pending.Count > 0)
            {
                // The caps are checked before each pop, so truncation is only flagged while keys
                // remain to be searched.
                if (rows.Count >= limit || visited >= 60000)
                {
                    truncated = true;
                    break;
                }
                string path = pending.Pop();
                // Counted before opening, so keys that fail to open still use up the 60,000-key
                // budget.
                visited++;

                RegistryKey key;
                try
                {
                    // Keys that cannot be opened, for example because access is denied, are
                    // skipped without a row and their subkeys are never reached.
                    key = OpenKey(path, false, true);
                }
                catch
                {
                    continue;
                }

                using (key)
                {
                    if (searchKeys)
                    {
                        // Only the leaf is matched, so "HKLM\SOFTWARE\Foo" is tested as "Foo"; a
                        // bare root path without a backslash is tested whole.
                        string keyName = path.Contains('\\') ? path.Substring(path.LastIndexOf('\\') + 1) : path;
                        if (Matches(keyName))
                            rows.Add(new List<string> { path, "Key", keyName, string.Empty });
                    }

                    // Value scanning is skipped once key matches alone have filled the limit.
                    if ((searchValues | searchData) && rows.Count < limit)
                    {
                        string[] valueNames;
                        try
                        {
                            valueNames = key.GetValueNames();
                        }
                        catch
                        {
                            // An unreadable value list still lets the subkeys below be walked.
                            valueNames = Array.Empty<string>();
                        }

                        foreach (string valueName in valueNames)
                        {
                            if (rows.Count >= limit)
                            {
                                truncated = true;
                                break;
                            }
                            RegistryValueKind kind = RegistryEdits.KindOf(key, valueName);
                            // Data is read unexpanded, so an expandable string is matched as
                            // stored, with its %VAR% tokens intact.
                            object data = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                            string display = FormatData(data, kind);
                            // The default value has an empty name; it is shown and matched as
                            // "(Default)".
                            string shownName = valueName.Length == 0 ? "(Default)" : valueName;
                            // A value gives at most one row: a name match wins, so a value whose
                            // name and data both match is reported only as "Value".
                            if (searchValues && Matches(shownName))
                            {
                                rows.Add(new List<string> { path, "Value", shownName, ClipData(display) });
                            }
                            else if (searchData)
                            {
                                // Data is tested in both its display and editable renderings, so a
                                // match in either form counts.
                                if (Matches(display) || Matches(EditableData(data, kind)))
                                    rows.Add(new List<string> { path, "Data", shownName, ClipData(display) });
                            }
                        }
                    }

                    try
                    {
                        // Subkeys are pushed after the current key is handled; the last subkey
                        // name is popped first.
                        foreach (string subKey in key.GetSubKeyNames())
                            pending.Push(path + "\\" + subKey);
                    }
                    catch
                    {
                    }
                }
            }

            // Truncation is signalled to the caller by the "truncated" cursor on the final chunk.
            var chunks = ChunkTable("registry", new List<string> { "Key", "Match", "Name", "Data" }, rows);
            if (truncated)
                chunks[chunks.Count - 1].Cursor = "truncated";
            return chunks;

            // Null text never matches. In whole-string mode the entire text must equal the query;
            // otherwise a substring is enough, and both use the case rule chosen above.
            bool Matches(string text) =>
                text is not null && (wholeOnly ? string.Equals(text, query, cmp) : text.Contains(query, cmp));
        }

        /// <summary>
        /// Display text longer than 256 characters keeps its first 256 and gains an ellipsis, so a
        /// 300-character value comes back as 257 characters.
        /// </summary>
        private static string ClipData(string display)
        {
            if (display.Length > 256)
                return display.Substring(0, 256) + "…";
            return display;
        }

        /// <summary>
        /// Opens the hive's 64-bit view and creates or opens the sub-path for writing; with no
        /// sub-path the hive's base key itself is returned. The caller disposes the result.
        /// </summary>
        private static RegistryKey CreateKeyPath(string fullPath)
        {
            var (hive, subPath) = SplitPath(fullPath);
            RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            if (!string.IsNullOrEmpty(subPath))
                return baseKey.CreateSubKey(subPath, true);
            return baseKey;
        }

        /// <summary>
        /// Deletes a key and everything under it, as a best effort. Trailing backslashes are
        /// trimmed first. A path with no backslash, such as a bare hive, is left alone. A missing
        /// leaf is not an error, and any other failure is swallowed.
        /// </summary>
        private static void TryDeleteKey(string fullPath)
        {
            try
            {
                string trimmed = fullPath.TrimEnd('\\');
                int cut = trimmed.LastIndexOf('\\');
                if (cut < 0)
                    return;
                string parent = trimmed.Substring(0, cut);
                string leaf = trimmed.Substring(cut + 1);
                using (RegistryKey parentKey = OpenKey(parent, true, false))
                {
                    parentKey.DeleteSubKeyTree(leaf, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lists every scheduled task as one row, sorted by path without regard to case. A task
        /// whose properties throw is logged and skipped. A failure to enumerate at all returns a
        /// single error result instead of a table.
        /// </summary>
        private List<AgentToolResultChunk> BuildScheduledTasks()
        {
            var rows = new List<List<string>>();
            try
            {
                foreach (ScheduledTask task in TaskService.Instance.AllTasks)
                {
                    try
                    {
                        rows.Add(new List<string>
                        {
                            task.Path,
                            task.State.ToString(),
                            FormatTaskTime(task.NextRunTime),
                            FormatTaskTime(task.LastRunTime),
                            FormatTaskResult(task.LastTaskResult),
                            SafeTaskAuthor(task)
                        });
                    }
                    catch (Exception e)
                    {
                        log.Debug(sessionId + ": Skipping a scheduled task that could not be read: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                log.Warn(sessionId + ": Could not enumerate scheduled tasks", e);
                return new List<AgentToolResultChunk>
                {
                    ActionResult("scheduled-tasks", null, "Could not read scheduled tasks: " + e.Message)
                };
            }

            rows = rows.OrderBy(r => r[0], StringComparer.OrdinalIgnoreCase).ToList();
            return ChunkTable("scheduled-tasks",
                new List<string> { "Task", "Status", "Next Run", "Last Run", "Last Result", "Author" }, rows);
        }

        /// <summary>
        /// Returns the details of one task, addressed by its full path in the "name" parameter, as
        /// a single key/value chunk marked last. Each field is read through Add, so one property
        /// that throws drops only its own row.
        /// </summary>
        private List<AgentToolResultChunk> BuildScheduledTaskDetails(Dictionary<string, string> parameters)
        {
            if (!parameters.TryGetValue("name", out string path) || string.IsNullOrWhiteSpace(path))
            {
                return new List<AgentToolResultChunk>
                {
                    ActionResult("scheduled-tasks", null, "A task path is required.")
                };
            }

            ScheduledTask task;
            try
            {
                task = TaskService.Instance.GetTask(path);
            }
            catch (Exception e)
            {
                log.Warn(sessionId + ": Could not read scheduled task '" + path + "'", e);
                return new List<AgentToolResultChunk>
                {
                    ActionResult("scheduled-tasks", null, "Could not read task '" + path + "': " + e.Message)
                };
            }
            // A lookup that finds nothing is reported as "Task not found" rather than as a read
            // error.
            if (task is null)
            {
                return new List<AgentToolResultChunk>
                {
                    ActionResult("scheduled-tasks", null, "Task not found: " + path)
                };
            }

            var chunk = new AgentToolResultChunk
            {
                ToolId = "scheduled-tasks",
                Kind = AgentToolResultKind.KeyValue,
                IsLast = true
            };

            Add("Name", () => task.Name);
            Add("Path", () => task.Path);
            Add("State", () => task.State.ToString());
            Add("Enabled", () => task.Enabled.ToString());
            Add("Hidden", () => task.Definition.Settings.Hidden.ToString());
            Add("Next Run", () => FormatTaskTime(task.NextRunTime));
            Add("Last Run", () => FormatTaskTime(task.LastRunTime));
            Add("Last Result", () => FormatTaskResult(task.LastTaskResult));
            Add("Missed Runs", () => task.NumberOfMissedRuns.ToString(CultureInfo.InvariantCulture));
            Add("Author", () => task.Definition.RegistrationInfo.Author);
            Add("Description", () => task.Definition.RegistrationInfo.Description);
            Add("Registered", () => FormatTaskTime(task.Definition.RegistrationInfo.Date));
            Add("Run As", () => task.Definition.Principal.UserId);
            Add("Run Level", () => task.Definition.Principal.RunLevel.ToString());
            Add("Logon Type", () => task.Definition.Principal.LogonType.ToString());

            try
            {
                // Triggers are numbered from 1 in definition order ("Trigger 1", "Trigger 2").
                // This catch covers failures of the enumeration itself; a trigger that fails to
                // format is handled by Add.
                int triggerNumber = 0;
                foreach (TaskTrigger trigger in task.Definition.Triggers)
                {
                    triggerNumber++;
                    Add($"Trigger {triggerNumber}", () => FormatTaskTrigger(trigger));
                }
            }
            catch (Exception e)
            {
                log.Debug($"{sessionId}: Could not read triggers for '{path}': {e.Message}");
            }

            try
            {
                int actionNumber = 0;
                // Actions are numbered the same way, and a failure part-way keeps the rows already
                // added.
                foreach (TaskAction action in task.Definition.Actions)
                {
                    actionNumber++;
                    Add($"Action {actionNumber}", () => FormatTaskAction(action));
                }
            }
            catch (Exception e)
            {
                log.Debug($"{sessionId}: Could not read actions for '{path}': {e.Message}");
            }

            return new List<AgentToolResultChunk> { chunk };

            // Runs the reader at once; a null result becomes an empty string. A throwing reader is
            // logged and leaves no row. Rows is created on the first successful read, so it stays
            // null if every read fails.
            void Add(string label, Func<string> read)
            {
                string value;
                try
                {
                    value = read() ?? "";
                }
                catch (Exception e)
                {
                    log.Debug($"{sessionId}: Could not read '{label}' for '{path}': {e.Message}");
                    return;
                }
                (chunk.Rows ??= new List<List<string>>()).Add(new List<string> { label, value });
            }
        }

        /// <summary>
        /// Shows the trigger type followed by "@" and the start time, for example "Daily @ " plus
        /// the formatted start. With no usable start it shows the type alone, and if reading throws
        /// it falls back to the trigger's ToString.
        /// </summary>
        private static string FormatTaskTrigger(TaskTrigger trigger)
        {
            try
            {
                string start = FormatTaskTime(trigger.StartBoundary);
                return start.Length > 0
                    ? $"{trigger.TriggerType} @ {start}"
                    : trigger.TriggerType.ToString();
            }
            catch
            {
                return trigger.ToString();
            }
        }

        private static string FormatTaskAction(TaskAction action)
        {
            // Executable actions show the program path and arguments joined by a space; Trim
            // removes the trailing space when there are no arguments.
            if (action is ExecAction exec)
                return (exec.Path + " " + exec.Arguments).Trim();
            return action.ToString();
        }

        /// <summary>
        /// Years up to 1900, such as DateTime.MinValue, count as "never" and give an empty string;
        /// other times use an invariant "yyyy-MM-dd HH:mm:ss" format.
        /// </summary>
        private static string FormatTaskTime(DateTime value)
        {
            if (value.Year > 1900)
                return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return "";
        }

        /// <summary>
        /// Zero is shown as "0". Any other code is shown as eight hex digits of its 32-bit pattern,
        /// so 1 gives "0x00000001" and -1 gives "0xFFFFFFFF".
        /// </summary>
        private static string FormatTaskResult(int result)
        {
            if (result != 0)
                return $"0x{result:X8}";
            return "0";
        }

        /// <summary>
        /// Keeps the listing row even when the task definition cannot be read, by returning an
        /// empty author.
        /// </summary>
        private static string SafeTaskAuthor(ScheduledTask t)
        {
            try
            {
                return t.Definition.RegistrationInfo.Author ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Runs, enables or disables one task, chosen by toolId. Read-only sessions are refused
        /// with an exception before any lookup. Facts about the task's state before the change are
        /// recorded first. Enabling an already enabled task, or disabling a disabled one, records a
        /// no-op but still returns the success message. Any exception marks the audit scope failed
        /// and becomes an error result.
        /// </summary>
        private AgentToolResultChunk ControlScheduledTask(string toolId, Dictionary<string, string> parameters)
        {
            if (ReadOnlyAccess())
                throw new UnauthorizedAccessException(NO_ACCESS_ERROR);

            if (!parameters.TryGetValue("name", out string path) || string.IsNullOrWhiteSpace(path))
                return ActionResult(toolId, null, "A task path is required.");

            try
            {
                ScheduledTask task = TaskService.Instance.GetTask(path);
                if (task is null)
                    return RefusedResult(toolId, "Task not found: " + path, "not-found");

                // Captured before Begin and before any change, so these facts describe the task as
                // it was.
                if (ToolAuditScope.Active)
                    ReportTask(task, after: false);

                switch (toolId)
                {
                    case "task-run":
                        // Begin is called immediately before the mutation, and the after-state is
                        // read only while the scope is still active.
                        ToolAuditScope.Begin();
                        task.Run();
                        if (ToolAuditScope.Active)
                            ReportTask(task, after: true);
                        log.Info(sessionId + ": Ran scheduled task '" + path + "'");
                        return ActionResult(toolId, "Task '" + task.Name + "' was started.", null);

                    case "task-enable":
                        if (task.Enabled)
                        {
                            ToolAuditScope.NoOp("already enabled: nothing was changed");
                        }
                        else
                        {
                            ToolAuditScope.Begin();
                            // Setting Enabled writes the change to the task as part of the
                            // assignment.
                            task.Enabled = true;
                            if (ToolAuditScope.Active)
                                ReportTask(task, after: true);
                        }
                        log.Info(sessionId + ": Enabled scheduled task '" + path + "'");
                        return ActionResult(toolId, "Task '" + task.Name + "' was enabled.", null);

                    case "task-disable":
                        if (!task.Enabled)
                        {
                            ToolAuditScope.NoOp("already disabled: nothing was changed");
                        }
                        else
                        {
                            ToolAuditScope.Begin();
                            task.Enabled = false;
                            if (ToolAuditScope.Active)
                                ReportTask(task, after: true);
                        }
                        log.Info(sessionId + ": Disabled scheduled task '" + path + "'");
                        return ActionResult(toolId, "Task '" + task.Name + "' was disabled.", null);

                    default:
                        return ActionResult(toolId, null, "Unsupported task action '" + toolId + "'.");
                }
            }
            catch (Exception e)
            {
                ToolAuditScope.Failed(e);
                return ActionResult(toolId, null, "Task action failed: " + e.Message);
            }
        }

        /// <summary>
        /// Records the task's enabled flag, state and last run time. The "After" keys let both
        /// snapshots sit in one audit record, and the name is recorded only in the before snapshot.
        /// Each fact is read on its own, so one that throws is omitted without affecting the
        /// others.
        /// </summary>
        private static void ReportTask(ScheduledTask task, bool after)
        {
            if (!after)
                Fact("name", () => task.Name);
            Fact(after ? "enabledAfter" : "enabled", () => task.Enabled ? "true" : "false");
            Fact(after ? "stateAfter" : "state", () => task.State.ToString());
            Fact(after ? "lastRunTimeAfter" : "lastRunTime", () => FormatTaskTime(task.LastRunTime));

            static void Fact(string key, Func<string> read)
            {
                try
                {
                    ToolAuditScope.Fact(key, read());
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Lazily resolves and caches the process's own identity for change-log entries. While the
        /// thread is impersonating it returns an identity with no name or SID and caches nothing,
        /// so an impersonated token is never stored as the agent's. Concurrent first calls race
        /// through CompareExchange; the first stored value wins and every caller returns that one.
        /// Any failure returns an uncached identity with no name or SID.
        /// </summary>
        private static ChangeLogIdentity AgentIdentity
        {
            get
            {
                ChangeLogIdentity cached = Volatile.Read(ref _agentIdentity);
                if (cached is not null)
                    return cached;
                try
                {
                    using (WindowsIdentity impersonated = WindowsIdentity.GetCurrent(ifImpersonating: true))
                    {
                        if (impersonated is not null)
                            return new ChangeLogIdentity(user: null, sid: null, kind: "agent");
                    }
                    using var self = WindowsIdentity.GetCurrent();
                    // The kind is "system" when the process runs as LocalSystem, otherwise
                    // "agent".
                    var identity = new ChangeLogIdentity(self.Name, self.User?.Value,
                        self.IsSystem ? "system" : "agent");
                    Interlocked.CompareExchange(ref _agentIdentity, identity, null);
                    return Volatile.Read(ref _agentIdentity);
                }
                catch (Exception)
                {
                    return new ChangeLogIdentity(user: null, sid: null, kind: "agent");
                }
            }
        }

        /// <summary>
        /// Gets the signed-in desktop user's token, or returns null when impersonation is not in
        /// effect. The user's name and SID are read from the token itself. If that fails, the
        /// configured EffectiveUser name is used without a SID. A failure to get the token
        /// propagates, and the caller owns and disposes the result.
        /// </summary>
        private DesktopUserToken DesktopUser()
        {
            if (!ShouldImpersonate)
                return null;
            var handle = ImpersonationHelper.GetUserAccessToken(EffectiveUser);

            ChangeLogIdentity who;
            try
            {
                using WindowsIdentity wi = new WindowsIdentity(handle.DangerousGetHandle());
                who = new ChangeLogIdentity(wi.Name, wi.User?.Value, kind: "user");
            }
            catch (Exception)
            {
                who = new ChangeLogIdentity(EffectiveUser, sid: null, kind: "user");
            }

            return new DesktopUserToken(handle, who);
        }

        /// <summary>
        /// Who would run these steps.
        /// </summary>
        private ChangeLogIdentity WouldRunAs(bool asUser)
        {
            if (!asUser)
                return AgentIdentity;
            try
            {
                // The token is taken only to learn who the user is and is released at once; if
                // there is no user, or getting it throws, the agent identity is reported instead.
                using var user = DesktopUser();
                return user?.Identity ?? AgentIdentity;
            }
            catch (Exception)
            {
                return AgentIdentity;
            }
        }

        /// <summary>
        /// Runs under the signed-in user's token when there is one, else as the current
        /// principal.
        /// </summary>
        private static T AsUser<T>(DesktopUserToken user, Func<T> f)
        {
            // A null token means no impersonation is wanted, so the delegate runs under the
            // process identity.
            if (user is not null)
#pragma warning disable CA1416 // [SupportedOSPlatform] does not taint C# lambda bodies.
                return WindowsIdentity.RunImpersonated(user.Handle, f);
#pragma warning restore CA1416
            return f();
        }

        /// <summary>
        /// Same rule as the generic overload, for delegates that return nothing.
        /// </summary>
        private static void AsUser(DesktopUserToken user, Action f)
        {
            if (user is null)
            {
                f();
                return;
            }
#pragma warning disable CA1416 // [SupportedOSPlatform] does not taint C# lambda bodies.
            WindowsIdentity.RunImpersonated(user.Handle, f);
#pragma warning restore CA1416
        }

        /// <summary>
        /// Fills in which server a DNS, DHCP or WSUS write targets and how it authenticates.
        /// Group-policy writes are always marked "machine". Entries for any other tool are left
        /// untouched.
        /// </summary>
        private void ApplyBind(ToolAuditPlan plan, Dictionary<string, string> p, ChangeLogEntry e)
        {
            switch (plan.Tool)
            {
                case "dns":
                    Bind(e, EffectiveDnsCredential, p.GetValueOrDefault("server"),
                        DnsServer.MicrosoftDnsBackend.TargetsThisMachine, machineWithout: false);
                    break;
                case "dhcp":
                    Bind(e, EffectiveDhcpCredential, p.GetValueOrDefault("server"),
                        DhcpServer.CimDhcpBackend.TargetsThisMachine, machineWithout: false);
                    break;
                case "wsus":
                    Bind(e, EffectiveWsusCredential, p.GetValueOrDefault("server"),
                        WsusServer.WsusApiBackend.TargetsThisMachine, machineWithout: true);
                    break;
                case "group-policy":
                    // No credential is minted or sent.
                    e.BindKind = "machine";
                    break;
            }
        }

        /// <summary>
        /// An explicit server parameter, trimmed, wins over the credential's server; " dc2 "
        /// becomes "dc2". If the target is this machine nothing is recorded. Otherwise the server
        /// is set, and a credential adds "operator-credential" with its audit name, falling back to
        /// its user. Without a credential, "machine" is set only when machineWithout is true, which
        /// here means WSUS.
        /// </summary>
        private static void Bind(ChangeLogEntry e, OperatorCredential cred, string requested,
            Func<string, bool> isThisMachine, bool machineWithout)
        {
            string target = !string.IsNullOrWhiteSpace(requested) ? requested.Trim() : cred?.Server;
            if (isThisMachine(target))
                return;
            e.Server = target;
            if (cred is not null)
            {
                e.BindKind = "operator-credential";
                e.BindAs = cred.AuditName ?? cred.User;
            }
            else if (machineWithout)
                e.BindKind = "machine";
        }

        // ----- changelog wrapping helpers -----------------------------

        private List<AgentToolResultChunk> AuditedToolWrite(string toolId, ToolAuditPlan plan, Dictionary<string, string> p)
        {
            (ChangeLogSubject Subject, List<ChangeLogChange> Changes)? denied = null;

            // The gate runs before any entry is built or token taken; subject and requested
            // changes are passed as delegates rather than computed values.
            GateWrite(plan.Tool, plan.Action,
                subject: () => ToolChangeDescriber.SubjectOf(plan.Tool, plan.Action, p),
                requested: () => ToolChangeDescriber.ChangesOf(plan.Tool, plan.Action, p),
                asUser: plan.AsUser);

            // The "begin" entry is built and bound before the token is taken, so a token failure
            // can still be logged as not started with full target details before the exception is
            // rethrown.
            var pre = NewEntry(plan.Tool, plan.Action, "begin");
            ApplyBind(plan, p, pre);

            DesktopUserToken previewUser = null;
            if (plan.AsUser)
            {
                try
                {
                    previewUser = DesktopUser();
                }
                catch (Exception mintFailure)
                {
                    ToolAuditFlow.NotStarted(plan, p, pre, ChangeLog.Append, mintFailure,
                        ToolChangeDescriber.Instance,
                        "the signed-in user's token could not be had (" + mintFailure.GetType().Name + ")");
                    throw;
                }
            }
            // The token stays alive until Run returns, which covers the impersonated write inside
            // it; a null token is allowed here.
            using (previewUser)
            {
                (previewUser?.Identity ?? AgentIdentity).ApplyTo(pre);

                // Wrapped writes read the prior state, run the write under the user's token when
                // one was taken, and then store the result chunks and read the after-state. The
                // shared WrappedState carries data from the before-read into the write; registry
                // import uses it. Other modes run WriteBody with no impersonation and no before or
                // after reads.
                if (plan.Mode == ToolAuditMode.Wrapped)
                {
                    var state = new WrappedState();
                    return ToolAuditFlow.Run(plan, p, pre, ChangeLog.Append,
                        before: () => ReadBeforeWrite(plan, p, state),
                        run: () => AsUser(previewUser, () => WrappedWrite(toolId, plan, p, state)),
                        afterRun: c => { appliedRegistryChunks = c; ReadAfterWrite(plan, p, c); },
                        ToolChangeDescriber.Instance, toolId);
                }
                return ToolAuditFlow.Run(plan, p, pre, ChangeLog.Append, before: null,
                    run: () => WriteBody(toolId, p), afterRun: null, ToolChangeDescriber.Instance, toolId);
            }
        }

        /// <summary>
        /// Registry import uses the data prepared during the before-read, and other registry
        /// actions go through BuildRegistry. Every non-registry tool falls through to the base
        /// provider's RunTool.
        /// </summary>
        private List<AgentToolResultChunk> WrappedWrite(string toolId, ToolAuditPlan plan,
            Dictionary<string, string> p, WrappedState state)
        {
            if (!string.Equals(plan.Tool, "registry", StringComparison.Ordinal))
                return base.RunTool(toolId, p);
            return plan.Action == "import"
                ? RegImportPrepared(p, state)
                : BuildRegistry(p);
        }

        /// <summary>
        /// Captures the state a write is about to change. Registry actions are delegated. Copy,
        /// move, delete and write report the affected file or folder, with content capped at
        /// BeforeReadContentLimit and folders walked up to ChangeLogPolicy.FolderWalkEntries. Any
        /// other action records nothing.
        /// </summary>
        private void ReadBeforeWrite(ToolAuditPlan plan, Dictionary<string, string> p, WrappedState state)
        {
            if (string.Equals(plan.Tool, "registry", StringComparison.Ordinal))
            {
                ReadRegistryBefore(plan.Action, p, state);
                return;
            }
            switch (plan.Action)
            {
                // One resource: the composed resolved destination, a fact.
                case "file-copy" or "file-move":
                {
                    string source = p.GetValueOrDefault("source");
                    string dest = p.GetValueOrDefault("dest");
                    string newName = p.GetValueOrDefault("newName")?.Trim();
                    // The destination name is newName when given, otherwise the source's leaf;
                    // dest "D:\x" with newName "c.txt" records targetPath "D:\x\c.txt".
                    string name = string.IsNullOrEmpty(newName)
                        ? ToolChangeDescriber.LeafName(source) : newName;
                    if (!string.IsNullOrWhiteSpace(dest) && name is not null)
                    {
                        try
                        {
                            ToolAuditScope.Fact("targetPath", Path.Combine(dest, name));
                        }
                        catch (ArgumentException) { /* submitted unvalidated; the op rejects it */ }
                    }
                    // For copy and move, the before-read is of the source, not of the destination.
                    ToolAuditReads.Report(ToolAuditReads.Read(source, BeforeReadContentLimit, ChangeLogPolicy.FolderWalkEntries));
                    break;
                }
                case "file-delete":
                {
                    // Only "true", in any letter case, selects the recycle bin; any other value is
                    // recorded as "false".
                    bool recycle = string.Equals(p.GetValueOrDefault("recycle"), "true",
                        StringComparison.OrdinalIgnoreCase);
                    ToolAuditScope.Fact("recycle", recycle ? "true" : "false");
                    ToolAuditReads.Report(ToolAuditReads.Read(p.GetValueOrDefault("path"),
                        BeforeReadContentLimit, ChangeLogPolicy.FolderWalkEntries));
                    break;
                }
                case "file-write":
                {
                    var path = p.GetValueOrDefault("path");
                    // When the target is an existing folder, an empty PathState is reported
                    // instead of reading the folder; otherwise the file is read, whether or not it
                    // exists yet.
                    ToolAuditReads.Report(!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)
                        ? new ToolAuditReads.PathState() : ToolAuditReads.Read(path, BeforeReadContentLimit, ChangeLogPolicy.FolderWalkEntries));
                    break;
                }
            }
        }
    }
}
