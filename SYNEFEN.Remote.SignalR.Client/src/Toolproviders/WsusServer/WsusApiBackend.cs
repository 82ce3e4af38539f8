using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.WsusServer
{
    /// <summary>
    /// Talks to a WSUS server through the WSUS administration API, which is
    /// loaded and called by reflection.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal sealed class WsusApiBackend : IWsusBackend, IDisposable
    {
        /// <summary>
        /// Names of the administration assembly and of the types used from it.
        /// </summary>
        private const string AssemblyName = "Microsoft.UpdateServices.Administration";
        /// <summary>
        /// These are looked up by full name in the loaded assembly; a renamed type makes the
        /// lookups return null and the callers throw WsusUnavailableException.
        /// </summary>
        private const string AdminProxyType = "Microsoft.UpdateServices.Administration.AdminProxy";
        private const string UpdateScopeType = "Microsoft.UpdateServices.Administration.UpdateScope";
        private const string ApprovedStatesType = "Microsoft.UpdateServices.Administration.ApprovedStates";
        private const string RevisionIdType = "Microsoft.UpdateServices.Administration.UpdateRevisionId";
        private const string ApprovalActionType = "Microsoft.UpdateServices.Administration.UpdateApprovalAction";

        /// <summary>
        /// Loaded at construction; all WSUS types are resolved from this assembly, never referenced
        /// at compile time.
        /// </summary>
        private readonly Assembly _api;
        private readonly object _server;
        /// <summary>
        /// Null when calls run under the agent's own account: local servers, or no user or password
        /// given.
        /// </summary>
        private readonly SafeAccessTokenHandle? _token;

        /// <summary>
        /// Whether the server is this machine, decided when the server object
        /// was created; it picks the local or the remote GetUpdateServer call.
        /// </summary>
        internal bool IsLocal { get; }

        /// <summary>
        /// Whether a server name refers to this machine - the empty string,
        /// "localhost", ".", the loopback addresses, this host's own name (also
        /// with a domain suffix) and this host's own addresses.
        /// </summary>
        internal static bool TargetsThisMachine(string server)
        {
            // A null name is treated as empty, which means this machine.
            var name = (server ?? string.Empty).Trim();
            if (name.Length == 0) return true;
            if (string.Equals(name, "localhost", StringComparison.OrdinalIgnoreCase)
                || name == "." || name == "127.0.0.1" || name == "::1")
                return true;

            var machine = Environment.MachineName;
            if (string.Equals(name, machine, StringComparison.OrdinalIgnoreCase)) return true;

            var dot = name.IndexOf('.');
            if (dot > 0 && string.Equals(name.Substring(0, dot), machine, StringComparison.OrdinalIgnoreCase))
                return true;

            // Only literal IP addresses reach the DNS lookup; other names that are not this host
            // give false.
            return IsOwnAddress(name);
        }

        /// <summary>
        /// This host's addresses, looked up once; empty when DNS cannot answer.
        /// </summary>
        private static string[]? _ownAddresses;

        /// <summary>
        /// The address list is cached in a static field after the first lookup; a DNS failure
        /// caches an empty list, so later calls do not retry.
        /// </summary>
        private static bool IsOwnAddress(string candidate)
        {
            if (!IPAddress.TryParse(candidate, out var ip)) return false;
            try
            {
                _ownAddresses ??= Dns.GetHostAddresses(Dns.GetHostName())
                    .Select(a => a.ToString()).ToArray();
            }
            catch (Exception)
            {
                _ownAddresses = Array.Empty<string>();
            }
            // Compares the parsed address's canonical text, so differently written forms of the
            // same IPv6 address still match.
            var normalised = ip.ToString();
            return _ownAddresses.Any(a => string.Equals(a, normalised, StringComparison.OrdinalIgnoreCase));
        }

        /// <param name="useSecure">Connect over SSL.</param>
        /// <param name="port">Port of the remote WSUS server.</param>
        internal WsusApiBackend(string server, string? user = null, SecureString? password = null, bool useSecure = false, int port = 8530)
        {
            // Loading first means a host without the API fails before any credentials are used.
            _api = LoadApi();
            IsLocal = TargetsThisMachine(server);

            // Credentials for a remote server are turned into a token
            // (LOGON32_LOGON_NEW_CREDENTIALS) that every call in this class is
            // made under.
            if (!IsLocal && !string.IsNullOrWhiteSpace(user) && password != null)
                _token = Logon(user, password);

            // Resolved outside Run because reading the loaded assembly does not need the
            // impersonated token.
            var proxy = _api.GetType(AdminProxyType)
                ?? throw new WsusUnavailableException("The WSUS administration assembly is present but does not contain AdminProxy, so it is not the API this expects.");

            // Only TargetInvocationException is translated here; a WsusUnavailableException thrown
            // inside the lambda passes through unchanged.
            try
            {
                // Runs under the token when there is one, so the connection is opened with the
                // supplied credentials.
                _server = Run(() =>
                {
                    if (IsLocal)
                        return (proxy.GetMethod("GetUpdateServer", Type.EmptyTypes)
                            ?? throw new WsusUnavailableException("AdminProxy has no parameterless GetUpdateServer.")).Invoke(null, null)!;

                    return (proxy.GetMethod("GetUpdateServer", new[] { typeof(string), typeof(bool), typeof(int) })
                        ?? throw new WsusUnavailableException("AdminProxy has no GetUpdateServer(string, bool, int)."))
                        .Invoke(null, new object[] { server.Trim(), useSecure, port })!;
                });
            }
            catch (TargetInvocationException ex)
            {
                // Explain reads IsLocal and _token, which are already set at this point even
                // though _server is not.
                throw new WsusUnavailableException(Explain(ex.InnerException ?? ex, server), ex.InnerException);
            }
        }

        /// <summary>
        /// Loads the administration API from the Api folder of each install
        /// directory in turn and falls back to the GAC. Every path tried is
        /// named in the error when none of them works.
        /// </summary>
        private static Assembly LoadApi()
        {
            // Each path tried is recorded; a failed load replaces its entry with the path plus the
            // exception type, for the final error message.
            var tried = new List<string>();
            foreach (var dir in InstallDirectories())
            {
                var candidate = Path.Combine(dir, "Api", "Microsoft.UpdateServices.Administration.dll");
                tried.Add(candidate);
                if (!File.Exists(candidate)) continue;
                try { return Assembly.LoadFrom(candidate); }
                catch (Exception ex) { tried[^1] = $"{candidate} ({ex.GetType().Name})"; }
            }

            // Last resort: a strong-named load by full display name.
            const string gacName =
                "Microsoft.UpdateServices.Administration, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";
            tried.Add("GAC: " + gacName);
            try { return Assembly.Load(gacName); }
            catch (Exception ex)
            {
                throw new WsusUnavailableException(
                    "The WSUS administration API is not available on this host. It ships with the WSUS console (the UpdateServices-API feature) and is not present on an ordinary machine. Note also that it is a .NET Framework assembly, so the .NET 6 build of the agent cannot load it even where the feature IS installed. Tried: " + string.Join("; ", tried) + ". " + ex.Message, ex);
            }
        }

        /// <summary>
        /// The install folder recorded by WSUS setup under
        /// <c>HKLM\SOFTWARE\Microsoft\Update Services\Server\Setup\TargetDir</c>
        /// (64-bit view), then <c>%ProgramFiles%\Update Services</c> unless it
        /// is the same folder.
        /// </summary>
        private static IEnumerable<string> InstallDirectories()
        {
            // Stays null when the key or value is missing or unreadable; only the conventional
            // folder is then tried.
            string? recorded = null;
            try
            {
                // The 64-bit view is forced so a 32-bit process still reads where a 64-bit WSUS
                // setup wrote.
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                ?.OpenSubKey(@"SOFTWARE\Microsoft\Update Services\Server\Setup");
                recorded = key?.GetValue("TargetDir") as string;
            }
            catch (Exception)
            {
                // No registry access - the conventional folder below is still tried.
            }

            if (!string.IsNullOrWhiteSpace(recorded))
                yield return recorded!.TrimEnd('\\');

            var conventional = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Update Services");
            // Skips the conventional folder when it equals the recorded one, ignoring case and a
            // trailing backslash, so it is not tried twice.
            if (!string.Equals(conventional, recorded?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                yield return conventional;
        }

        /// <summary>
        /// Releases the logon token. The server object needs no disposal here.
        /// </summary>
        public void Dispose() => _token?.Dispose();

        private static SafeAccessTokenHandle Logon(string user, SecureString password)
        {
            // Split "DOMAIN\name"; a UPN keeps the domain where it is.
            string domain = ".";
            // A plain name with no backslash or @ is logged on against ".", the local account
            // database.
            var account = user;
            var slash = user.IndexOf('\\');
            if (slash > 0)
            {
                domain = user.Substring(0, slash);
                account = user.Substring(slash + 1);
            }
            else if (user.Contains('@'))
            {
                // With a UPN, LogonUser must get a null domain, which the call below passes for an
                // empty string.
                domain = string.Empty;
            }

            // The unmanaged plain-text copy is zeroed and freed in finally, including when the
            // logon fails.
            var raw = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                // NEW_CREDENTIALS keeps the local identity and uses the given credentials only for
                // outbound network access, so a wrong password may only surface on the first
                // remote call.
                if (!LogonUser(account, string.IsNullOrEmpty(domain) ? null : domain,
                        raw, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out var token))
                {
                    throw new WsusUnavailableException("That account could not be prepared for the connection: " +
                        new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
                return token;
            }
            finally { Marshal.ZeroFreeGlobalAllocUnicode(raw); }
        }

        /// <summary>
        /// Every public method goes through Run, so the reflected API calls happen under the token
        /// when there is one.
        /// </summary>
        private T Run<T>(Func<T> call) =>
            _token == null ? call() : WindowsIdentity.RunImpersonated(_token, call);

        private void Run(Action call)
        {
            if (_token == null) call();
            else WindowsIdentity.RunImpersonated(_token, call);
        }

        /// <summary>
        /// Turns the two failures an agent sees - refused credentials and a
        /// server that is not there - into ordinary sentences.
        /// </summary>
        private string Explain(Exception ex, string server)
        {
            var target = IsLocal ? "this machine" : server;
            // A 401 is recognised by the message text only; any other failure gets the generic
            // "cannot reach" sentence.
            if (ex is WebException web && web.Message.Contains("401"))
                return _token != null
                    ? $"{target} refused the connection: that account is not allowed to manage the update server. It has to be a WSUS administrator on that machine."
                    : $"{target} refused the connection: this agent's own account is not allowed to manage that update server. Sign in with an account that is a WSUS administrator there.";
            return $"Cannot reach the WSUS server on {target}: {ex.Message}";
        }

        /// <summary>
        /// The two counts are separate server calls, so they are not read from a single snapshot.
        /// </summary>
        public WsusServerInfo GetServerInfo() => Run(GetServerInfoCore);

        private WsusServerInfo GetServerInfoCore() => new()
        {
            Name = Get<string>(_server, "Name") ?? string.Empty,
            Version = Get<object>(_server, "Version")?.ToString() ?? string.Empty,
            UpdateCount = Call<int>(_server, "GetUpdateCount", Type.EmptyTypes),
            ComputerCount = Call<int>(_server, "GetComputerTargetCount", Type.EmptyTypes),
        };

        public int CountUpdates(WsusFilter filter) => Run(() => CountUpdatesCore(filter));

        /// <summary>
        /// Builds a fresh scope each call, so a count and a later list with the same filter apply
        /// the same criteria.
        /// </summary>
        private int CountUpdatesCore(WsusFilter filter)
        {
            var scope = BuildScope(filter);
            return Call<int>(_server, "GetUpdateCount", new[] { scope.GetType() }, scope);
        }

        public List<WsusUpdate> ListUpdates(WsusFilter filter) => Run(() => ListUpdatesCore(filter));

        /// <summary>
        /// Materialises the whole result; WsusQueryPolicy.RefuseFetch is what keeps this below
        /// MaxRows.
        /// </summary>
        private List<WsusUpdate> ListUpdatesCore(WsusFilter filter)
        {
            var scope = BuildScope(filter);
            var updates = Call<object>(_server, "GetUpdates", new[] { scope.GetType() }, scope);
            var rows = new List<WsusUpdate>();
            foreach (var update in (IEnumerable)updates)
            {
                rows.Add(ToUpdate(update));
            }
            return rows;
        }

        public List<string> ListClassifications() => Run(() => TitlesOf("GetUpdateClassifications"));

        public List<string> ListProducts() => Run(() => TitlesOf("GetUpdateCategories"));

        /// <summary>
        /// Blank titles are dropped and the rest sorted without regard to case in the current
        /// culture, so order can differ between hosts.
        /// </summary>
        private List<string> TitlesOf(string method)
        {
            var entries = Call<object>(_server, method, Type.EmptyTypes);
            var titles = new List<string>();
            foreach (var item in (IEnumerable)entries)
            {
                var title = Get<string>(item, "Title");
                if (!string.IsNullOrWhiteSpace(title)) titles.Add(title!);
            }
            titles.Sort(StringComparer.CurrentCultureIgnoreCase);
            return titles;
        }

        /// <summary>
        /// Get throws on a missing property or a type mismatch, so one unexpected item fails the
        /// whole listing instead of giving a partly empty row.
        /// </summary>
        private WsusUpdate ToUpdate(object u) => new()
        {
            Id = Get<object>(Get<object>(u, "Id"), "UpdateId")?.ToString() ?? string.Empty,
            Title = Get<string>(u, "Title") ?? string.Empty,
            Classification = Get<string>(u, "UpdateClassificationTitle") ?? string.Empty,
            Arrival = FormatDate(Get<object>(u, "ArrivalDate")),
            IsApproved = Get<bool>(u, "IsApproved"),
            IsDeclined = Get<bool>(u, "IsDeclined"),
            IsSuperseded = Get<bool>(u, "IsSuperseded"),
            KbArticles = JoinStrings(Get<object>(u, "KnowledgebaseArticles")),
            Severity = Get<object>(u, "MsrcSeverity")?.ToString() ?? string.Empty,
            RequiresLicenseAcceptance = Get<bool>(u, "RequiresLicenseAgreementAcceptance"),
        };

        /// <summary>
        /// DateTime.MinValue means "no date" and becomes an empty cell. The value is converted to
        /// UTC before formatting, so a local date near midnight can shift by a day.
        /// </summary>
        private static string FormatDate(object? value) => value is DateTime when && when != DateTime.MinValue
            ? when.ToUniversalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;

        /// <summary>
        /// Strings out of one of the API's untyped collections, in the
        /// order they hold them - "KB123, KB456" the way the view reads.
        /// </summary>
        private static string JoinStrings(object? collection)
        {
            // A null or non-enumerable value gives an empty string. Null items are skipped, so
            // "KB1, , KB2" cannot appear.
            if (collection is not IEnumerable items) return string.Empty;
            var parts = new List<string>();
            foreach (var item in items)
            {
                if (item != null) parts.Add(item.ToString()!);
            }
            return string.Join(", ", parts);
        }

        public List<string> ListGroups() => Run(ListGroupsCore);

        /// <summary>
        /// Kept in server order and unsorted, unlike TitlesOf; blank names are dropped.
        /// </summary>
        private List<string> ListGroupsCore()
        {
            var groups = Call<object>(_server, "GetComputerTargetGroups", Type.EmptyTypes);
            var names = new List<string>();
            foreach (var group in (IEnumerable)groups)
            {
                var name = Get<string>(group, "Name");
                if (!string.IsNullOrWhiteSpace(name)) names.Add(name!);
            }
            return names;
        }

        public WsusUpdate? GetUpdate(string updateId) => Run(() => GetUpdateCore(updateId));

        /// <summary>
        /// A malformed id throws from FindUpdate rather than giving null.
        /// </summary>
        private WsusUpdate? GetUpdateCore(string updateId)
        {
            var update = FindUpdate(updateId);
            return update == null ? null : ToUpdate(update);
        }

        public bool IsApprovedFor(string updateId, string group) => Run(() => IsApprovedForCore(updateId, group));

        /// <summary>
        /// An unknown update gives false, but an unknown group throws from RequireGroup.
        /// </summary>
        private bool IsApprovedForCore(string updateId, string group)
        {
            var update = FindUpdate(updateId);
            if (update == null) return false;
            var target = RequireGroup(group);

            // Prefers the overload taking IComputerTargetGroup and falls back to any one-argument
            // overload. First() throws InvalidOperationException if the group object implements no
            // interface of that name.
            var getApprovals = update.GetType().GetMethod("GetUpdateApprovals",
                new[] { target.GetType().GetInterfaces().First(i => i.Name == "IComputerTargetGroup") })
                ?? update.GetType().GetMethods().First(x => x.Name == "GetUpdateApprovals" && x.GetParameters().Length == 1);
            var approvals = (IEnumerable)getApprovals.Invoke(update, new object[] { target })!;
            // Any single approval is enough; the loop stops at the first one.
            foreach (var _ in approvals) return true;
            return false;
        }

        public void Approve(string updateId, string group) => Run(() => ApproveCore(updateId, group));

        /// <summary>
        /// The update is looked up before the group, so an unknown update is reported before an
        /// unknown group.
        /// </summary>
        private void ApproveCore(string updateId, string group)
        {
            var update = FindUpdate(updateId) ?? throw new WsusUnavailableException("That update is not on this server any more.");
            var target = RequireGroup(group);
            var action = Enum.Parse(_api.GetType(ApprovalActionType)
                ?? throw new WsusUnavailableException("The WSUS API has no UpdateApprovalAction type."), "Install");

            // Picked as the first two-argument Approve; the argument order is action, then group.
            Invoke(update.GetType().GetMethods().First(m => m.Name == "Approve" && m.GetParameters().Length == 2),
                update, new object[] { action, target }, "approve");
        }

        public void Decline(string updateId) => Run(() => DeclineCore(updateId));

        private void DeclineCore(string updateId)
        {
            var update = FindUpdate(updateId) ?? throw new WsusUnavailableException("That update is not on this server any more.");
            Invoke(update.GetType().GetMethod("Decline", Type.EmptyTypes)
                ?? throw new WsusUnavailableException("The WSUS API's Update has no Decline()."),
                update, null, "decline");
        }

        public void WithdrawApproval(string updateId, string group) => Run(() => WithdrawApprovalCore(updateId, group));

        private void WithdrawApprovalCore(string updateId, string group)
        {
            // Every approval the group has on this update is deleted, not just the latest.
            var update = FindUpdate(updateId) ?? throw new WsusUnavailableException("That update is not on this server any more.");
            var target = RequireGroup(group);
            var getApprovals = update.GetType().GetMethods().First(m => m.Name == "GetUpdateApprovals" && m.GetParameters().Length == 1);
            var approvals = (IEnumerable)getApprovals.Invoke(update, new object[] { target })!;

            var removed = false;
            foreach (var approval in approvals)
            {
                Invoke(approval.GetType().GetMethod("Delete", Type.EmptyTypes)
                    ?? throw new WsusUnavailableException("The WSUS API's approval has no Delete()."),
                    approval, null, "withdraw the approval");
                removed = true;
            }
            // Withdrawing when there is nothing to withdraw is an error, not a no-op.
            if (!removed) throw new WsusUnavailableException("There is no approval for that group to withdraw.");
        }

        /// <summary>
        /// Looks the update up by an UpdateRevisionId built from its id; null
        /// when the server reports that it does not hold it.
        /// </summary>
        private object? FindUpdate(string updateId)
        {
            // Only a GUID is accepted, with surrounding spaces trimmed; anything else throws
            // instead of returning null.
            if (!Guid.TryParse((updateId ?? string.Empty).Trim(), out var id))
                throw new WsusUnavailableException($"'{updateId}' is not an update id.");

            var idType = _api.GetType(RevisionIdType)
                ?? throw new WsusUnavailableException("The WSUS API has no UpdateRevisionId type.");
            // The revision id is built from the GUID alone.
            var revisionId = Activator.CreateInstance(idType, id)!;

            var getUpdate = _server.GetType().GetMethods()
                .First(m => m.Name == "GetUpdate" && m.GetParameters().Length == 1);
            try
            {
                return getUpdate.Invoke(_server, new object[] { revisionId });
            }
            catch (TargetInvocationException ex) when (ex.InnerException?.GetType().Name == "WsusObjectNotFoundException")
            {
                return null;
            }
        }

        /// <summary>
        /// Matches names ignoring case in the current culture and returns the first match; throws
        /// when none matches.
        /// </summary>
        private object RequireGroup(string group)
        {
            var groups = Call<object>(_server, "GetComputerTargetGroups", Type.EmptyTypes);
            foreach (var g in (IEnumerable)groups)
            {
                if (string.Equals(Get<string>(g, "Name"), group, StringComparison.CurrentCultureIgnoreCase))
                    return g;
            }
            throw new WsusUnavailableException($"This server has no computer group called '{group}'.");
        }

        private static void Invoke(System.Reflection.MethodInfo method, object target, object[]? args, string what)
        {
            try { method.Invoke(target, args); }
            catch (TargetInvocationException ex)
            {
                throw new WsusUnavailableException("The update server refused to " + what + ": " +
                    (ex.InnerException?.Message ?? ex.Message), ex.InnerException);
            }
        }

        // ---- building an UpdateScope -----------------------------------
        //
        // Each field of the filter maps to one property on UpdateScope.

        private object BuildScope(WsusFilter filter)
        {
            // A new scope is created per call and left at its defaults for every filter field that
            // is not set.
            var scopeType = _api.GetType(UpdateScopeType)
                ?? throw new WsusUnavailableException("The WSUS API has no UpdateScope type.");
            var scope = Activator.CreateInstance(scopeType)!;

            if (!string.IsNullOrWhiteSpace(filter.Text))
                Set(scope, "TextIncludes", filter.Text!.Trim());
            if (filter.FromArrival.HasValue)
                Set(scope, "FromArrivalDate", filter.FromArrival.Value);
            if (filter.ToArrival.HasValue)
                Set(scope, "ToArrivalDate", filter.ToArrival.Value);
            // Only the true case narrows the scope; false leaves infrastructure updates in.
            if (filter.ExcludeInfrastructure)
                Set(scope, "IsWsusInfrastructureUpdate", false);

            // "approved" means the latest revision is approved. An unknown token falls back to
            // Any; WsusQueryPolicy.ApprovalToken normally refuses such tokens earlier.
            var state = (filter.ApprovalState ?? "any").ToLowerInvariant();
            if (state != "any")
            {
                var enumType = _api.GetType(ApprovedStatesType)
                    ?? throw new WsusUnavailableException("The WSUS API has no ApprovedStates type.");
                var value = state switch
                {
                    "approved" => "LatestRevisionApproved",
                    "notapproved" => "NotApproved",
                    "declined" => "Declined",
                    _ => "Any",
                };
                Set(scope, "ApprovedStates", Enum.Parse(enumType, value));
            }

            // A title the server does not offer throws rather than returning an unfiltered result.
            if (!string.IsNullOrWhiteSpace(filter.Classification))
            {
                var classification = FindByTitle("GetUpdateClassifications", filter.Classification!)
                    ?? throw new WsusUnavailableException($"This server has no classification called '{filter.Classification}'.");
                // The scope's own collection is added to, since the property's value is used in
                // place and not replaced.
                var collection = Get<object>(scope, "Classifications")!;
                var add = collection.GetType().GetMethod("Add", new[] { classification.GetType() })
                    ?? throw new WsusUnavailableException("The classification collection has no Add.");
                add.Invoke(collection, new[] { classification });
            }

            return scope;
        }

        private object? FindByTitle(string method, string title)
        {
            // Returns the first title match ignoring case in the current culture, or null.
            foreach (var item in (IEnumerable)Call<object>(_server, method, Type.EmptyTypes))
            {
                if (string.Equals(Get<string>(item, "Title"), title, StringComparison.CurrentCultureIgnoreCase))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Reads a property and checks that its value is of the expected type,
        /// so a mismatch is caught here rather than as a silently wrong row.
        /// </summary>
        private static T? Get<T>(object target, string property)
        {
            // A null property value gives default(T), so Get<bool> turns a null into false.
            var p = target.GetType().GetProperty(property)
                ?? throw new WsusUnavailableException($"The WSUS API's {target.GetType().Name} has no '{property}' property.");
            var value = p.GetValue(target);
            if (value == null) return default;
            if (value is T typed) return typed;
            throw new WsusUnavailableException(
                $"The WSUS API's {target.GetType().Name}.{property} is a {value.GetType().Name}, " +
                $"not a {typeof(T).Name}, so this tool would have shown the wrong value.");
        }

        private static void Set(object target, string property, object value)
        {
            var p = target.GetType().GetProperty(property)
                ?? throw new WsusUnavailableException($"The WSUS API's {target.GetType().Name} has no '{property}' property.");
            p.SetValue(target, value);
        }

        /// <summary>
        /// Calls a method by name and signature and checks the type of its
        /// result; an empty argument list is passed as null.
        /// </summary>
        private static T Call<T>(object target, string method, Type[] signature, params object?[] args)
        {
            // An exact signature is required; overloads are not resolved by their arguments.
            var m = target.GetType().GetMethod(method, signature)
                ?? throw new WsusUnavailableException($"The WSUS API's server object has no '{method}' with that signature.");
            object? result;
            try
            {
                result = m.Invoke(target, args.Length == 0 ? null : args);
                // A null result fails the type check even for reference types, so Call never
                // returns null.
                if (result is T typed) return typed;
                throw new WsusUnavailableException(
                    $"The WSUS API's '{method}' returned {(result == null ? "null" : result.GetType().Name)} " +
                    $"where a {typeof(T).Name} was expected.");
            }
            catch (TargetInvocationException ex)
            {
                throw new WsusUnavailableException("The WSUS server refused '" + method + "': " + (ex.InnerException?.Message ?? ex.Message), ex.InnerException);
            }
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string user, string? domain, IntPtr password,
            int logonType, int logonProvider, out SafeAccessTokenHandle token);
        /// <summary>
        /// Value of LOGON32_LOGON_NEW_CREDENTIALS used by the LogonUser call.
        /// </summary>
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        /// <summary>
        /// Value of LOGON32_PROVIDER_WINNT50; the NEW_CREDENTIALS logon type is used with this
        /// provider.
        /// </summary>
        private const int LOGON32_PROVIDER_WINNT50 = 3;
    }
}
