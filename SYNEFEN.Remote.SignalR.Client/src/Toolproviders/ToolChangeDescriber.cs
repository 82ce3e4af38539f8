using System;
using System.Collections.Generic;
using SYNEFEN.Remote.SignalR.Client.Audit;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Describes a tool write for the change log before it runs: what it is about and what it
    /// asks to change. Partial: the registry snapshot, import and sign-in texts come with the
    /// Windows tool provider.
    /// </summary>
    internal sealed partial class ToolChangeDescriber
    {
        internal static readonly ToolChangeDescriber Instance = new();

        private ToolChangeDescriber() { }

        /// <summary>The subject of a write, from its request's arguments; null when they name none.</summary>
        internal static ChangeLogSubject SubjectOf(string tool, string action, IReadOnlyDictionary<string, string> p)
        {
            var s = new ChangeLogSubject
            {
                Kind = KindOf(tool, action),
                Id = First(p, "pid", "sessionId", "fileId", "id", "volume", "updateId", "address", "sourceId"),
                Name = First(p, "name", "username", "group", "taskName", "service", "user", "client", "partner"),
                Path = First(p, "path", "source", "key", "context"),
                NewPath = First(p, "dest", "newName"),
                Parent = First(p, "zone", "scope", "server"),
            };
            return s.Id == null && s.Name == null && s.Path == null && s.NewPath == null ? null : s;
        }

        /// <summary>The changes a write asks for, as far as its arguments tell them.</summary>
        internal static List<ChangeLogChange> ChangesOf(string tool, string action, IReadOnlyDictionary<string, string> p)
        {
            var changes = new List<ChangeLogChange>();
            switch (action)
            {
                case "setvalue":
                    changes.Add(new ChangeLogChange(First(p, "name") ?? "(Default)", null, First(p, "data", "value")));
                    break;
                case "renamekey":
                case "renamevalue":
                    changes.Add(new ChangeLogChange("name", First(p, "name") ?? LeafName(First(p, "path")), First(p, "newName")));
                    break;
                case "local-user-set-password":
                    changes.Add(ChangeLogChange.SecretOf("password"));
                    break;
            }
            return changes;
        }

        private static string KindOf(string tool, string action) => tool switch
        {
            ToolAuditCatalog.ToolTaskManager => "process",
            ToolAuditCatalog.ToolUsers => "session",
            ToolAuditCatalog.ToolOpenFiles => "open-file",
            ToolAuditCatalog.ToolVolumes => "volume",
            ToolAuditCatalog.ToolRegistry => action is "setvalue" or "deletevalue" or "renamevalue" ? "registry-value" : "registry-key",
            ToolAuditCatalog.ToolDns => "dns-record",
            _ => tool,
        };

        private static string First(IReadOnlyDictionary<string, string> p, params string[] keys)
        {
            if (p == null) return null;
            foreach (var key in keys)
                if (p.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v)) return v.Trim();
            return null;
        }
    }
}
