using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Audit;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>The Active Directory console: sign-in and sign-out, the change log, and every read and write the manager offers.</summary>
    public partial class WindowsToolProvider : ToolProvider
    {
        /// <summary>The directory writes; each runs as the signed-in operator through <see cref="AdAuditFlow"/>.</summary>
        internal static readonly HashSet<string> AdWriteActions = new HashSet<string>(StringComparer.Ordinal)
        {
            "enable", "disable", "set-uac-flag", "unlock", "set-attribute", "set-proxy-addresses", "promote-proxy-primary",
            "add-member", "remove-member", "delete", "move", "rename", "create-user", "create-group", "create-ou",
            "reset-password", "set-primary-group", "set-protected", "set-cannot-change-password",
            AdCopyActions.CopyUser, AdCopyActions.CopyGroup,
        };

        private List<AgentToolResultChunk> BuildActiveDirectory(Dictionary<string, string> p)
        {
            string action = (p.GetValueOrDefault("action") ?? "status").Trim().ToLowerInvariant();
            switch (action)
            {
                case "sign-in":
                    return AdSignIn(p);
                case "sign-out":
                {
                    string unrecorded = DisposeAdCredential("signed out");
                    return unrecorded == null ? AdOk() : ChangeLogPolicy.WithUnavailable(AdOk(), unrecorded, "active-directory");
                }
                case "status":
                    return AdKeyValue(new List<KeyValuePair<string, string>>
                    {
                        new("domain", computerDomain),
                        new("joined", isComputerDomainJoined ? "true" : "false"),
                        new("signedIn", _adCredential != null ? "true" : "false"),
                        new("user", _adCredential?.AuditName ?? _adCredential?.User ?? string.Empty),
                        new("server", _adCredential?.AuditDc ?? _adCredential?.Server ?? string.Empty),
                        new("writable", !ReadOnlyAccess() && _adCredential != null ? "true" : "false"),
                    });
                case "change-log":
                    return AdChangeLogRead(p);
                case "change-log-verify":
                    return AdChangeLogVerify();
                case "change-log-status":
                    return AdChangeLogStatus();
            }

            if (AdWriteActions.Contains(action))
            {
                if (ReadOnlyAccess())
                {
                    var denied = new UnauthorizedAccessException(NO_ACCESS_ERROR);
                    ToolAuditFlow.Mark(denied, AdAuditDenied(action, p, NO_ACCESS_ERROR, "the session is view-only or paused"));
                    throw denied;
                }
                if (_adCredential == null)
                {
                    const string signIn = "Sign in to Active Directory to make changes.";
                    string unrecorded = AdAuditDenied(action, p, signIn, null);
                    return AdErr(unrecorded == null ? signIn : ChangeLogPolicy.WithUnavailable(signIn, unrecorded));
                }
                try
                {
                    return WithDirectory(true, false, ad =>
                    {
                        int gpoNames = ad.GpoNamesGeneration;
                        var chunks = AdCopyActions.IsCopyWrite(action)
                            ? AdAuditedCopy(action, p, ad)
                            : AdAuditedWrite(action, p, ad);
                        // A GPO this write created, renamed or deleted leaves the other connection's names stale.
                        if (ad.GpoNamesGeneration != gpoNames)
                            ForgetGpoNamesElsewhere(ReferenceEquals(ad, _adOperatorSlot.Manager) ? _adOperatorSlot : null);
                        return chunks;
                    });
                }
                catch (Exception ex)
                {
                    log.Warn($"{sessionId}: active-directory {action} failed", ex);
                    string text = AdErrorMap.Describe(new AdErrorMap.AdRequest(action, p), ex) ?? AdErrorMap.ShortReason(ex);
                    return AdErr(AdAuditFailedWrite(action, p, ex, text));
                }
            }

            bool asOperator = _adCredential != null;
            if (!asOperator && !isComputerDomainJoined)
                return AdErr("This machine is not joined to a domain. Sign in and name a server (DC host or IP) to browse a directory.");
            try
            {
                return WithDirectory(asOperator, true, ad => AdDispatch(action, p, ad, false, null));
            }
            catch (Exception ex) when (AdHistoryPolicy.AnswersFailureAsStatus(action))
            {
                log.Debug($"{sessionId}: attribute history failed: {ex.Message}");
                return AdHistoryStatus(AdHistoryPolicy.StatusFailed);
            }
            catch (Exception ex)
            {
                log.Warn($"{sessionId}: active-directory {action} failed", ex);
                return AdErr(AdErrorMap.ShortReason(ex));
            }
        }

        /// <summary>
        /// Proves the account by binding with it before keeping it; the verified name and domain
        /// controller go on the credential and on every later audit line.
        /// </summary>
        private List<AgentToolResultChunk> AdSignIn(Dictionary<string, string> p)
        {
            string user = p.GetValueOrDefault("user");
            string pass = p.GetValueOrDefault("password");
            string server = (p.GetValueOrDefault("server") ?? string.Empty).Trim();
            if (server.Length == 0) server = null;

            List<AgentToolResultChunk> Refused(string message)
            {
                string unrecorded = AdAuditSignIn(user, server, null, null, message);
                return AdErr(unrecorded == null ? message : ChangeLogPolicy.WithUnavailable(message, unrecorded));
            }

            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(pass))
                return Refused("User and password are required.");
            if (server == null && !isComputerDomainJoined)
                return Refused("This machine is not joined to a domain: name a server (DC host or IP) to sign in to.");

            SecureString secured = ToSecure(pass);
            string canonical, dc;
            try
            {
                using var probe = ActiveDirectoryManager.ConnectAsOperator(computerDomain, user, secured, server);
                canonical = probe.BoundIdentity;
                dc = probe.DcHostName;
            }
            catch (Exception ex)
            {
                secured.Dispose();
                return Refused("Sign-in failed: " + AdErrorMap.ShortReason(ex));
            }

            DisposeAdCredential("replaced by a new sign-in");
            _adCredential = new OperatorCredential(user, secured, server) { AuditName = canonical, AuditDc = dc };
            log.Info($"{sessionId}: active-directory operator sign-in OK for '{user}'{(server != null ? " @ " + server : string.Empty)}");
            string written = AdAuditSignIn(user, server, canonical, dc, null);
            return written == null ? AdOk() : ChangeLogPolicy.WithUnavailable(AdOk(), written, "active-directory");
        }

        /// <summary>
        /// One directory action over a bound manager. Writes come here from inside the audit flow
        /// (<paramref name="audited"/>), and answer the object's DN on the first line, notes after it.
        /// </summary>
        private List<AgentToolResultChunk> AdDispatch(string action, Dictionary<string, string> p, ActiveDirectoryManager ad,
            bool audited, List<string> membershipsAdded)
        {
            string dn = p.GetValueOrDefault("dn");
            string Dn() => string.IsNullOrWhiteSpace(dn) ? throw new ArgumentException("A distinguished name (dn) is required.") : dn;
            bool advanced = IsTrue(p, "advanced");
            bool linkDates = IsTrue(p, "linkDates");
            switch (action)
            {
                // ---- reads ----
                case "containers":
                    return AdObjectTable(ad.ListContainers(string.IsNullOrWhiteSpace(dn) ? ad.BaseDn : dn, advanced));
                case "objects":
                    return AdObjectTable(ad.ListObjects(string.IsNullOrWhiteSpace(dn) ? ad.BaseDn : dn, p.GetValueOrDefault("types"), advanced));
                case "search":
                {
                    int max = int.TryParse(p.GetValueOrDefault("max"), out int m) && m > 0 ? Math.Min(m, AdReadPolicy.MaxResolvedObjects) : 500;
                    string filter = AdReadPolicy.BuildFilter(Require(p, "query"), p.GetValueOrDefault("match") ?? AdReadPolicy.MatchSubstring,
                        p.GetValueOrDefault("types"), advanced);
                    var chunks = AdObjectTable(ad.SearchCapped(filter, out bool truncated, max));
                    if (truncated) chunks[^1].Cursor = "truncated";
                    return chunks;
                }
                case "attributes":
                    return AdKeyValue(ad.ReadAttributes(Dn()));
                case "members":
                case "member-of":
                {
                    bool truncated;
                    var rows = action == "members" ? ad.Members(Dn(), out truncated, linkDates)
                        : ad.MemberOf(Dn(), out truncated, IsTrue(p, "includePrimary"), linkDates);
                    int removed = ad.LastRemovedLinkRecords;
                    // Dates this connection's account could not read are asked again as the signed-in operator.
                    if (linkDates && ad.LastLinkDatesWorthRetrying && _adCredential != null && !ReferenceEquals(ad, _adOperatorSlot.Manager))
                        removed = WithDirectory(true, true, op => (action == "members" ? op.FillMemberLinkDates(rows, dn)
                            : op.FillMemberOfLinkDates(rows, dn)) ? op.LastRemovedLinkRecords : removed);
                    var chunks = AdObjectTable(rows, linkDates);
                    if (truncated) chunks[^1].Cursor = "truncated";
                    if (removed > 0) chunks[^1].Pairs.Add(new AgentToolPair("removedLinkRecords", removed.ToString(CultureInfo.InvariantCulture)));
                    return chunks;
                }
                case "attr-history":
                    return AdAttrHistoryTable(ad.ReadAttributeHistory(Dn()));
                case "gpo-links":
                    return AdGpoTable(ad.GetGpoLinks(Dn()));
                case "primary-group":
                {
                    var primary = ad.GetPrimaryGroup(Dn());
                    return AdKeyValue(new List<KeyValuePair<string, string>>
                    {
                        new("rid", primary.Rid.ToString(CultureInfo.InvariantCulture)),
                        new("sid", primary.Sid),
                        new("name", primary.Group?.Name ?? string.Empty),
                        new("dn", primary.Group?.Dn ?? string.Empty),
                    });
                }
                case "protection":
                    return AdKeyValue(new() { new("protected", ad.IsProtectedFromDeletion(Dn()) ? "true" : "false") });
                case "cannot-change-password":
                    return AdKeyValue(new() { new("cannotChangePassword", ad.CannotChangePassword(Dn()) ? "true" : "false") });
                case "uac":
                    return AdKeyValue(new() { new("userAccountControl", ad.ReadUac(Dn()).ToString(CultureInfo.InvariantCulture)) });
                case "upn-suffixes":
                    return AdLines(ad.GetUpnSuffixes().ToArray());
                case "check-sam":
                    return AdKeyValue(AdNamePolicy.ToPairs("sam", ad.CheckSam(p.GetValueOrDefault("sam"),
                        AdNamePolicy.SamMaxFor(p.GetValueOrDefault("kind") ?? "user"), dn)));
                case "check-upn":
                    return AdKeyValue(AdNamePolicy.ToPairs("upn", ad.CheckUpn(p.GetValueOrDefault("upn"), dn)));
                case "check-name":
                    return AdKeyValue(AdNamePolicy.ToPairs("name", ad.CheckName(p.GetValueOrDefault("parent"), p.GetValueOrDefault("name"),
                        p.GetValueOrDefault("rdn") ?? "cn", dn)));
                case AdCopyActions.CopyUserPreview:
                case AdCopyActions.CopyGroupPreview:
                {
                    var rows = action == AdCopyActions.CopyUserPreview ? ad.CopyUserPreview(Dn(), out bool truncated) : ad.CopyGroupPreview(Dn(), out truncated);
                    var chunks = ChunkTable("active-directory", AdCopyPolicy.PreviewColumns.ToList(), rows);
                    if (truncated) chunks[^1].Cursor = "truncated";
                    return chunks;
                }

                // ---- writes ----
                case "enable":
                {
                    string refusal = AdWritePolicy.RefuseEnable(ad.ReadUac(Dn()), IsTrue(p, "allowNoPassword"));
                    if (refusal != null) return AdErr(refusal);
                    ad.SetEnabled(dn, true);
                    return AdLines(dn);
                }
                case "disable":
                    ad.SetEnabled(Dn(), false);
                    return AdLines(dn);
                case "unlock":
                    ad.Unlock(Dn());
                    return AdLines(dn);
                case "set-uac-flag":
                {
                    int bit = AdChangeDescriber.UacBitOf(p.GetValueOrDefault("flag"))
                              ?? throw new ArgumentException($"Unknown account flag '{p.GetValueOrDefault("flag")}'.");
                    ad.SetUacFlag(Dn(), bit, p.GetValueOrDefault("value") != "false");
                    return AdLines(dn);
                }
                case "set-attribute":
                case "set-proxy-addresses":
                {
                    string name = action == "set-proxy-addresses" ? "proxyAddresses" : Require(p, "name");
                    var values = AdChangeDescriber.SplitValues(p.GetValueOrDefault("values"));
                    string refusal = AdWritePolicy.RefuseTruncatedWrite(name, values);
                    if (refusal != null) return AdErr(refusal);
                    if (action == "set-proxy-addresses") ad.SetProxyAddresses(Dn(), values);
                    else ad.SetAttribute(Dn(), name, values);
                    return AdLines(dn);
                }
                case "promote-proxy-primary":
                {
                    var now = ad.PromoteProxyPrimary(Dn(), Require(p, "address"));
                    return AdLines(new[] { dn }.Concat(now).ToArray());
                }
                case "add-member":
                {
                    string member = Require(p, "member");
                    bool added = ad.AddMember(Dn(), member);
                    return AdLines(dn, added ? string.Empty : "already a member");
                }
                case "remove-member":
                    return AdLines(dn, ad.RemoveMember(Dn(), Require(p, "member")) ? string.Empty : "not a member");
                case "set-primary-group":
                    return AdLines(ad.SetPrimaryGroup(Dn(), Require(p, "group"), membershipsAdded) ?? string.Empty);
                case "set-protected":
                    return AdLines(ad.SetProtectedFromDeletion(Dn(), p.GetValueOrDefault("value") != "false") ?? string.Empty);
                case "set-cannot-change-password":
                    ad.SetCannotChangePassword(Dn(), p.GetValueOrDefault("value") != "false");
                    return AdLines(dn);
                case "reset-password":
                    ad.ResetPassword(Dn(), Require(p, "password"));
                    return AdLines(dn);
                case "delete":
                    ad.Delete(Dn());
                    return AdLines(dn);
                case "move":
                    return AdLines(ad.Move(Dn(), Require(p, "newParent")));
                case "rename":
                    return AdLines(ad.Rename(Dn(), Require(p, "name")));
                case "create-user":
                    return AdLines(ad.CreateUser(Dn(), Require(p, "name"), Require(p, "sam"), p.GetValueOrDefault("upn"),
                        p.GetValueOrDefault("password"), p.GetValueOrDefault("enabled") != "false", new NewUserDetails
                        {
                            GivenName = p.GetValueOrDefault("givenName"),
                            Surname = p.GetValueOrDefault("surname"),
                            Initials = p.GetValueOrDefault("initials"),
                            MustChangePassword = IsTrue(p, "mustChange"),
                            PasswordNeverExpires = IsTrue(p, "neverExpires"),
                        }));
                case "create-group":
                    return AdLines(ad.CreateGroup(Dn(), Require(p, "name"), p.GetValueOrDefault("sam") ?? p["name"],
                        p.GetValueOrDefault("scope") ?? "global", p.GetValueOrDefault("security") != "false"));
                case "create-ou":
                {
                    string created = ad.CreateOu(Dn(), Require(p, "name"), p.GetValueOrDefault("description"));
                    if (!IsTrue(p, "protect")) return AdLines(created);
                    try
                    {
                        return AdLines(created, ad.SetProtectedFromDeletion(created, true) ?? string.Empty);
                    }
                    catch (Exception ex) when (!IsConnectionLost(ex))
                    {
                        return AdLines(created, AdChangeDescriber.OuNotProtectedLine(AdErrorMap.ShortReason(ex)));
                    }
                }
                default:
                    return AdErr($"Unknown active-directory action '{action}'.");
            }
        }
    }
}
