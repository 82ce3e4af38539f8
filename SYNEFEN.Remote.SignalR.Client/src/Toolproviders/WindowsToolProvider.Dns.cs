/*
 * Handles DNS tool requests, choosing the work from the "action" parameter. Sign-in, sign-out and
 * status work only on the held credentials (_dnsCredential, _adCredential, EffectiveDnsCredential)
 * and open no server connection. Every other action opens one backend per request, runs one read
 * or write and disposes it in the finally block. Writes are refused for read-only access, and need
 * a sign-in unless they target this machine. Each write works out the owner name, checks the
 * server's current state, records audit facts, calls ToolAuditScope.Begin just before changing
 * anything, then checks the result and reports it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;

using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Audit;
using SYNEFEN.Remote.SignalR.Client.Toolproviders.DnsServer;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    //DNS
    partial class WindowsToolProvider
    {
        /// <summary>
        /// Entry point for every DNS action. Exceptions from the connected actions come back as
        /// error chunks. The read-only check sits before the try, so its exception leaves this
        /// method.
        /// </summary>
        private List<AgentToolResultChunk> BuildDns(Dictionary<string, string> p)
        {
            // A missing action means "status", and case is folded, so "ZONES" runs the "zones"
            // branch.
            string action = (p.GetValueOrDefault("action") ?? "status").ToLowerInvariant();
            switch (action)
            {
                case "sign-in":
                    return DnsSignIn(p);
                case "sign-out":
                {
                    // Read before DisposeDnsCredential runs, so the check below sees the state the
                    // operator signed out of.
                    bool hadDnsCredential = _dnsCredential != null;
                    // Returns an availability message or null. When it is not null, the OK reply
                    // is wrapped with that message below.
                    string dnsAvailability = DisposeDnsCredential(null);

                    // When the DNS console had no sign-in of its own it rode the
                    // Active Directory one, so signing out here ends that one too.
                    if (!hadDnsCredential && _adCredential != null)
                    {
                        // The Active Directory sign-out's availability message replaces the DNS
                        // one.
                        dnsAvailability = DisposeAdCredential("signed out in the DNS console");
                        log.Info($"{sessionId}: dns sign-out ended the shared Active Directory sign-in");
                    }
                    return dnsAvailability != null
                        ? ChangeLogPolicy.WithUnavailable(DnsOk(), dnsAvailability, "dns")
                        : DnsOk();
                }
                case "status":
                    return DnsStatus();
            }

            // Write actions are gated before ConnectDns, so a refused write never opens a
            // connection.
            if (DnsWriteActions.Contains(action))
            {
                // This throws rather than returning DnsErr. Being outside the try, it is neither
                // audited nor logged here.
                if (ReadOnlyAccess())
                {
                    throw new UnauthorizedAccessException(NO_ACCESS_ERROR);
                }

                // A reader may look at a server the agent can reach as itself, but
                // changing one another way means being signed in.
                if (!TargetsLocalDns(p) && EffectiveDnsCredential == null)
                    return DnsErr("Sign in to change records on another server.");
            }
            // Declared outside the try so the finally can dispose it. It stays null if ConnectDns
            // throws, hence the null-conditional dispose.
            IDnsBackend dns = null;
            try
            {
                // Connecting inside the try turns an unreachable server into an error chunk
                // instead of an exception.
                dns = ConnectDns(p);
                switch (action)
                {
                    case "server":
                    {
                        DnsServerInfo info = dns.GetServerInfo();
                        return DnsKeyValue(new List<KeyValuePair<string, string>>
                        {
                            new("name", info.Name),
                            new("version", info.Version),
                            new("zones", info.ZoneCount.ToString())
                        });
                    }
                    case "zones":
                        return DnsZoneTable(dns.ListZones());
                    case "zone":
                    {
                        string zoneName = Require(p, "zone");
                        DnsZone z = dns.GetZone(zoneName);
                        if (z == null) return DnsErr($"There is no zone '{zoneName}' on this server.");
                        return DnsKeyValue(new List<KeyValuePair<string, string>>
                        {
                            new("name", z.Name),
                            new("type", z.ZoneType),
                            new("storage", z.DsIntegrated ? "directory" : "file"),
                            new("reverse", Bool(z.Reverse)),
                            new("allowUpdate", z.AllowUpdate.ToString()), // 0 none, 1 any, 2 secure
                            new("aging", Bool(z.Aging)),
                            new("paused", Bool(z.Paused)),
                            new("dataFile", z.DataFile),
                            new("defaultTtl", z.DefaultTtl.ToString())
                        });
                    }
                    case "records":
                        // DnsRecordTable checks that the zone exists itself, so a missing "zone"
                        // parameter fails in Require and a wrong one gets the no-such-zone
                        // message.
                        return DnsRecordTable(dns, Require(p, "zone"));
                    case "replace-record":
                        return DnsReplaceRecord(dns, p);
                    case "create-ptr":
                        return DnsCreateMissingPtr(dns, p);
                    case "create-record":
                        return DnsCreateRecord(dns, p);
                    case "delete-record":
                        return DnsDeleteRecord(dns, p);
                    default:
                        return DnsErr($"Unknown dns action '{action}'");
                }
            }
            catch (DnsUnavailableException e)
            {
                // The expected unavailability case is audited and returned but not logged as a
                // warning.
                ToolAuditScope.Failed(e);
                return DnsErr(e.Message);
            }
            catch (Exception e)
            {
                // Any other failure, including a Require or TTL ArgumentException, is logged,
                // audited and returned with its message text.
                log.Warn($"{sessionId}: dns action '{action}' failed", e);
                ToolAuditScope.Failed(e);
                return DnsErr(e.Message);
            }
            finally { dns?.Dispose(); }
        }

        /// <summary>
        /// Whether a request aims at this machine: the server it names, or the one
        /// the sign-in was for.
        /// </summary>
        private bool TargetsLocalDns(Dictionary<string, string> p)
        {
            // Same server choice as ConnectDns, so the write gate judges the server that will
            // actually be contacted.
            string target = p.GetValueOrDefault("server");
            if (string.IsNullOrWhiteSpace(target)) target = EffectiveDnsCredential?.Server;
            return MicrosoftDnsBackend.TargetsThisMachine(target);
        }

        /// <summary>
        /// Connect to the DNS server the request names, or the one the sign-in was
        /// for, with the signed-in account if there is one.
        /// </summary>
        private IDnsBackend ConnectDns(Dictionary<string, string> p)
        {
            // Read once so the server, user and password all come from the same credential.
            OperatorCredential credential = EffectiveDnsCredential;
            string server = p.GetValueOrDefault("server");
            if (string.IsNullOrWhiteSpace(server)) server = credential?.Server;
            // With no credential, user and password are passed as null.
            return new MicrosoftDnsBackend(server,
                credential?.User,
                credential?.Password);
        }

        private List<AgentToolResultChunk> DnsSignIn(Dictionary<string, string> p)
        {
            string user = p.GetValueOrDefault("user");
            string rawPassword = p.GetValueOrDefault("password");
            // Trimmed, and blank becomes null, so the audit and the local-machine check never see
            // an empty or space-only name.
            string server = (p.GetValueOrDefault("server") ?? string.Empty).Trim();
            if (server.Length == 0) server = null;

            // A refusal is audited too, with the target as the operator typed it.
            List<AgentToolResultChunk> Refused(string message)
            {
                // Every refusal goes through RoleAuditSignIn with its message. If the audit
                // reports an availability problem, that is folded into the error text.
                string availability = RoleAuditSignIn("dns", user, server, message);
                return DnsErr(availability == null
                    ? message : ChangeLogPolicy.WithUnavailable(message, availability));
            }

            // The user must be non-blank, but the password only needs to be non-empty, so a
            // password made of spaces is accepted.
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(rawPassword))
                return Refused("User and password are required.");

            // On this machine itself changes run as the agent's own account, so a
            // sign-in would not be used.
            if (MicrosoftDnsBackend.TargetsThisMachine(server))
                return Refused("This is the DNS server itself, so changes run as " +
                               "the agent's own account - a sign-in would not be " +
                               "used. Name a different server to manage one remotely.");

            // The SecureString is owned here: it is disposed if the probe fails, and otherwise
            // handed to the stored OperatorCredential.
            SecureString securePassword = ToSecure(rawPassword);

            // Prove the credential before keeping it: the server must answer to it.
            try
            {
                // The probe is one GetServerInfo call, and any exception from connecting or asking
                // counts as a failed sign-in. The using disposes the probe whatever happens.
                using (var probe = new MicrosoftDnsBackend(server, user, securePassword))
                    probe.GetServerInfo();
            }
            catch (Exception e)
            {
                securePassword.Dispose();
                return Refused($"Sign-in failed: {e.Message}");
            }

            // Replace any earlier sign-in.
            DisposeDnsCredential("replaced by a new sign-in");
            // The stored server may be null when none was given.
            _dnsCredential = new OperatorCredential(user, securePassword, server);
            log.Info($"{sessionId}: dns operator sign-in OK for '{user}'" +
                     $"{(server != null ? " @ " + server : string.Empty)}");
            {
                // A success is audited with a null message. Only an availability problem changes
                // the plain OK reply.
                string availability = RoleAuditSignIn("dns", user, server, null);
                return availability == null
                    ? DnsOk()
                    : ChangeLogPolicy.WithUnavailable(DnsOk(), availability, "dns");
            }
        }

        /// <summary>
        /// Example: a credential for a remote server "dns2" with write access gives local=false,
        /// writable=true, signedIn=true and its user. An own DNS sign-in never makes inherited
        /// true.
        /// </summary>
        private List<AgentToolResultChunk> DnsStatus()
        {
            OperatorCredential credential = EffectiveDnsCredential;
            bool local = MicrosoftDnsBackend.TargetsThisMachine(credential?.Server);
            return DnsKeyValue(new List<KeyValuePair<string, string>>
            {
                new("local", Bool(local)),
                new("writable", Bool(!ReadOnlyAccess() && (local || credential != null))),
                new("signedIn", Bool(!local && credential != null)),
                new("user", local ? string.Empty : credential?.User ?? string.Empty),
                new("server", credential?.Server ?? string.Empty),
                new("inherited", Bool(!local && _dnsCredential == null && _adCredential != null))
            });
        }

        // ---------------------------------------------------------------
        // Formatting
        // ---------------------------------------------------------------

        private List<AgentToolResultChunk> DnsZoneTable(List<DnsZone> zones)
        {
            // One row per zone, with cells in the same order as the header list below.
            List<List<string>> rows = zones.Select(z =>
            {
                List<string> cells = new();
                cells.Add(z.Name);
                cells.Add(z.ZoneType);
                cells.Add(z.DsIntegrated ? "directory" : "file");
                // Example: 2 gives "secure", while an unexpected 3 is shown as "3".
                cells.Add(z.AllowUpdate switch
                {
                    0 => "none", 1 => "any", 2 => "secure", _ => z.AllowUpdate.ToString()
                });
                cells.Add(z.Reverse ? "reverse" : "forward");
                cells.Add(Bool(z.Aging));
                return cells;
            }).ToList();
            return ChunkTable("dns", new List<string> { "Name", "Type", "Storage", "Updates", "Direction", "Aging" }, rows);
        }

        private List<AgentToolResultChunk> DnsRecordTable(IDnsBackend dns, string zoneName)
        {
            // The zone is looked up first, so a wrong name gives a clear message rather than an
            // empty or failed listing.
            DnsZone zone = dns.GetZone(zoneName);
            if (zone == null) return DnsErr($"There is no zone '{zoneName}' on this server.");
            List<DnsRecord> records = dns.ListRecords(zoneName);

            // The reverse-record cross-check reads the PTR records of every zone. It
            // is only wanted when the zone being listed holds A or AAAA records, so a
            // zone without any does not pay for it.
            Func<DnsRecord, string> ptrStatus;
            // Example: a zone holding only CNAME and MX records takes this branch and never calls
            // ListZones or ListPointers.
            if (!records.Any(r => r.Type == "A" || r.Type == "AAAA"))
            {
                ptrStatus = DnsRecordView.NoPtrStatus();
            }
            else
            {
                // A failed cross-check is logged and falls back to NoPtrStatus, so the record
                // listing is still returned.
                try { ptrStatus = DnsRecordView.PtrResolver(dns.ListZones(), dns.ListPointers()); }
                catch (Exception e)
                {
                    log.Warn($"{sessionId}: dns reverse-record check failed for zone '{zoneName}'", e);
                    ptrStatus = DnsRecordView.NoPtrStatus();
                }
            }
            // The server's zone name is used, not the text the request gave.
            return ChunkTable("dns", DnsRecordView.Columns, DnsRecordView.Rows(zone.Name, records, ptrStatus));
        }

        // ---------------------------------------------------------------
        // Writes
        // ---------------------------------------------------------------

        private List<AgentToolResultChunk> DnsCreateRecord(IDnsBackend dns, Dictionary<string, string> p)
        {
            string zoneName = Require(p, "zone");
            // Upper-cased so "a" and "A" reach the policy and the lookups as the same type.
            string type = Require(p, "type").ToUpperInvariant();
            string data = Require(p, "data");
            string requestedName = p.GetValueOrDefault("name");

            // The same derivation as replace and delete, so all three reach the same owner for the
            // same input.
            string owner = DnsRecordTypes.OwnerNameFor(zoneName, requestedName);
            // Recorded before any check, so refusals are audited with the owner too.
            ToolAuditScope.Fact("owner", owner);

            // Existence is checked here, not trusted from the client: creating where
            // a record already is would double it.
            if (dns.GetZone(zoneName) == null)
            {
                ToolAuditScope.Refuse("not-found");
                return DnsErr($"There is no zone '{zoneName}' on this server.");
            }
            List<DnsRecord> ownerRecords = dns.FindByOwner(zoneName, owner);
            // ownerRecords holds everything at the owner, of any type. The exact match uses the
            // canonical form of the data, so both kinds of conflict reach RefuseCreate.
            bool exactDataExists = dns.FindRecord(zoneName, owner, type,
                DnsRecordTypes.Canonical(type, data)) != null;
            string refusal = DnsWritePolicy.RefuseCreate(type, owner, ownerRecords, exactDataExists);
            if (refusal != null)
            {
                ToolAuditScope.Refuse("exists");
                return DnsErr(refusal);
            }

            // Reached only after every refusal check has passed, right before the server is asked
            // to change anything.
            ToolAuditScope.Begin();
            DnsRecord created = dns.CreateRecord(zoneName, owner, type, OptionalTtl(p), data);
            // A null result means the server did not produce the record, and the message says
            // nothing was changed.
            if (created == null)
            {
                ToolAuditScope.FailedCode("verify-failed");
                return DnsErr($"The server did not create the {type} record for '{owner}'. Nothing was changed.");
            }
            ReportRecordAfter(created, owner);
            return DnsRecordResult(created, zoneName, owner);
        }

        private List<AgentToolResultChunk> DnsReplaceRecord(IDnsBackend dns, Dictionary<string, string> p)
        {
            string zoneName = Require(p, "zone");
            string type = Require(p, "type").ToUpperInvariant();

            // One derivation for every name hand-off, here as everywhere else.
            string owner = DnsRecordTypes.OwnerNameFor(zoneName, p.GetValueOrDefault("name"));
            string oldData = Require(p, "data");
            string newData = Require(p, "newData");
            ToolAuditScope.Fact("owner", owner);

            // The record the operator named must still be there and still say what
            // they were shown; see DnsWritePolicy.
            DnsRecord found = dns.FindRecord(zoneName, owner, type, oldData);
            if (found != null)
            {
                ToolAuditScope.Fact("data", found.Data);
                ToolAuditScope.Fact("ttl", found.Ttl.ToString());
            }
            string refusal = DnsWritePolicy.RefuseReplace(found, type, owner,
                IsTrue(p, "convertToStatic"));
            if (refusal != null)
            {
                // Only a missing record gets the "not-found" audit code. Other refusals return
                // without a Refuse call.
                if (found == null) ToolAuditScope.Refuse("not-found");
                return DnsErr(refusal);
            }
            // An explicit TTL wins, otherwise the current one is kept. Example: "ttl"="600" gives
            // 600, and a blank one keeps found.Ttl, say 3600. This reads found, so it counts on a
            // null refusal only coming with a found record.
            uint ttl = OptionalTtl(p) ?? found.Ttl;

            ToolAuditScope.Begin();
            DnsRecord updated = dns.ReplaceRecord(found, ttl, newData);

            if (updated == null)
            {
                // The replacement did not verify; the original is looked up again to
                // say whether it is still there or gone.
                DnsRecord current = dns.FindRecord(zoneName, owner, type, oldData);
                ToolAuditScope.FailedCode("verify-failed");
                ToolAuditScope.Note(current != null
                    ? "the original is still there"
                    : "the original record is gone");
                return DnsErr(current != null
                    ? $"The change was not applied; '{owner}' still holds {current.Data}."
                    : $"The change did not take effect and the original record is gone. " +
                      $"It was: {owner} {type} {oldData} (TTL {found.Ttl}).");
            }
            ReportRecordAfter(updated, owner);
            return DnsRecordResult(updated, zoneName, owner);
        }

        /// <summary>
        /// Delete the exact record the operator named. Records that
        /// <see cref="DnsWritePolicy.RefuseDelete"/> protects are refused unless the
        /// operator confirms it.
        /// </summary>
        private List<AgentToolResultChunk> DnsDeleteRecord(IDnsBackend dns, Dictionary<string, string> p)
        {
            string zoneName = Require(p, "zone");
            string type = Require(p, "type").ToUpperInvariant();
            string owner = DnsRecordTypes.OwnerNameFor(zoneName, p.GetValueOrDefault("name"));
            string data = Require(p, "data");
            ToolAuditScope.Fact("owner", owner);

            // Policy runs before any lookup, so a protected record is refused even if it does not
            // exist. confirmInfrastructure is the operator's override.
            string refusal = DnsWritePolicy.RefuseDelete(type, owner, zoneName, IsTrue(p, "confirmInfrastructure"));
            if (refusal != null)
            {
                ToolAuditScope.Refuse("protected");
                return DnsErr(refusal);
            }

            // Only an exact owner, type and data match is deleted, never just any record at the
            // owner.
            DnsRecord found = dns.FindRecord(zoneName, owner, type, data);
            if (found == null)
            {
                // Nothing matched: say so rather than claiming to have removed
                // something that was already gone.
                ToolAuditScope.NoOp("no such record: nothing was deleted");
                return DnsText($"'{owner}' has no {type} record with that data; nothing to delete.");
            }
            ToolAuditScope.Fact("data", found.Data);
            ToolAuditScope.Fact("ttl", found.Ttl.ToString());
            // A record still there afterwards is a delete that did not happen.
            ToolAuditScope.Begin();
            // Begin comes right before the delete. A false return means the record was still found
            // afterwards.
            if (!dns.DeleteRecord(found))
            {
                ToolAuditScope.FailedCode("verify-failed");
                return DnsErr($"The {type} record for '{owner}' is still there after the delete.");
            }
            // Logged with the data the operator gave, not found.Data.
            log.Info($"{sessionId}: dns deleted {type} {owner} ({data}) in zone {zoneName}");
            return DnsText($"Deleted {type} {owner} ({data}).");
        }

        /// <summary>
        /// Add the missing reverse (PTR) record for an address, in the reverse zone
        /// that covers it. Refused when that zone does not exist on this server - this
        /// never creates a zone.
        /// </summary>
        private List<AgentToolResultChunk> DnsCreateMissingPtr(IDnsBackend dns, Dictionary<string, string> p)
        {
            string address = Require(p, "address");
            // The PTR target is the host name as normalised by ReverseName.
            string target = ReverseName.Normalise(Require(p, "host"));
            // Null means the text did not parse as an IP address, and nothing is looked up.
            string ownerName = ReverseName.ForAddress(address);
            if (ownerName == null) return DnsErr($"'{address}' is not an IP address.");

            // The covering reverse zone is picked from all zones on the server. None found is a
            // refusal, and no zone is created.
            DnsZone zone = DnsWritePolicy.ReverseZoneFor(dns.ListZones(), ownerName);
            if (zone == null)
            {
                ToolAuditScope.Refuse("not-found");
                return DnsErr($"No reverse zone on this server covers {address}. " +
                              $"A zone for {ownerName} would have to exist first.");
            }
            ToolAuditScope.Fact("zone", zone.Name);
            ToolAuditScope.Fact("owner", ownerName);

            // A PTR that is already there is not replaced by adding a second one; the
            // operator has to replace it on purpose.
            List<DnsRecord> existing = dns.FindByOwner(zone.Name, ownerName)
                                          .Where(r => r.Type == "PTR").ToList();
            if (existing.Count > 0)
            {
                ToolAuditScope.Refuse("exists");
                return DnsErr($"{ownerName} already points at " +
                              $"{string.Join(", ", existing.Select(r => r.Data))}. " +
                              $"Replace that record instead of adding a second one.");
            }

            ToolAuditScope.Begin();
            // A blank TTL passes null and leaves the TTL to CreateRecord.
            DnsRecord created = dns.CreateRecord(zone.Name, ownerName, "PTR", OptionalTtl(p), target);
            if (created == null)
            {
                ToolAuditScope.FailedCode("verify-failed");
                return DnsErr($"The server did not create the PTR record in {zone.Name}. Nothing was changed.");
            }
            // Only the resulting data is recorded here, as dataAfter.
            ToolAuditScope.Fact("dataAfter", created.Data);
            return DnsRecordResult(created, zone.Name, ownerName);
        }

        /// <summary>
        /// Audits the record as the server returned it, not as requested.
        /// </summary>
        private static void ReportRecordAfter(DnsRecord r, string intendedOwner)
        {
            ToolAuditScope.Fact("dataAfter", r.Data);
            ToolAuditScope.Fact("ttlAfter", r.Ttl.ToString());
            ToolAuditScope.Fact("ownerAfter", r.OwnerName);
            // A record that came back under another name than intended is noted.
            if (!string.Equals(ReverseName.Normalise(r.OwnerName),
                               ReverseName.Normalise(intendedOwner),
                               StringComparison.OrdinalIgnoreCase))
            {
                ToolAuditScope.Fact("renamed", intendedOwner);
            }
        }

        /// <summary>
        /// Builds the reply for a created or replaced record. "name" is shown relative to the zone,
        /// and "fqdn" is the full owner name.
        /// </summary>
        private static List<AgentToolResultChunk> DnsRecordResult(DnsRecord r, string zone, string intendedOwner)
        {
            List<KeyValuePair<string, string>> pairs = new()
            {
                new("zone", zone),
                new("name", DnsRecordView.DisplayName(r.OwnerName, zone)),
                new("fqdn", r.OwnerName),
                new("type", r.Type),
                new("ttl", r.Ttl.ToString()),
                new("data", r.Data),
                new("timestamp", r.IsStatic ? "static" : DnsRecordView.FormatAgingTimestamp(r.Timestamp))
            };
            // The record came back under another name than intended; say so.
            if (!string.Equals(ReverseName.Normalise(r.OwnerName),
                               ReverseName.Normalise(intendedOwner),
                               StringComparison.OrdinalIgnoreCase))
            {
                pairs.Add(new("renamed", intendedOwner));
            }
            return DnsKeyValue(pairs);
        }

        /// <summary>
        /// A write's TTL, or null to keep what the record already has.
        /// </summary>
        private static uint? OptionalTtl(Dictionary<string, string> p)
        {
            // Example: " 300 " gives 300 and "0" gives 0. "-5" or "5m" throws ArgumentException,
            // which BuildDns returns as an error chunk.
            string raw = p.GetValueOrDefault("ttl");
            if (string.IsNullOrWhiteSpace(raw)) return null;
            if (!uint.TryParse(raw.Trim(), out uint ttl))
                throw new ArgumentException($"'{raw}' is not a valid TTL in seconds.");
            return ttl;
        }

        /// <summary>
        /// Lower case, unlike bool.ToString(), which gives "True" and "False".
        /// </summary>
        private static string Bool(bool b) => b ? "true" : "false";
        private static List<AgentToolResultChunk> DnsKeyValue(List<KeyValuePair<string, string>> pairs) => KeyValueChunks("dns", pairs);
        private static List<AgentToolResultChunk> DnsOk() => DnsText("OK");
    }
}
