#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Text.Json;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Toolproviders.WsusServer;
using SYNEFEN.Remote.SignalR.Client.Audit;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    public partial class WindowsToolProvider : ToolProvider
    {
        private List<AgentToolResultChunk> BuildWsus(Dictionary<string, string> p)
        {
            // A missing action means "status". Actions are matched in lower case.
            string action = (p.GetValueOrDefault("action") ?? "status").ToLowerInvariant();
            
            // Sign-in and sign-out come before the read-only gate, so a view-only session can
            // still start or end its credential.
            if (action == "sign-in")
            {
                return WsusSignIn(p);
            }
            if (action == "sign-out")
            {
                string unrecorded = DisposeWsusCredential();
                log.Info($"{sessionId}: wsus sign-out");
                List<AgentToolResultChunk> gone = WsusKeyValue(new()
                {
                    new("did", "signed-out")
                });
                return unrecorded == null ? gone : ChangeLogPolicy.WithUnavailable(gone, unrecorded, "wsus");
            }

            // Write actions in a read-only session are refused here, before any connection to the
            // server is made.
            if (WsusWriteActions.Contains(action) && ReadOnlyAccess())
            {
                throw new UnauthorizedAccessException(NO_ACCESS_ERROR);
            }

            IWsusBackend wsus = null;
            try
            {
                // Connected inside the try, so an unavailable server is handled by the catch below
                // and any backend created is disposed in the finally.
                wsus = ConnectWsus(p);
                switch (action)
                {
                    case "status":
                    {
                        WsusServerInfo info = wsus.GetServerInfo();
                        OperatorCredential held = EffectiveWsusCredential;
                        // Against the local server a held credential is never used, so it reports
                        // as not signed in with an empty user.
                        bool local = WsusApiBackend.TargetsThisMachine(WsusTarget(p));
                        List<KeyValuePair<string, string>> status = new()
                        {
                            new("available", Bool(true)),
                            new("local", Bool(local)),
                            new("signedIn", Bool(!local && held != null)),
                            new("user", local ? string.Empty : held?.User ?? string.Empty),
                            new("target", held?.Server ?? WsusTarget(p) ?? string.Empty),
                            new("name", info.Name),
                            new("version", info.Version),
                            new("updates", WsusView.Count(info.UpdateCount)),
                            new("computers", WsusView.Count(info.ComputerCount)),
                            new("writable", Bool(!ReadOnlyAccess())),
                            new("maxRows", WsusView.Count(WsusQueryPolicy.MaxRows))
                        };
                        return WsusKeyValue(status);
                    }
                    case "updates":
                    {
                        WsusFilter filter = ReadFilter(p, out string refusal);
                        if (filter == null)
                        {
                            return WsusErr(refusal);
                        }
                        // The total is counted first, and an oversized result is refused before
                        // any rows are fetched.
                        int total = wsus.CountUpdates(filter);
                        string refused = WsusQueryPolicy.RefuseFetch(total);
                        if (refused != null)
                        {
                            return WsusErr(refused);
                        }
                        List<AgentToolResultChunk> page = ChunkTable("wsus", WsusView.UpdateColumns, WsusView.UpdateRows(
                            wsus.ListUpdates(filter)));
                        // The cursor on the last chunk carries the total match count. An empty
                        // table gets no cursor.
                        if (page.Count > 0)
                        {
                            page[^1].Cursor = "matching=" + WsusView.Count(total);
                        }
                        return page;
                    }
                    case "count":
                    {
                        WsusFilter filter = ReadFilter(p, out string refusal);
                        if (filter == null)
                        {
                            return WsusErr(refusal);
                        }
                        int total = wsus.CountUpdates(filter);
                        List<KeyValuePair<string, string>> counted = new()
                        {
                            new("matching", WsusView.Count(total)),
                            new("maxRows", WsusView.Count(WsusQueryPolicy.MaxRows)),
                            new("fetchable", Bool(WsusQueryPolicy.RefuseFetch(total) == null))
                        };
                        return WsusKeyValue(counted);
                    }
                    case "update":
                    {
                        string id = Require(p, "id");
                        string group = p.GetValueOrDefault("group") ?? string.Empty;
                        WsusUpdate update = wsus.GetUpdate(id);
                        if (update == null)
                        {
                            return WsusErr("That update is not on this server any more.");
                        }
                        // With no group given, the server is not asked and "approved" reads false.
                        bool approved = !string.IsNullOrWhiteSpace(group)
                            && wsus.IsApprovedFor(id, group);
                        List<KeyValuePair<string, string>> detail = new()
                        {
                            new("id", update.Id),
                            new("title", update.Title),
                            new("classification", update.Classification),
                            new("state", WsusView.StateToken(update)),
                            new("arrival", update.Arrival),
                            new("kb", update.KbArticles),
                            new("severity", update.Severity),
                            new("requiresLicense", Bool(update.RequiresLicenseAcceptance)),
                            new("approvedForGroup", Bool(approved)),
                            new("warnings", string.Join(",", WsusWritePolicy.ApproveWarnings(update, approved)))
                        };
                        return WsusKeyValue(detail);
                    }
                    case "classifications":
                        return ChunkTable("wsus", WsusView.NameColumns, WsusView.NameRows(wsus.ListClassifications()));
                    case "groups":
                        return ChunkTable("wsus", WsusView.NameColumns, WsusView.NameRows(wsus.ListGroups()));
                    case "products":
                        return ChunkTable("wsus", WsusView.NameColumns, WsusView.NameRows(wsus.ListProducts()));
                    case "describe-many":
                    {
                        // Ids are split on commas, trimmed, and blanks and duplicates dropped: "a,
                        // b,,a" gives [a, b], count 2.
                        List<string> requested = (p.GetValueOrDefault("ids") ?? string.Empty).Split(',')
                            .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
                        string group = p.GetValueOrDefault("group") ?? string.Empty;
                        // This uses the same size limit as approve-many, so the preview covers
                        // exactly the batches that approve-many would accept.
                        string shape = WsusWritePolicy.RefuseApproveMany(requested.Count);
                        if (shape != null)
                        {
                            return WsusErr(shape);
                        }
                        int declined = 0;
                        int already = 0;
                        int licensed = 0;
                        int superseded = 0;
                        int missing = 0;
                        // The counters overlap: one update can count as declined, superseded,
                        // licensed and already at once. A missing update counts only as missing.
                        foreach (string id in requested)
                        {
                            WsusUpdate update = wsus.GetUpdate(id);
                            if (update == null)
                            {
                                missing++;
                                continue;
                            }
                            if (update.IsDeclined)
                            {
                                declined++;
                            }
                            if (update.IsSuperseded)
                            {
                                superseded++;
                            }
                            if (update.RequiresLicenseAcceptance)
                            {
                                licensed++;
                            }
                            if (!string.IsNullOrWhiteSpace(group) && wsus.IsApprovedFor(id, group))
                            {
                                already++;
                            }
                        }
                        return WsusKeyValue(new()
                        {
                            new("count", WsusView.Count(requested.Count)),
                            new("declined", WsusView.Count(declined)),
                            new("already", WsusView.Count(already)),
                            new("licensed", WsusView.Count(licensed)),
                            new("superseded", WsusView.Count(superseded)),
                            new("missing", WsusView.Count(missing)),
                            new("group", group)
                        });
                    }
                    case "approve":
                    {
                        string id = Require(p, "id");
                        string group = p.GetValueOrDefault("group") ?? string.Empty;
                        WsusUpdate before = wsus.GetUpdate(id);
                        ReportUpdate(before);
                        // Facts about the update are recorded before the policy check, so a
                        // refused approve still shows what it was about.
                        string refusal = WsusWritePolicy.RefuseApprove(before, group, wsus.ListGroups());
                        if (refusal != null)
                        {
                            return WsusErr(refusal);
                        }
                        // The audited write begins only once the policy accepts it; refusals
                        // return before this point.
                        ToolAuditScope.Begin();
                        wsus.Approve(id, group);
                        // The update is re-read from the server to verify the change; a mismatch
                        // is logged with the code "verify-failed" rather than as a success.
                        WsusUpdate after = wsus.GetUpdate(id);
                        string failure = WsusWritePolicy.VerifyApproved(after);
                        if (failure != null)
                        {
                            ToolAuditScope.FailedCode("verify-failed");
                            return WsusErr(failure);
                        }
                        // Approving a declined update also clears the decline, which is reported
                        // in "alsoDid".
                        return WsusResult(after, group, "approved", before.IsDeclined ? "undeclined" : string.Empty);
                    }
                    case "approve-many":
                    {
                        List<string> requested = (p.GetValueOrDefault("ids") ?? string.Empty).Split(',')
                            .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
                        string group = p.GetValueOrDefault("group") ?? string.Empty;
                        string shape = WsusWritePolicy.RefuseApproveMany(requested.Count);
                        if (shape != null)
                        {
                            return WsusErr(shape);
                        }
                        // Groups are listed once and reused for every id in the batch.
                        List<string> existing = wsus.ListGroups();
                        string groupRefusal = WsusWritePolicy.RefuseGroup(group, existing);
                        if (groupRefusal != null)
                        {
                            return WsusErr(groupRefusal);
                        }
                        int approvedCount = 0;
                        int already = 0;
                        int undeclined = 0;
                        List<string> failures = new();
                        ToolAuditScope.Begin();
                        // A failure on one id never stops the batch; each id gets its own change
                        // row with its outcome.
                        foreach (string id in requested)
                        {
                            WsusUpdate update = wsus.GetUpdate(id);
                            if (update == null)
                            {
                                failures.Add("an update is no longer on this server");
                                Outcome(id, "failed: an update is no longer on this server");
                                continue;
                            }
                            string refusal = WsusWritePolicy.RefuseApprove(update, group, existing);
                            if (refusal != null)
                            {
                                failures.Add(refusal);
                                Outcome(id, "failed: " + refusal);
                                continue;
                            }
                            // Already approved is the goal, not a failure.
                            if (wsus.IsApprovedFor(id, group))
                            {
                                already++;
                                Outcome(id, "already");
                                continue;
                            }
                            // Taken from the pre-approve read, because the re-read below reflects
                            // the new state.
                            bool wasDeclined = update.IsDeclined;
                            try
                            {
                                wsus.Approve(id, group);
                            }
                            catch (Exception e)
                            {
                                failures.Add("'" + update.Title + "': " + e.Message);
                                Outcome(id, "failed: " + e.Message);
                                continue;
                            }
                            WsusUpdate latest = wsus.GetUpdate(id);
                            // Approve is trusted only if a fresh read reports the update as
                            // approved.
                            if (latest == null || !latest.IsApproved)
                            {
                                failures.Add("'" + update.Title + "': the server still reports it as not approved");
                                Outcome(id, "failed: the server still reports it as not approved");
                                continue;
                            }
                            approvedCount++;
                            if (wasDeclined)
                            {
                                undeclined++;
                            }
                            Outcome(id, wasDeclined ? "undeclined" : "approved");
                        }
                        // The totals are recorded as facts after the loop, alongside the per-id
                        // change rows.
                        ToolAuditScope.Fact("requested", requested.Count.ToString(CultureInfo.InvariantCulture));
                        ToolAuditScope.Fact("approved", approvedCount.ToString(CultureInfo.InvariantCulture));
                        ToolAuditScope.Fact("already", already.ToString(CultureInfo.InvariantCulture));
                        ToolAuditScope.Fact("undeclined", undeclined.ToString(CultureInfo.InvariantCulture));
                        ToolAuditScope.Fact("failedCount", failures.Count.ToString(CultureInfo.InvariantCulture));
                        // Only the first three failure reasons are returned, but "failed" counts
                        // every failure.
                        return WsusKeyValue(new()
                        {
                            new("did", "approved-many"),
                            new("requested", WsusView.Count(requested.Count)),
                            new("approved", WsusView.Count(approvedCount)),
                            new("already", WsusView.Count(already)),
                            new("undeclined", WsusView.Count(undeclined)),
                            new("failed", WsusView.Count(failures.Count)),
                            new("reasons", string.Join(" | ", failures.Take(3))),
                            new("group", group)
                        });
                    }
                    case "decline":
                    {
                        string id = Require(p, "id");
                        WsusUpdate update = wsus.GetUpdate(id);
                        ReportUpdate(update);
                        string refusal = WsusWritePolicy.RefuseDecline(update);
                        if (refusal != null)
                        {
                            return WsusErr(refusal);
                        }
                        // Declining an approved update revokes every group's approval quietly;
                        // the audit row has to say so, because "declined" alone reads as a plain
                        // decline of something nobody had approved.
                        if (update.IsApproved && ToolAuditScope.Active)
                        {
                            ReportApprovals(wsus, id);
                        }
                        ToolAuditScope.Begin();
                        wsus.Decline(id);
                        WsusUpdate after = wsus.GetUpdate(id);
                        string failure = WsusWritePolicy.VerifyDeclined(after);
                        if (failure != null)
                        {
                            ToolAuditScope.FailedCode("verify-failed");
                            return WsusErr(failure);
                        }
                        // "withdrew" marks that the decline also removed existing approvals.
                        return WsusResult(after, string.Empty, "declined", update.IsApproved ? "withdrew" : string.Empty);
                    }
                    case "withdraw":
                    {
                        string id = Require(p, "id");
                        string group = p.GetValueOrDefault("group") ?? string.Empty;
                        WsusUpdate update = wsus.GetUpdate(id);
                        ReportUpdate(update);
                        string refusal = WsusWritePolicy.RefuseRemoveApproval(update, group,
                            wsus.ListGroups());
                        if (refusal != null)
                        {
                            return WsusErr(refusal);
                        }
                        ToolAuditScope.Begin();
                        wsus.WithdrawApproval(id, group);
                        WsusUpdate after = wsus.GetUpdate(id);
                        string failure = WsusWritePolicy.VerifyWithdrawn(after);
                        if (failure != null)
                        {
                            ToolAuditScope.FailedCode("verify-failed");
                            return WsusErr(failure);
                        }
                        return WsusResult(after, group, "withdrawn", string.Empty);
                    }
                    default:
                        return WsusErr("Unknown wsus action '" + action + "'.");
                }
            }
            catch (WsusUnavailableException unavailable)
            {
                // Recorded as the scope's failure first; "status" then answers with
                // available=false instead of an error.
                ToolAuditScope.Failed(unavailable);
                if (action == "status")
                {
                    return WsusKeyValue(new()
                    {
                        new("available", Bool(false)),
                        new("reason", unavailable.Message),
                        new("writable", Bool(false))
                    });
                }
                return WsusErr(unavailable.Message);
            }
            finally
            {
                // The backend is null here when ConnectWsus itself threw.
                wsus?.Dispose();
            }

            void Outcome(string updateId, string what)
            {
                // Each row is keyed by update id with no before-value, only the outcome text.
                ToolAuditScope.Change(new ChangeLogChange(updateId, null, what));
            }
        }

        // Parses and tokenises every query option once, so the listing, the count and
        // the refusal all agree about what the agent asked for.
        private static WsusFilter ReadFilter(Dictionary<string, string> p, out string refusal)
        {
            // The first invalid option wins: null is returned with its refusal and later options
            // are not parsed.
            string approval = WsusQueryPolicy.ApprovalToken(p.GetValueOrDefault("approval"), out refusal);
            if (refusal != null)
            {
                return null;
            }
            DateTime? from = WsusQueryPolicy.ParseDate(p.GetValueOrDefault("from"), "from", out refusal);
            if (refusal != null)
            {
                return null;
            }
            DateTime? to = WsusQueryPolicy.ParseDate(p.GetValueOrDefault("to"), "to", out refusal);
            if (refusal != null)
            {
                return null;
            }
            return new WsusFilter
            {
                Text = p.GetValueOrDefault("text"),
                ApprovalState = approval,
                Classification = p.GetValueOrDefault("classification"),
                FromArrival = from,
                ToArrival = to,
                ExcludeInfrastructure = string.Equals(p.GetValueOrDefault("excludeInfrastructure"),
                    "true", StringComparison.OrdinalIgnoreCase)
            };
        }

        // The result of a single write, naming the update by its title as well as its id.
        private static List<AgentToolResultChunk> WsusResult(WsusUpdate after, string group, string did,
            string alsoDid)
        {
            return WsusKeyValue(new()
            {
                new("did", did),
                new("alsoDid", alsoDid),
                new("id", after.Id),
                new("title", after.Title),
                new("group", group),
                new("state", WsusView.StateToken(after)),
                new("approved", Bool(after.IsApproved)),
                new("declined", Bool(after.IsDeclined))
            });
        }

        // The target a listing names, falling back to a held sign-in. Empty means the local machine.
        private string WsusTarget(Dictionary<string, string> p)
        {
            string argv = p.GetValueOrDefault("server");
            // A blank server argument falls back to the held sign-in's server, which may itself be
            // null.
            if (!string.IsNullOrWhiteSpace(argv))
            {
                return argv.Trim();
            }
            return EffectiveWsusCredential?.Server;
        }


        // Reuses the held sign in for a remote target, and never offers it to the local server.
        private IWsusBackend ConnectWsus(Dictionary<string, string> p)
        {
            string server = WsusTarget(p);
            // The local server is always reached without credentials, even when one is held.
            if (WsusApiBackend.TargetsThisMachine(server))
            {
                return new WsusApiBackend(null, null, null, false, 8530);
            }
            OperatorCredential held = EffectiveWsusCredential;
            // A remote target with no held sign-in connects with a null user and password.
            return new WsusApiBackend(server, held?.User, held?.Password, false, 8530);
        }

    }
}
