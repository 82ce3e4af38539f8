using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Audit;
using SYNEFEN.Remote.SignalR.Client.Toolproviders.WsusServer;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>The WSUS console's sign-in and answer helpers, beside their DNS and DHCP twins.</summary>
    public partial class WindowsToolProvider : ToolProvider
    {
        /// <summary>
        /// Proves the account against the WSUS server before keeping it; a refusal is audited and
        /// the earlier sign-in stays.
        /// </summary>
        private List<AgentToolResultChunk> WsusSignIn(Dictionary<string, string> p)
        {
            string user = p.GetValueOrDefault("user");
            string pass = p.GetValueOrDefault("password");
            string server = (p.GetValueOrDefault("server") ?? string.Empty).Trim();
            // A blank or whitespace server is treated as null, the same as not naming one.
            if (server.Length == 0) server = null;

            // Every refusal is itself audited as a failed sign-in. If that entry cannot be
            // written, its reason is appended to the message.
            List<AgentToolResultChunk> Refused(string message)
            {
                string note = RoleAuditSignIn("wsus", user, server, message);
                return WsusErr(note == null ? message : ChangeLogPolicy.WithUnavailable(message, note));
            }

            // A whitespace-only user is refused, but a password is refused only when empty.
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(pass))
                return Refused("User and password are required.");
            // A credential is never kept for the local server, because local calls always run as
            // the agent's own account.
            if (WsusApiBackend.TargetsThisMachine(server))
                return Refused("This is the WSUS server itself, so changes run as the agent's own account - "
                               + "a sign-in would not be used. Name a different server to manage one remotely.");

            // On success this secure string passes to the held credential; on a failed check it is
            // disposed here.
            SecureString secured = ToSecure(pass);
            try
            {
                using IWsusBackend check = new WsusApiBackend(server, user, secured, false, 8530);
                // A server-info call serves as the proof that the account works. The probe backend
                // is disposed right after it.
                check.GetServerInfo();
            }
            catch (Exception ex)
            {
                // The previously held credential is untouched on failure, so the earlier sign-in
                // stays usable.
                secured.Dispose();
                return Refused($"Sign-in failed: {ex.Message}");
            }

            // The old credential is ended, with its own sign-out entry, only after the new one has
            // been proved.
            DisposeWsusCredential("replaced by a new sign-in");
            _wsusCredential = new OperatorCredential(user, secured, server);
            log.Info($"{sessionId}: wsus operator sign-in OK for '{user}' @ {server}");
            // Audited after the credential is stored; an unwritable entry is reported alongside
            // success and does not undo the sign-in.
            string unavailable = RoleAuditSignIn("wsus", user, server, null);
            var ok = WsusKeyValue(new() { new("did", "signed-in") });
            return unavailable == null ? ok : ChangeLogPolicy.WithUnavailable(ok, unavailable, "wsus");
        }

        private static List<AgentToolResultChunk> WsusKeyValue(List<KeyValuePair<string, string>> pairs) => KeyValueChunks("wsus", pairs);

        private static List<AgentToolResultChunk> WsusErr(string message) => new()
        {
            new AgentToolResultChunk { ToolId = "wsus", Kind = AgentToolResultKind.Text, Error = message, IsLast = true },
        };

        /// <summary>The update a write is about, as it stood before, for the change log.</summary>
        private static void ReportUpdate(WsusUpdate update)
        {
            // A missing update records no facts; the refusal that follows explains it.
            if (update == null) return;
            ToolAuditScope.Fact("title", update.Title);
            ToolAuditScope.Fact("classification", update.Classification);
            ToolAuditScope.Fact("kb", update.KbArticles);
            ToolAuditScope.Fact("state", WsusView.StateToken(update));
        }

        /// <summary>The groups the update is approved for, which a decline withdraws without saying so.</summary>
        private static void ReportApprovals(IWsusBackend wsus, string id)
        {
            try
            {
                // One approval query per group, so the cost grows with the number of target
                // groups.
                var groups = wsus.ListGroups().Where(g => wsus.IsApprovedFor(id, g)).ToList();
                ToolAuditScope.Fact("approvedFor", string.Join(",", groups));
            }
            catch (WsusUnavailableException e)
            {
                // Only an unavailable server is caught here; that case leaves a note instead of an
                // "approvedFor" fact.
                ToolAuditScope.Note("the approvals could not be read: " + e.Message);
            }
        }
    }
}
