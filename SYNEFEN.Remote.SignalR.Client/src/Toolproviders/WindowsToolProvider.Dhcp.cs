using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security;
using System.ServiceProcess;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Audit;
using SYNEFEN.Remote.SignalR.Client.Toolproviders.DhcpServer;
namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    public partial class WindowsToolProvider : ToolProvider
    {
        private List<AgentToolResultChunk> BuildDhcp (Dictionary<string, string> p)
        {
            // A missing action means "status", and case is ignored, so "Scopes" and "scopes" reach
            // the same branch.
            string action = (p.GetValueOrDefault ("action") ?? "status").ToLowerInvariant ();

            // sign-in, sign-out and status are answered before the per-request backend is opened. Everything
            // below touches a DHCP server, and one that is down is a message, not an exception.
            switch (action) {
                case "sign-in":
                    return DhcpSignIn (p);
                case "sign-out":
                    // This is read before DisposeDhcpCredential clears _dhcpCredential. Read
                    // afterwards, it would always be false, and every sign-out would also end the
                    // shared Active Directory sign-in.
                    bool hadDhcpCredential = _dhcpCredential != null;
                    string? failure = DisposeDhcpCredential ();

                    // A DHCP console without a sign-in of its own stands on the shared Active Directory
                    // sign-in, so signing out there ends that one instead.
                    if (!hadDhcpCredential && _adCredential != null) {
                        // This result takes the place of the DHCP one. The operator is told about
                        // the sign-in that was actually ended.
                        failure = DisposeAdCredential ("signed out in the DHCP console");
                        log.Info ($"{sessionId}: dhcp sign-out ended the shared Active Directory sign-in");
                    }

                    if (failure != null) {
                        return ChangeLogPolicy.WithUnavailable (DhcpOk (), failure, "dhcp");
                    }

                    return DhcpOk ();
                case "status":
                    return DhcpStatus ();
            }

            // Nothing is changed without a named sign-in. The server itself is exempted: there the agent's own
            // account is the one that works, and waiting on a sign-in would leave it unable to act at all.
            if (DhcpWriteActions.Contains (action)) {
                if (ReadOnlyAccess ()) {
                    throw new UnauthorizedAccessException (NO_ACCESS_ERROR);
                }

                // The local exemption comes after the read-only check. A read-only session cannot
                // change this machine either, even though no sign-in is needed here.
                if (!TargetsLocalDhcp (p) && EffectiveDhcpCredential == null) {
                    return DhcpErr ("Sign in to change anything on another server.");
                }
            }

            // This starts as null so that the finally block disposes only a backend that was
            // actually opened. When ConnectDhcp throws, there is nothing to release.
            IDhcpBackend? dhcp = null;
            List<AgentToolResultChunk> result;

            try {
                dhcp = ConnectDhcp (p);

                switch (action) {
                    case "server": {
                            DhcpServerInfo info = dhcp.GetServerInfo ();

                            result = DhcpKeyValue (
                                new List<KeyValuePair<string, string>> {
                                    new ("name", info.Name),
                                    new ("scopes", info.ScopeCount.ToString ())
                                });
                            break;
                        }

                    case "scopes":
                        result = ChunkTable ("dhcp", DhcpView.ScopeColumns, DhcpView.ScopeRows (dhcp.ListScopes ()));
                        break;

                    case "leases":
                        result = ChunkTable ("dhcp", DhcpView.LeaseColumns, DhcpView.LeaseRows (dhcp.ListLeases (Require (p, "scope"))));
                        break;

                    case "reservations":
                        result = ChunkTable ("dhcp", DhcpView.ReservationColumns, DhcpView.ReservationRows (dhcp.ListReservations (Require (p, "scope"))));
                        break;

                    case "delete-lease":
                        result = DhcpDeleteLease (dhcp, p);
                        break;

                    case "create-reservation":
                        result = DhcpCreateReservation (dhcp, p);
                        break;

                    case "delete-reservation":
                        result = DhcpDeleteReservation (dhcp, p);
                        break;

                    case "scope": {
                            string scopeId = Require (p, "scope");
                            DhcpScope? scope = dhcp.GetScope (scopeId);

                            if (scope == null) {
                                result = DhcpErr ($"There is no scope '{scopeId}' on this server.");
                                break;
                            }

                            result = DhcpKeyValue (
                                new List<KeyValuePair<string, string>> {
                                    new ("scopeId", scope.ScopeId),
                                    new ("name", scope.Name),
                                    new ("description", scope.Description),
                                    new ("state", scope.State),
                                    new ("startRange", scope.StartRange),
                                    new ("endRange", scope.EndRange),
                                    new ("subnetMask", scope.SubnetMask),
                                    new ("type", scope.ScopeType),
                                    new ("leaseDuration", DhcpView.FormatLease (scope.LeaseDuration)),
                                    new ("hasStatistics", Bool (scope.HasStatistics)),
                                    new ("inUse", scope.AddressesInUse.ToString ()),
                                    new ("free", scope.AddressesFree.ToString ()),
                                    new ("reserved", scope.Reserved.ToString ()),
                                    new ("percentInUse", scope.PercentageInUse.ToString ("0.#"))
                                });
                            break;
                        }

                    case "options": // scope option values
                        result = ChunkTable ("dhcp", DhcpView.OptionColumns, DhcpView.OptionRows (dhcp.ListOptions (Require (p, "scope"))));
                        break;

                    case "find":
                        result = DhcpFind (dhcp, Require (p, "query"));
                        break;

                    default:
                        result = DhcpErr ($"Unknown dhcp action '{action}'");
                        break;
                }
            } catch (DhcpUnavailableException ex) {
                // The message of an unavailable surface is already meant for the operator. It is
                // shown as it stands and is not logged as a warning.
                ToolAuditScope.Failed (ex);
                result = DhcpErr (ex.Message);
            } catch (ManagementException ex) {
                log.Warn ($"{sessionId}: dhcp action '{action}' failed", ex);
                ToolAuditScope.Failed (ex);
                // WMI faults are often too terse to act on. The local DHCP service state is added
                // so the operator is told, for example, that the service is stopped rather than
                // shown a raw WMI error.
                result = DhcpErr (DhcpDiagnosis.Explain (ex.Message, LocalDhcpServiceState (p)));
            } catch (Exception ex) {
                log.Warn ($"{sessionId}: dhcp action '{action}' failed", ex);
                ToolAuditScope.Failed (ex);
                result = DhcpErr (ex.Message);
            } finally {
                // The backend is disposed on every path, including the error branches and the
                // early break of an unknown scope.
                dhcp?.Dispose ();
            }

            return result;
        }

        /// <summary>
        /// Every address on the server, with the scope each belongs to. Every scope is asked in turn, and a
        /// scope whose lease table is unreadable is left out rather than failing the search, so one bad
        /// scope is passed over without aborting everything.
        /// </summary>
        private List<AgentToolResultChunk> DhcpFind (IDhcpBackend dhcp, string query)
        {
            List<DhcpLease> leases = new List<DhcpLease> ();

            foreach (DhcpScope scope in dhcp.ListScopes ()) {
                try {
                    // Each scope gets its own try. A failure in one scope only drops that scope's
                    // leases, and the search still covers the others.
                    leases.AddRange (dhcp.ListLeases (scope.ScopeId));
                } catch (Exception ex) {
                    log.Warn ($"{sessionId}: dhcp find skipped scope {scope.ScopeId}", ex);
                }
            }

            return ChunkTable ("dhcp", DhcpView.LeaseColumns,
                DhcpView.LeaseRows (DhcpView.Search (leases, query)));
        }

        private List<AgentToolResultChunk> DhcpCreateReservation (IDhcpBackend dhcp, Dictionary<string, string> p)
        {
            string scopeId = Require (p, "scope");
            string ip = Require (p, "address");
            string mac = Require (p, "clientId");

            DhcpScope? scope = dhcp.GetScope (scopeId);
            // When the scope does not exist, empty lists are passed instead of querying it. The
            // policy then gives the refusal for the missing scope, and no other call on that scope
            // runs.
            string? refusal = DhcpWritePolicy.RefuseCreateReservation (scope, ip, mac,
                scope == null ? new List<DhcpReservation> () : dhcp.ListReservations (scopeId),
                scope == null ? new List<DhcpLease> () : dhcp.ListLeases (scopeId));

            if (refusal != null) {
                return DhcpErr (refusal);
            }

            // Begin comes only after the policy has accepted the request. A refused request
            // therefore never opens an audited change.
            ToolAuditScope.Begin ();

            // A null return means no reservation could be confirmed. It is handled below as a
            // verify failure, not as success.
            DhcpReservation? made = dhcp.CreateReservation (scopeId, ip, mac,
                p.GetValueOrDefault ("name"), p.GetValueOrDefault ("description"));

            if (made == null) {
                // No reservation came back. Saying it was made would mislead the operator.
                ToolAuditScope.FailedCode ("verify-failed");
                return DhcpErr ($"The server did not create a reservation for {ip} in {scopeId}. Nothing was changed.");
            }

            // Canonicalised here so the log shows what the reservation really carries, not what was typed.
            ToolAuditScope.Fact ("clientIdAfter", made.ClientId);
            log.Info ($"{sessionId}: dhcp reserved {made.IPAddress} for {made.ClientId} in {scopeId}");

            return DhcpKeyValue (new List<KeyValuePair<string, string>> {
                new ("scope", made.ScopeId),
                new ("address", made.IPAddress),
                new ("clientId", made.ClientId),
                new ("name", made.Name),
                new ("description", made.Description),
                new ("state", made.AddressState)
            });
        }

        private List<AgentToolResultChunk> DhcpDeleteReservation (IDhcpBackend dhcp, Dictionary<string, string> p)
        {
            string scopeId = Require (p, "scope");
            string ip = Require (p, "address");

            // Re-read here so the change log names the reservation as it stood, not as the table was rendered.
            DhcpReservation? existing = dhcp.ListReservations (scopeId).FirstOrDefault (r =>
                string.Equals (r.IPAddress, ip, System.StringComparison.OrdinalIgnoreCase));

            string? refusal = DhcpWritePolicy.RefuseDeleteReservation (existing, ip);

            if (refusal != null) {
                return DhcpErr (refusal);
            }

            // The null-forgiving operator depends on RefuseDeleteReservation refusing when nothing
            // matched. A null here would otherwise reach this line.
            ToolAuditScope.Fact ("clientId", existing!.ClientId);
            ToolAuditScope.Fact ("name", existing.Name);
            ToolAuditScope.Fact ("description", existing.Description);
            // The facts are recorded before Begin, so the audit entry describes the reservation as
            // it stood before the delete, even when the delete fails.
            ToolAuditScope.Begin ();

            // False means the reservation was still found after the delete. The audit records this
            // as "verify-failed" instead of success.
            if (!dhcp.DeleteReservation (scopeId, ip)) {
                ToolAuditScope.FailedCode ("verify-failed");
                return DhcpErr ($"The reservation for {ip} is still there after the delete.");
            }

            log.Info ($"{sessionId}: dhcp removed the reservation for {ip} in {scopeId}");
            return DhcpText ($"Removed the reservation for {ip} ({existing.ClientId}).");
        }

        private List<AgentToolResultChunk> DhcpDeleteLease (IDhcpBackend dhcp, Dictionary<string, string> p)
        {
            string scopeId = Require (p, "scope");
            string ip = Require (p, "address");

            DhcpLease? existing = dhcp.ListLeases (scopeId).FirstOrDefault (l =>
                string.Equals (l.IPAddress, ip, System.StringComparison.OrdinalIgnoreCase));

            string? refusal = DhcpWritePolicy.RefuseDeleteLease (existing, ip);

            if (refusal != null) {
                return DhcpErr (refusal);
            }

            // As with reservations, the lease as it stood is recorded before Begin. The
            // null-forgiving operator depends on RefuseDeleteLease refusing when no lease matched.
            ToolAuditScope.Fact ("clientId", existing!.ClientId);
            ToolAuditScope.Fact ("hostName", existing.HostName);
            // The expiry is written in the same format the lease table uses, so the audit entry
            // matches what the operator saw.
            ToolAuditScope.Fact ("expires", DhcpView.FormatExpiry (existing.LeaseExpiryTime));
            ToolAuditScope.Begin ();

            if (!dhcp.DeleteLease (scopeId, ip)) {
                ToolAuditScope.FailedCode ("verify-failed");
                return DhcpErr ($"The lease for {ip} is still there after the delete.");
            }

            log.Info ($"{sessionId}: dhcp released the lease for {ip} in {scopeId}");
            return DhcpText ($"Released the lease for {ip} ({existing.ClientId}).");
        }

        /// <summary>
        /// True when the console is pointed at this machine rather than at a DHCP server elsewhere: the
        /// explicit "server" argument decides, and without one the server the DHCP sign-in names.
        /// </summary>
        private bool TargetsLocalDhcp (Dictionary<string, string> p)
        {
            string? server = p.GetValueOrDefault ("server");

            if (string.IsNullOrWhiteSpace (server)) {
                // An explicit but blank "server" argument counts as absent. The signed-in server,
                // if any, then decides.
                server = EffectiveDhcpCredential?.Server;
            }

            // A null server here means that neither the argument nor a sign-in named one. That
            // case is passed on as is for TargetsThisMachine to judge.
            return CimDhcpBackend.TargetsThisMachine (server);
        }

        /// <summary>
        /// Opens the live DHCP surface for the current request. The sign-in the console holds is offered to
        /// whichever surface takes it. An explicit "server" argument still wins, so a single action can be
        /// pointed somewhere else without touching the console's sign-in.
        /// </summary>
        private IDhcpBackend ConnectDhcp (Dictionary<string, string> p)
        {
            OperatorCredential? known = EffectiveDhcpCredential;
            string? server = p.GetValueOrDefault ("server");

            if (string.IsNullOrWhiteSpace (server)) {
                server = known?.Server;
            }

            // An explicit server still gets the held sign-in's user and password. A single action
            // aimed elsewhere therefore runs under the current console account.
            return OpenDhcp (server, known?.User, known?.Password);
        }

        /// <summary>
        /// The state of the DHCP Server service, used to explain a fault that is already in hand.
        ///
        /// Only where the named server is this machine: for a remote server the caller cannot see which
        /// service is refusing its connection, and reading the wrong one is exactly what this avoids.
        /// </summary>
        private DhcpDiagnosis.ServiceState LocalDhcpServiceState (Dictionary<string, string> p)
        {
            // Only the explicit "server" argument is checked here, not the server the sign-in
            // names. A signed-in remote target with no argument is judged as this machine.
            if (!CimDhcpBackend.TargetsThisMachine (p.GetValueOrDefault ("server"))) {
                return DhcpDiagnosis.ServiceState.Unknown;
            }

            try {
                // "DHCPServer" is the Windows service name of the DHCP Server role.
                using (ServiceController ctl = new ServiceController ("DHCPServer")) {
                    return ctl.Status == ServiceControllerStatus.Running
                        ? DhcpDiagnosis.ServiceState.Running
                        : DhcpDiagnosis.ServiceState.Stopped;
                }
            } catch (InvalidOperationException) {
                // ServiceController raises InvalidOperationException when no service of that name
                // is installed. This is reported as Missing, not Unknown.
                return DhcpDiagnosis.ServiceState.Missing;
            } catch (Exception ex) {
                log.Debug ($"{sessionId}: could not inspect the DHCP service: {ex.Message}");

                return DhcpDiagnosis.ServiceState.Unknown;
            }
        }

        /// <summary>
        /// WMI first, the DHCP server RPC surface as the fallback. Either surface fails as
        /// DhcpUnavailableException; when both do, the WMI fault is the one rethrown.
        /// </summary>
        private static IDhcpBackend OpenDhcp (string? server, string? user, SecureString? password)
        {
            try {
                // Both constructors are expected to connect straight away. A failure surfaces here
                // as DhcpUnavailableException, not at first use.
                return new CimDhcpBackend (server, user, password);
            } catch (DhcpUnavailableException wmiFault) {
                try {
                    return new DhcpsapiBackend (server, user, password);
                } catch (DhcpUnavailableException rpcFault) {
                    // The RPC fault is only logged. The WMI fault goes to the caller, so the
                    // operator sees the WMI reason.
                    log.Info ($"dhcp: neither surface answered on {server ?? "this machine"} - {rpcFault.Message}");

                    throw wmiFault;
                }
            }
        }

        /// <summary>
        /// Asks the DHCP server about the account first, so a mistyped name or password is reported here and
        /// never stored. Credentials live with this provider only, are not logged, and never appear in the
        /// change log.
        /// </summary>
        private List<AgentToolResultChunk> DhcpSignIn (Dictionary<string, string> p)
        {
            string? user = p.GetValueOrDefault ("user");
            string? pass = p.GetValueOrDefault ("password");
            // A missing server becomes empty text here so that Trim cannot fail. Below, that empty
            // text is turned back into null.
            string? server = (p.GetValueOrDefault ("server") ?? string.Empty).Trim ();

            List<AgentToolResultChunk> Refused (string message)
            {
                // Refused sign-ins are audited too. When the audit cannot be written, that is
                // added to the refusal rather than hidden.
                string? note = RoleAuditSignIn ("dhcp", user, server, message);

                return DhcpErr (note == null ? message : ChangeLogPolicy.WithUnavailable (message, note));
            }

            // The server is optional, but blank text is no different from having not sent it.
            if (server.Length == 0) {
                server = null;
            }

            // The user must have visible text. The password only has to be non-empty, so a
            // password made of spaces is still tried.
            if (string.IsNullOrWhiteSpace (user) || string.IsNullOrEmpty (pass)) {
                return Refused ("User and password are required.");
            }

            // Naming this very machine is pointless: the agent's own account is what runs these actions here,
            // so the sign-in would never be used.
            if (CimDhcpBackend.TargetsThisMachine (server)) {
                return Refused (
                    "This is the DHCP server itself, so changes run as the agent's own account - "
                    + "a sign-in would not be used. Name a different server to manage one remotely.");
            }

            // The SecureString is owned here until it is stored. It is disposed if the check
            // fails, and the new credential owns it if the check succeeds.
            SecureString secured = ToSecure (pass);

            try {
                using IDhcpBackend check = OpenDhcp (server, user, secured);

                // Any call that reaches the server proves the account. Reading the server info is
                // used because it changes nothing.
                check.GetServerInfo ();
            } catch (Exception ex) {
                secured.Dispose ();

                return Refused ($"Sign-in failed: {ex.Message}");
            }

            // The previous sign-in is dropped only after the new one has proved itself. A failed
            // sign-in leaves the old one in place.
            DisposeDhcpCredential ("replaced by a new sign-in");
            // The user cannot be null here, because a blank user was refused above.
            _dhcpCredential = new OperatorCredential (user!, secured, server);
            log.Info ($"{sessionId}: dhcp operator sign-in OK for '{user}' @ {server}");

            string? unavailable = RoleAuditSignIn ("dhcp", user, server, null);

            return unavailable == null ? DhcpOk () : ChangeLogPolicy.WithUnavailable (DhcpOk (), unavailable, "dhcp");
        }

        private List<AgentToolResultChunk> DhcpStatus ()
        {
            OperatorCredential? known = EffectiveDhcpCredential;
            // When no credential is held, the server is null and so counts as this machine. The
            // status then reads local and writable.
            bool local = CimDhcpBackend.TargetsThisMachine (known?.Server);

            return DhcpKeyValue (new List<KeyValuePair<string, string>> {
                new ("local", Bool (local)),

                // No server yet means the agent's own account, which can edit this machine's DHCP. A remote
                // server still shows unwritable until an operator signs in against it, and names it.
                new ("writable", Bool (!ReadOnlyAccess () && (local || known != null))),
                new ("signedIn", Bool (!local && known != null)),
                new ("user", local ? string.Empty : known?.User ?? string.Empty),
                new ("server", known?.Server ?? string.Empty),

                // True when DHCP stands on the shared Active Directory sign-in rather than its own;
                // said outright so the operator sees whose sign-in is in use.
                new ("inherited", Bool (!local && _dhcpCredential == null && _adCredential != null))
            });
        }

        private static List<AgentToolResultChunk> DhcpKeyValue (List<KeyValuePair<string, string>> pairs)
        {
            return KeyValueChunks ("dhcp", pairs);
        }

        private static List<AgentToolResultChunk> DhcpOk ()
        {
            return DhcpText ("OK");
        }

        private static List<AgentToolResultChunk> DhcpText (string line)
        {
            return new List<AgentToolResultChunk> {
                new AgentToolResultChunk {
                    ToolId = "dhcp",
                    Kind = AgentToolResultKind.Text,
                    Lines = new List<string> { line },
                    IsLast = true
                }
            };
        }

        private static List<AgentToolResultChunk> DhcpErr (string message)
        {
            return new List<AgentToolResultChunk> {
                new AgentToolResultChunk {
                    ToolId = "dhcp",
                    Kind = AgentToolResultKind.Text,
                    Error = message,
                    IsLast = true
                }
            };
        }

        /// <remarks>
        /// Drops the DNS console's own sign-in. Returns null when none was held, otherwise what the
        /// sign-out audit reports.
        /// </remarks>
        private string? DisposeDnsCredential (string? auditNote = null)
        {
            // The credential is captured before the field is cleared, so the sign-out audit can
            // still name whom it ended.
            OperatorCredential? held = _dnsCredential;

            _dnsCredential?.Dispose ();
            _dnsCredential = null;

            // Only a sign-in that was actually held is written down; a sign-out with nothing signed in is
            // a no-op and would otherwise have to be filtered out everywhere.
            if (held == null) {
                return null;
            }

            return RoleAuditSignOut ("dns", held, auditNote);
        }

        /// <summary>
        /// The account the DNS actions run under: the DNS console's own sign-in, or else the session's shared
        /// Active Directory sign-in. Nothing signed in anywhere means a null return.
        /// </summary>
        private OperatorCredential? EffectiveDnsCredential => _dnsCredential ?? _adCredential;
        /// <summary>
        /// The set of write actions is looked up on every access. It is not cached on this class.
        /// </summary>
        private static HashSet<string> DnsWriteActions => AgentToolIds.WriteActions["dns"];
    }
}
