using System.Text;
using System.Text.Json.Nodes;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;

namespace SYNEFEN.Remote.SignalR.Client.Mcp;

/// <summary>
/// The tools an MCP client sees: one per tool id that the session's provider answers, named by
/// the id, each run through <see cref="ToolProvider.RunTool"/> and its chunks given back as text.
/// </summary>
internal static class McpToolCatalog
{
    /// <summary>
    /// All entries go to every provider, Windows entries only to a WindowsToolProvider, and Unix
    /// entries to any other provider.
    /// </summary>
    private enum Os { All, Windows, Unix }

    /// <summary>
    /// Name is what the MCP client calls and ToolId is what RunTool receives. Several entries may
    /// share one id and differ only by FixedAction, as the three change-log entries do. Actions
    /// feed the schema enum and the mutating and destructive checks.
    /// </summary>
    private sealed record Entry(string Name, string ToolId, string Description, string[] Parameters, string[] Actions = null,
        Os On = Os.All, string FixedAction = null);

    /// <summary>
    /// These are matched as ordinal, case-sensitive substrings, so "delete" also catches
    /// "file-delete", "deletekey" and "delete-record", and "format" catches "disk-format".
    /// </summary>
    private static readonly string[] Destroying = { "delete", "format", "kill", "logoff", "decline", "withdraw" };

    /// <summary>
    /// Tools are listed in this order. An entry with Actions needs "action" among its Parameters,
    /// or its schema carries no enum.
    /// </summary>
    private static readonly Entry[] Entries =
    {
        new("inventory", "inventory", "Hardware and system overview of the remote computer.", Array.Empty<string>()),
        new("routes", "routes", "The IPv4 routing table.", Array.Empty<string>()),
        new("installed-software", "installed-software", "Installed programs and their versions.", Array.Empty<string>(), On: Os.Unix),
        new("services", "services", "The system services and their state.", Array.Empty<string>(), On: Os.Unix),
        new("users", "users", "Who is signed in.", Array.Empty<string>(), On: Os.Unix),
        new("scheduled-tasks", "scheduled-tasks", "Scheduled tasks; action 'detail' shows one task.", new[] { "action", "name" },
            new[] { "list", "detail" }),
        new("service-start", "service-start", "Starts a service.", new[] { "name" }, On: Os.Unix),
        new("service-stop", "service-stop", "Stops a service.", new[] { "name" }, On: Os.Unix),
        new("service-restart", "service-restart", "Restarts a service.", new[] { "name" }, On: Os.Unix),
        new("file-read", "file-read", "Reads a text file; tail=true with a cursor follows a growing file.", new[] { "path",
            ToolAnswerCaps.ChunksParameter, "tail", "cursor" }),
        new("folder-download", "folder-download", "Zips a folder and gives a download link.", new[] { "path" }),
        new("clipboard-get", "clipboard-get", "Reads the clipboard text.", Array.Empty<string>()),
        new("file-copy", "file-copy", "Copies a file or folder into a folder.", new[] { "source", "dest", "newName" }),
        new("file-move", "file-move", "Moves a file or folder into a folder.", new[] { "source", "dest", "newName" }),
        new("file-delete", "file-delete", "Deletes a file or folder.", new[] { "path", "recycle" }),
        new("file-write", "file-write", "Writes text to a file.", new[] { "path", "content" }),
        new("file-download-url", "file-download-url", "Downloads a URL into a folder.", new[] { "url", "dest", "newName" }),
        new("chg_list", "change-log", "Lists the change log, newest first; page with the cursor.",
            new[] { "guid", "text", "from", "to", "actions", "results", "tools", "channels", "session", "cursor", "limit" }, FixedAction: "list"),
        new("chg_verify", "change-log", "Verifies the change log's hash chain.", Array.Empty<string>(), FixedAction: "verify"),
        new("chg_status", "change-log", "The change log's folder and state.", Array.Empty<string>(), FixedAction: "status"),
        new("local-users", "local-users", "Local user accounts and their state.", Array.Empty<string>(), On: Os.Windows),
        new("local-groups", "local-groups", "Local groups and their member counts.", Array.Empty<string>(), On: Os.Windows),
        new("local-group-members", "local-group-members", "The members of one local group.", new[] { "group" }, On: Os.Windows),
        new("local-user-add", "local-user-add", "Creates a local user account.", new[] { "username", "fullName", "password" }, On: Os.Windows),
        new("local-user-delete", "local-user-delete", "Deletes a local user account.", new[] { "username" }, On: Os.Windows),
        new("local-user-enable", "local-user-enable", "Enables a local user account.", new[] { "username" }, On: Os.Windows),
        new("local-user-disable", "local-user-disable", "Disables a local user account.", new[] { "username" }, On: Os.Windows),
        new("local-user-unlock", "local-user-unlock", "Unlocks a locked-out local user account.", new[] { "username" }, On: Os.Windows),
        new("local-user-set-password", "local-user-set-password", "Sets a local user's password.", new[] { "username", "password" }, On: Os.Windows),
        new("local-group-add", "local-group-add", "Creates a local group.", new[] { "group", "description" }, On: Os.Windows),
        new("local-group-delete", "local-group-delete", "Deletes a local group.", new[] { "group" }, On: Os.Windows),
        new("local-group-add-member", "local-group-add-member", "Adds a member to a local group.", new[] { "group", "member" }, On: Os.Windows),
        new("local-group-remove-member", "local-group-remove-member", "Removes a member from a local group.", new[] { "group", "member" },
            On: Os.Windows),
        new("shares", "shares", "The shared folders.", Array.Empty<string>(), On: Os.Windows),
        new("share-sessions", "share-sessions", "Who is connected to the shared folders.", Array.Empty<string>(), On: Os.Windows),
        new("open-files", "open-files", "Files opened over the network.", Array.Empty<string>(), On: Os.Windows),
        new("share-add", "share-add", "Shares a folder.", new[] { "name", "path", "description" }, On: Os.Windows),
        new("share-delete", "share-delete", "Stops sharing a folder.", new[] { "name" }, On: Os.Windows),
        new("share-session-close", "share-session-close", "Disconnects a client computer's, or one user's, share sessions.",
            new[] { "client", "user" }, On: Os.Windows),
        new("open-file-close", "open-file-close", "Closes a file opened over the network.", new[] { "fileId" }, On: Os.Windows),
        new("volumes", "volumes", "The volumes, their sizes and free space.", Array.Empty<string>(), On: Os.Windows),
        new("physical-disks", "physical-disks", "The physical disks.", Array.Empty<string>(), On: Os.Windows),
        new("disk-set-letter", "disk-set-letter", "Changes a volume's drive letter.", new[] { "volume", "letter" }, On: Os.Windows),
        new("disk-format", "disk-format", "Formats a volume (quick unless quick=false).", new[] { "volume", "fileSystem", "label", "quick" },
            On: Os.Windows),
        new("devices", "devices", "Plug and Play devices and their state.", Array.Empty<string>(), On: Os.Windows),
        new("printers", "printers", "The installed printers.", Array.Empty<string>(), On: Os.Windows),
        new("monitors", "monitors", "The connected monitors.", Array.Empty<string>(), On: Os.Windows),
        new("event-viewer", "event-viewer", "Event logs: the log list, events of one log, or one event's detail.", new[] { "action", "log",
            "max", "search", "levels", "before", "recordId" },
            new[] { "logs", "events", "detail" }, On: Os.Windows),
        new("task-run", "task-run", "Runs a scheduled task now.", new[] { "name" }, On: Os.Windows),
        new("task-enable", "task-enable", "Enables a scheduled task.", new[] { "name" }, On: Os.Windows),
        new("task-disable", "task-disable", "Disables a scheduled task.", new[] { "name" }, On: Os.Windows),
        new("registry", "registry", "Registry editor: browse, find, export, import and change keys and values.", new[] { "action", "path",
            "name", "type", "data", "newName", "s3Key", "query", "keys", "values", "matchCase", "wholeString", "limit" },
            new[] { "subkeys", "values", "read", "find", "export", "setvalue", "newkey", "deletekey", "deletevalue", "renamevalue", "renamekey",
            "import" }, On: Os.Windows),
        new("group-policy", "group-policy", "Group policy objects, their links, sites and replication.", new[] { "action", "dn", "advanced",
            "guid", "context", "sourceId", "partner" },
            new[] { "gpos", "node", "links", "sites", "subnets", "site-links", "connections", "site-servers", "replication", "repl-cursors",
            "security", "status", "gpo", "linked-where", "replicate" }, On: Os.Windows),
        new("group-policy-result", "group-policy-result",
            "The policy applied to this computer and user; action 'report' gives the HTML report.", new[] { "action" },
            new[] { "table", "report" }, On: Os.Windows),
        new("dns", "dns", "DNS server console: zones and records.", new[] { "action", "server", "user", "password", "zone", "type", "name",
            "data", "newData", "ttl", "convertToStatic", "confirmInfrastructure", "address", "host" },
            new[] { "status", "sign-in", "sign-out", "server", "zones", "zone", "records", "create-record", "replace-record", "delete-record",
            "create-ptr" }, On: Os.Windows),
        new("dhcp", "dhcp", "DHCP server console: scopes, leases and reservations.", new[] { "action", "server", "user", "password", "scope",
            "query", "address", "clientId", "name", "description" },
            new[] { "status", "sign-in", "sign-out", "server", "scopes", "scope", "leases", "reservations", "options", "find",
            "create-reservation", "delete-reservation", "delete-lease" }, On: Os.Windows),
        new("wsus", "wsus", "WSUS console: updates, their approvals and declines.", new[] { "action", "server", "user", "password", "approval",
            "from", "to", "text", "classification", "excludeInfrastructure", "id", "ids", "group" },
            new[] { "status", "sign-in", "sign-out", "updates", "count", "update", "classifications", "groups", "products", "describe-many",
            "approve", "approve-many", "decline", "withdraw" }, On: Os.Windows),
        new("active-directory", "active-directory", "Active Directory console: browse, search and change users, groups and OUs.",
            new[] { "action", "user", "password", "server", "dn", "types", "advanced", "query", "match", "max", "linkDates", "includePrimary",
            "name", "values", "flag", "value", "member", "group", "address", "newParent", "sam", "upn", "kind", "parent", "rdn", "givenName",
            "surname", "initials", "enabled", "mustChange", "neverExpires", "scope", "security", "description", "protect", "allowNoPassword",
            "uacFlags", "attrs", "groups", "allowPrivileged", "primaryGroup", "copyDescription", "copyInfo", "copyManagedBy", "copyMembers",
            "cannotChange", "profilePath", "homeDirectory", "guid", "text", "from", "to", "actions", "results", "channels", "session", "cursor",
            "limit" },
            new[] { "status", "sign-in", "sign-out", "containers", "objects", "search", "attributes", "members", "member-of", "attr-history",
            "gpo-links", "primary-group", "protection", "cannot-change-password", "uac", "upn-suffixes", "check-sam", "check-upn", "check-name",
            "copy-user-preview", "copy-group-preview", "change-log", "change-log-verify", "change-log-status", "enable", "disable", "unlock",
            "set-uac-flag", "set-attribute", "set-proxy-addresses", "promote-proxy-primary", "add-member", "remove-member", "set-primary-group",
            "set-protected", "set-cannot-change-password", "reset-password", "delete", "move", "rename", "create-user", "create-group",
            "create-ou", "copy-user", "copy-group" }, On: Os.Windows),
    };

    /// <summary>The tools for the provider of this platform.</summary>
    internal static List<McpTool> For(ToolProvider provider)
    {
        // Anything that is not a WindowsToolProvider counts as Unix.
        Os here = provider is WindowsToolProvider ? Os.Windows : Os.Unix;
        var tools = new List<McpTool>();
        foreach (Entry entry in Entries.Where(e => e.On == Os.All || e.On == here))
        {
            bool mutating = IsMutating(entry);
            // Only a mutating entry can be destructive. One matching action marks the whole tool,
            // so "registry" is flagged for its "deletekey" action even on a call that only
            // browses.
            bool destructive = mutating && (Destroying.Any(entry.ToolId.Contains)
                || (entry.Actions ?? Array.Empty<string>()).Any(a => Destroying.Any(a.Contains)));
            // Each closure keeps its own entry, since a foreach variable is new on every pass. The
            // token only stops the run before it starts. RunTool gets no token, so a call that has
            // started runs to its end.
            tools.Add(new McpTool(entry.Name, entry.Description, Schema(entry), mutating,
                (args, ct) => Task.Run(() => Render(provider.RunTool(entry.ToolId, Arguments(args, entry.FixedAction))), ct),
                destructive));
        }
        return tools;
    }

    private static bool IsMutating(Entry entry)
    {
        // A tool that gets an audit plan even with no arguments counts as mutating. The check runs
        // once per entry, before any call's arguments exist.
        if (ToolAuditCatalog.PlanFor(entry.ToolId, new Dictionary<string, string>()) != null) return true;
        // The registry and the directory mix reads and writes under one id.
        if (entry.ToolId == ToolAuditCatalog.ToolRegistry || entry.ToolId == ToolAuditCatalog.ToolActiveDirectory) return true;
        // Otherwise a tool mutates only when one of its listed actions is a write action for its
        // id. An entry without Actions is read-only here.
        return AgentToolIds.WriteActions.TryGetValue(entry.ToolId, out var writes)
               && (entry.Actions ?? Array.Empty<string>()).Any(writes.Contains);
    }

    /// <summary>
    /// All properties are strings, matching Arguments, which hands RunTool strings.
    /// additionalProperties false tells the client that unknown names are not accepted. An entry
    /// with a FixedAction lists no "action", so the client cannot pick one.
    /// </summary>
    private static string Schema(Entry entry)
    {
        var properties = new JsonObject();
        foreach (string name in entry.Parameters)
        {
            var property = new JsonObject { ["type"] = "string" };
            if (name == "action" && entry.Actions != null)
                property["enum"] = new JsonArray(entry.Actions.Select(a => (JsonNode) a).ToArray());
            properties[name] = property;
        }
        return new JsonObject { ["type"] = "object", ["properties"] = properties, ["additionalProperties"] = false }.ToJsonString();
    }

    /// <summary>The arguments as RunTool takes them: strings as they are, anything else as its JSON text.</summary>
    internal static Dictionary<string, string> Arguments(JsonObject args, string fixedAction)
    {
        // Keys are ordinal, so "Path" and "path" stay separate arguments.
        var p = new Dictionary<string, string>(StringComparer.Ordinal);
        // A missing argument object is treated as an empty one.
        foreach (var (key, value) in args ?? new JsonObject())
        {
            // A JSON null is dropped, so RunTool sees it the same as an absent argument.
            if (value == null) continue;
            // A JSON string arrives without its quotes; anything else arrives as its JSON text.
            // For example, 50 becomes "50", true becomes "true" and ["a"] becomes ["a"].
            p[key] = value is JsonValue v && v.TryGetValue(out string text) ? text : value.ToJsonString();
        }
        // This is set after the loop so a FixedAction always wins over an "action" the client
        // sent.
        if (fixedAction != null) p["action"] = fixedAction;
        return p;
    }

    /// <summary>The chunks as text: an error fails the call, a table becomes rows, pairs "key: value".</summary>
    internal static McpToolResult Render(List<AgentToolResultChunk> chunks)
    {
        // header is the last column line written. Comparing against it lets a table split over
        // chunks print its columns once.
        var text = new StringBuilder();
        string cursor = null, header = null;
        foreach (var chunk in chunks)
        {
            // The first error fails the whole call and drops any text built so far.
            if (!string.IsNullOrEmpty(chunk.Error)) return McpToolResult.Fail(chunk.Error);
            // A table split over chunks repeats its columns: they are written once.
            if (chunk.Columns.Count > 0 && string.Join(" | ", chunk.Columns) != header)
                text.AppendLine(header = string.Join(" | ", chunk.Columns));
            // Rows, Pairs, Lines and Columns are read without null checks, so every chunk must
            // carry them, empty if unused.
            foreach (var row in chunk.Rows) text.AppendLine(string.Join(" | ", row));
            foreach (var pair in chunk.Pairs) text.Append(pair.Key).Append(": ").AppendLine(pair.Value);
            foreach (var line in chunk.Lines) text.AppendLine(line);
            // The last non-null cursor wins, and it is written once as the final line, after all
            // other output.
            cursor = chunk.Cursor ?? cursor;
        }
        if (cursor != null) text.Append("cursor: ").AppendLine(cursor);
        return McpToolResult.Ok(text.ToString());
    }

    /// <summary>One call-log line as it goes to the relay.</summary>
    internal static string CallLogEntry(string tool, string args, bool ok, long ms) =>
        new JsonObject { ["ts"] = DateTime.UtcNow.ToString("o"), ["tool"] = tool, ["args"] = args, ["ok"] = ok, ["ms"] = ms }.ToJsonString();
}
