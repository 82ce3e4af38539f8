using System;
using System.Collections.Generic;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// The client's own refusal of a replication write: a source identifier and naming context
    /// only the agent's listing can vouch for, so a pair the client does not know never leaves
    /// this machine.
    /// </summary>
    internal static class ReplicationWritePolicy
    {
        /// <summary>
        /// <c>null</c> when the sync may proceed; otherwise the sentence the caller gets back. The
        /// pair has to be one of the agent's own replication partners for that naming context.
        /// </summary>
        internal static string RefuseSync(string namingContext, string sourceGuid, string partnerName,
                                          IReadOnlyList<ReplNeighbor> known)
        {
            if (string.IsNullOrWhiteSpace(namingContext)) return "Name the naming context to replicate.";
            // An empty GUID counts as missing, the same as blank or unparsable text.
            if (string.IsNullOrWhiteSpace(sourceGuid) || !Guid.TryParse(sourceGuid, out Guid guid)
                || guid == Guid.Empty)
                return "That partner does not carry a source identifier, so there is nothing to replicate from.";

            bool listed = false;
            // The sync may proceed only when one listed neighbor matches both the source GUID and
            // the naming context, each compared case-insensitively. A GUID alone is not enough.
            foreach (ReplNeighbor neighbor in known)
                if (string.Equals(neighbor.SourceDsaGuid, sourceGuid, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(neighbor.NamingContext, namingContext, StringComparison.OrdinalIgnoreCase))
                { listed = true; break; }
            // A blank partner name falls back to the words "That partner" in the message.
            if (!listed)
                return (string.IsNullOrWhiteSpace(partnerName) ? "That partner" : partnerName)
                     + " is no longer a replication partner for that naming context. Refresh and try again.";
            return null;
        }
    }
}
