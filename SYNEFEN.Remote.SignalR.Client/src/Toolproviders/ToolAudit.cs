/*
 * Turns a tool request into the audit record the client keeps for it, or into nothing. PlanFor
 * first looks the request id up in a fixed table, then, for the registry and the four action-gated
 * tools, reads the lowercased action argument and checks it against that tool's write list. The
 * result is an immutable ToolAuditPlan. RecordedRequests and RecordedTools list the same
 * vocabulary from the same tables, so a change to one table shows up in both the planning and the
 * listings.
 */
using System;
using System.Collections.Generic;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Audit;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Holds the four values as passed; nothing here checks them or changes them afterwards.
    /// </summary>
    internal sealed class ToolAuditPlan
    {
        /// <summary>
        /// For table entries, action is the request id itself. For registry and action-gated tools,
        /// it is the lowercased action argument.
        /// </summary>
        public ToolAuditPlan(string tool, string action, ToolAuditMode mode, bool asUser)
        {
            Tool = tool;
            Action = action;
            Mode = mode;
            AsUser = asUser;
        }

        public string Tool { get; }
        public string Action { get; }
        public ToolAuditMode Mode { get; }
        public bool AsUser { get; }

        /// <summary>"shares · share-add (Deferred)" or "explorer · file-copy (Wrapped, as user)".</summary>
        public override string ToString()
            => Tool + " · " + Action + " (" + Mode + (AsUser ? ", as user" : "") + ")";
    }

    /// <summary>
    /// The client-side audit vocabulary: which tools are recorded, under which name, and how each
    /// names itself.
    /// </summary>
    internal static class ToolAuditCatalog
    {
        /// <summary>
        /// The names records are filed under. Every one of these 23 constants also appears in
        /// RecordedTools, so a new tool name belongs in both places.
        /// </summary>
        internal const string ToolTaskManager = "task-manager";
        internal const string ToolServices = "services";
        internal const string ToolUsers = "users";
        internal const string ToolScheduledTasks = "scheduled-tasks";
        internal const string ToolExplorer = "explorer";
        internal const string ToolLocalUsers = "local-users";
        internal const string ToolLocalGroups = "local-groups";
        internal const string ToolShares = "shares";
        internal const string ToolShareSessions = "share-sessions";
        internal const string ToolOpenFiles = "open-files";
        internal const string ToolVolumes = "volumes";
        internal const string ToolRegistry = "registry";
        internal const string ToolDns = "dns";
        internal const string ToolDhcp = "dhcp";
        internal const string ToolWsus = "wsus";
        internal const string ToolGroupPolicy = "group-policy";
        internal const string ToolActiveDirectory = "active-directory";
        internal const string ToolChangeLog = "change-log";
        internal const string ToolCommand = "command";
        internal const string ToolShell = "shell";
        internal const string ToolClipboard = "clipboard";
        internal const string ToolPrograms = "programs";
        internal const string ToolMcpShare = "mcp-share";

        /// <summary>
        /// Action names for tools that PlanFor does not plan. They are lowercase and hyphenated,
        /// like the request ids in ById.
        /// </summary>
        internal const string ActionRunCommand = "run-command";
        internal const string ActionFilePut = "file-put";
        internal const string ActionTerminalStart = "terminal-start";
        internal const string ActionTerminalEnd = "terminal-end";
        internal const string ActionClipboardSet = "clipboard-set";
        internal const string ActionProgramStart = "program-start";
        internal const string ActionShareStart = "share-start";
        internal const string ActionShareRemint = "share-remint";
        internal const string ActionShareStop = "share-stop";

        // What each write request name records as, in which mode, and whether as the user.
        private static readonly Dictionary<string, (string Tool, ToolAuditMode Mode, bool AsUser)> ById
            = new Dictionary<string, (string, ToolAuditMode, bool)>(StringComparer.Ordinal)
            {
                // The key lookup is ordinal and case-sensitive, so "Kill-Process" finds no entry
                // and falls through to the action-based checks. Explorer file operations are
                // Wrapped and run as the user; every other entry is Deferred and not as the user.
                ["kill-process"] = (ToolTaskManager, ToolAuditMode.Deferred, false),

                ["service-start"] = (ToolServices, ToolAuditMode.Deferred, false),
                ["service-stop"] = (ToolServices, ToolAuditMode.Deferred, false),
                ["service-pause"] = (ToolServices, ToolAuditMode.Deferred, false),
                ["service-resume"] = (ToolServices, ToolAuditMode.Deferred, false),
                ["service-restart"] = (ToolServices, ToolAuditMode.Deferred, false),

                ["session-disconnect"] = (ToolUsers, ToolAuditMode.Deferred, false),
                ["session-logoff"] = (ToolUsers, ToolAuditMode.Deferred, false),

                ["task-run"] = (ToolScheduledTasks, ToolAuditMode.Deferred, false),
                ["task-enable"] = (ToolScheduledTasks, ToolAuditMode.Deferred, false),
                ["task-disable"] = (ToolScheduledTasks, ToolAuditMode.Deferred, false),

                ["file-copy"] = (ToolExplorer, ToolAuditMode.Wrapped, true),
                ["file-move"] = (ToolExplorer, ToolAuditMode.Wrapped, true),
                ["file-delete"] = (ToolExplorer, ToolAuditMode.Wrapped, true),
                ["file-write"] = (ToolExplorer, ToolAuditMode.Wrapped, true),
                ["file-download-url"] = (ToolExplorer, ToolAuditMode.Wrapped, true),

                ["local-user-add"] = (ToolLocalUsers, ToolAuditMode.Deferred, false),
                ["local-user-delete"] = (ToolLocalUsers, ToolAuditMode.Deferred, false),
                ["local-user-enable"] = (ToolLocalUsers, ToolAuditMode.Deferred, false),
                ["local-user-disable"] = (ToolLocalUsers, ToolAuditMode.Deferred, false),
                ["local-user-unlock"] = (ToolLocalUsers, ToolAuditMode.Deferred, false),
                ["local-user-set-password"] = (ToolLocalUsers, ToolAuditMode.Deferred, false),

                ["local-group-add"] = (ToolLocalGroups, ToolAuditMode.Deferred, false),
                ["local-group-delete"] = (ToolLocalGroups, ToolAuditMode.Deferred, false),
                ["local-group-add-member"] = (ToolLocalGroups, ToolAuditMode.Deferred, false),
                ["local-group-remove-member"] = (ToolLocalGroups, ToolAuditMode.Deferred, false),

                ["share-add"] = (ToolShares, ToolAuditMode.Deferred, false),
                ["share-delete"] = (ToolShares, ToolAuditMode.Deferred, false),

                ["share-session-close"] = (ToolShareSessions, ToolAuditMode.Deferred, false),
                ["open-file-close"] = (ToolOpenFiles, ToolAuditMode.Deferred, false),

                ["disk-set-letter"] = (ToolVolumes, ToolAuditMode.Deferred, false),
                ["disk-format"] = (ToolVolumes, ToolAuditMode.Deferred, false),
            };

        /// <summary>Tools whose write requests name themselves in a flat <c>action</c> argument
        /// rather than by tool id.</summary>
        private static readonly Dictionary<string, string> ToolOfActionTool
            = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["dns"] = ToolDns,
                ["dhcp"] = ToolDhcp,
                ["wsus"] = ToolWsus,
                ["group-policy"] = ToolGroupPolicy,
            };

        /// <summary>
        /// Kept in lowercase because PlanFor compares them against the action after
        /// ToLowerInvariant, so "SetValue" matches "setvalue".
        /// </summary>
        internal static readonly IReadOnlyList<string> RegistryWrites = new[]
        {
            "setvalue", "newkey", "deletekey", "deletevalue", "renamevalue", "renamekey", "import",
        };

        /// <summary>
        /// Holds the same four names as ToolOfActionTool's keys. PlanFor plans from that dictionary
        /// and RecordedRequests lists from this array, so adding a tool to one without the other
        /// makes the two disagree.
        /// </summary>
        internal static readonly IReadOnlyList<string> ActionGatedTools = new[]
        {
            "dns", "dhcp", "wsus", "group-policy",
        };

        /// <summary>
        /// The plan recorded for a request, or null when it records nothing. For the registry and
        /// the action-gated tools this is decided from the request's <c>action</c> argument.
        /// </summary>
        internal static ToolAuditPlan PlanFor(string toolId,
                                              IReadOnlyDictionary<string, string> parameters)
        {
            // A null or empty id has no table entry and no tool, so it records nothing.
            if (string.IsNullOrEmpty(toolId)) return null;
            // The fixed table wins: a request id found here is planned without reading any
            // parameters.
            if (ById.TryGetValue(toolId, out var entry))
                return new ToolAuditPlan(entry.Tool, toolId, entry.Mode, entry.AsUser);

            // The result is empty when the parameters are null, have no "action" key, or hold null
            // under it.
            string action = ActionOf(parameters);
            if (string.Equals(toolId, ToolRegistry, StringComparison.Ordinal))
            {
                // Example: toolId "registry" with action "DeleteKey" becomes "deletekey", which is
                // listed, giving "registry · deletekey (Wrapped, as user)". An action such as
                // "getvalue" returns null.
                if (!System.Linq.Enumerable.Contains(RegistryWrites, action)) return null;
                return new ToolAuditPlan(ToolRegistry, action, ToolAuditMode.Wrapped, true);
            }
            // All three must hold: the tool is action-gated, AgentToolIds has a write list for it,
            // and the non-empty action is on that list. An empty action is turned away before the
            // list is consulted.
            if (ToolOfActionTool.TryGetValue(toolId, out string tool)
                && AgentToolIds.WriteActions.TryGetValue(toolId, out var writes)
                && action.Length > 0 && writes.Contains(action))
                return new ToolAuditPlan(tool, action, ToolAuditMode.Deferred, false);
            // Any other id, for example a read-only request, leaves no record.
            return null;
        }

        /// <summary>
        /// Lowercases the action so that the comparisons in PlanFor do not depend on the caller's
        /// letter case.
        /// </summary>
        private static string ActionOf(IReadOnlyDictionary<string, string> p)
        {
            // ToLowerInvariant gives the same result under every culture, so a setting such as
            // Turkish casing cannot change which action is matched.
            return p != null && p.TryGetValue("action", out string action) && action != null
                ? action.ToLowerInvariant()
                : string.Empty;
        }

        /// <summary>
        /// Every (tool id, action) pair the client records: each write request name and, for the
        /// action-gated tools and registry, each recorded action under its tool.
        /// </summary>
        internal static IEnumerable<(string ToolId, string Action)> RecordedRequests()
        {
            // The action is null here because PlanFor uses the request id itself as the action for
            // these entries.
            foreach (string id in ById.Keys) yield return (id, null);
            // Yields the same seven actions that PlanFor accepts for the registry, in the same
            // lowercase form.
            foreach (string action in RegistryWrites) yield return (ToolRegistry, action);
            // The actions are lowercased the same way ActionOf lowercases request arguments, so
            // each listed pair is one that PlanFor would plan.
            foreach (string id in ActionGatedTools)
                foreach (string action in AgentToolIds.WriteActions[id])
                    yield return (id, action.ToLowerInvariant());
        }

        // Every tool this client records under.
        internal static readonly IReadOnlyList<string> RecordedTools = new[]
        {
            ToolActiveDirectory, ToolTaskManager, ToolServices, ToolUsers, ToolScheduledTasks,
            ToolExplorer, ToolLocalUsers, ToolLocalGroups, ToolShares, ToolShareSessions,
            ToolOpenFiles, ToolVolumes, ToolRegistry, ToolDns, ToolDhcp, ToolWsus,
            ToolGroupPolicy, ToolCommand, ToolShell, ToolClipboard, ToolPrograms,
            ToolMcpShare, ToolChangeLog,
        };
    }
}
