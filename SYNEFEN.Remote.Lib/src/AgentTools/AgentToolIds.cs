using System;
using System.Collections.Generic;

namespace SYNEFEN.Remote.Lib.AgentTools
{
    /// <summary>
    /// For the tools that take an <c>action</c> argument, the actions that change the machine.
    /// </summary>
    public static class AgentToolIds
    {
        /// <summary>
        /// Keys are tool ids and values action names, both compared ordinally, so case must match
        /// exactly. A tool not listed has no action marked as writing.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, HashSet<string>> WriteActions =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
            {
                ["dns"] = new HashSet<string>(StringComparer.Ordinal) { "create-record", "replace-record", "delete-record", "create-ptr" },
                ["dhcp"] = new HashSet<string>(StringComparer.Ordinal) { "create-reservation", "delete-reservation", "delete-lease" },
                ["wsus"] = new HashSet<string>(StringComparer.Ordinal) { "approve", "approve-many", "decline", "withdraw" },
                ["group-policy"] = new HashSet<string>(StringComparer.Ordinal) { "replicate" },
            };
    }
}
