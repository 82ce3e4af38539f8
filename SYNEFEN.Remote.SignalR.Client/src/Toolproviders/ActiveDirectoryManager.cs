/*
 * Wraps one LDAP connection to a domain controller, bound with Negotiate, signing and sealing;
 * every read and write of the partial class goes through _conn. Connect binds first, then reads
 * defaultNamingContext into BaseDn. Several values are cached: ConfigurationDn once, the bound
 * identity and controller host once, LockoutDuration for 30 seconds, and UPN suffixes for 10
 * minutes (30 seconds after a partial read). Shared helpers page searches, read single entries,
 * and follow ranged attributes to their end; ToAdObject turns entries into list rows. The rest
 * covers audit snapshots before and after a write, and replication-metadata reads for attribute
 * history and membership link dates.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;
using System.Text;
using SYNEFEN.Remote.SignalR.Client.Audit;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders;

/// <summary>
/// Active Directory access over LDAP with the LdapConnection from
/// .NET - no domain module on the host. The bind runs over port 389
/// with Negotiate, signing and sealing; logon-name checks ask the
/// global catalog on port 3268 when the controller is one.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class ActiveDirectoryManager : IAdAuditDirectory, IDisposable
{
    /// <summary>
    /// What the directory reports who is bound, under the OID of
    /// the WHOAMI extended operation. Never failed - on a server
    /// without the extension it comes back as null.
    /// </summary>
    internal const string WhoAmIOid = "1.3.6.1.4.1.4203.1.11.3";
    /// <summary>
    /// Separates "not asked yet" from "asked, and the answer was null", so a failed WHOAMI is not
    /// repeated.
    /// </summary>
    private bool _whoAmIAsked;
    private string _whoAmI;
    /// <summary>
    /// Null until DcHostName first runs; after that it holds the controller's DNS name or Server.
    /// </summary>
    private string _dcHostName;

    // The Directory Service replication metadata attributes, constructed
    // by the server per request.
    private const string AttrMetaAttribute = "msDS-ReplAttributeMetaData";
    private const string ValueMetaAttribute = "msDS-ReplValueMetaData";

    // The groups read for one memberOf link-date query.
    private const int MemberOfGroupReadCap = 50;

    // The member reads of those groups follow no further ranges: a
    // group whose record list does not fit the first window comes back
    // truncated.
    private const int MemberOfGroupRangeSteps = 0;

    // The member records read across the groups of one query.
    private const int MemberOfRecordBudget = 20000;

    // Follow a constructed value that ranges no further than this.
    private const int MaxRangeSteps = 40;

    /// <summary>
    /// The schema read for copies, kept for ForestReadCacheTtl - a
    /// failed read only for ForestReadFailureCacheTtl.
    /// </summary>
    private AdCopyPolicy.SchemaRead _copySchema;
    /// <summary>
    /// Still default on the first call, when _copySchema is null as well, so the first call always
    /// reads.
    /// </summary>
    private DateTime _copySchemaReadUtc = default;

    /// <summary>
    /// Owned by the manager and disposed in Dispose.
    /// </summary>
    private readonly LdapConnection _conn;
    /// <summary>
    /// ??= assigns only on null, and ReadRootDseValue returns an empty string rather than null, so
    /// an empty answer is cached too.
    /// </summary>
    private string _configurationDn;
    /// <summary>
    /// Paired with _lockoutDurationReadUtc; default there means "never read".
    /// </summary>
    private long _lockoutDuration;
    private DateTime _lockoutDurationReadUtc;
    /// <summary>
    /// Kept so that the global-catalog bind uses the same identity as the main bind; null for the
    /// machine account.
    /// </summary>
    private NetworkCredential _cred;
    private List<string> _upnSuffixes;
    private DateTime _upnSuffixesReadUtc;
    /// <summary>
    /// True when the last suffix read could not reach the partitions container, which selects the
    /// shorter cache TTL.
    /// </summary>
    private bool _upnSuffixesPartial;

    /// <summary>
    /// Three filter terms without an outer "(|...)"; callers wrap or concatenate them.
    /// </summary>
    private const string ContainerClasses = "(objectClass=organizationalUnit)(objectClass=container)(objectClass=builtinDomain)";

    private static readonly TimeSpan ShortReadCacheTtl = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ForestReadCacheTtl = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ForestReadFailureCacheTtl = TimeSpan.FromSeconds(30);
    private static readonly string[] ContainerAttrs = { "objectClass", "name", "description", "distinguishedName" };
    /// <summary>
    /// The attributes ToAdObject reads for a list row, including lockoutTime for the lock state.
    /// </summary>
    private static readonly string[] ObjectAttrs =
    {
        "objectClass", "name", "sAMAccountName", "userPrincipalName", "displayName", "description",
        "userAccountControl", "lockoutTime", "groupType", "distinguishedName", "lastLogonTimestamp",
    };

    /// <summary>
    /// The audit interface reaches the internal members through explicit implementations, keeping
    /// them off the public surface.
    /// </summary>
    string IAdAuditDirectory.BoundIdentity => BoundIdentity;
    string IAdAuditDirectory.DcHostName => DcHostName;
    AdAuditSnapshot IAdAuditDirectory.ReadBefore(AdChangeDescriber.Plan plan) => ReadAuditSnapshot(plan);
    AdAuditSnapshot IAdAuditDirectory.ReadAfter(string dn, IReadOnlyCollection<string> attrs) => ReadAfterWrite(dn, attrs);

    internal string BoundIdentity
    {
        get
        {
            // The flag is set before the request, so a failing WHOAMI is tried once per manager.
            if (!_whoAmIAsked)
            {
                _whoAmIAsked = true;
                _whoAmI = TryWhoAmI();
            }
            return _whoAmI;
        }
    }

    private string TryWhoAmI()
    {
        try
        {
            // The reply carries a "u:" or "dn:" prefix. For example, "u:EXAMPLE\admin" becomes
            // "EXAMPLE\admin"; an empty reply or any failure gives null.
            var raw = ((ExtendedResponse)_conn.SendRequest(new ExtendedRequest(WhoAmIOid))).ResponseValue;
            if (raw == null || raw.Length == 0) return null;
            var text = Encoding.UTF8.GetString(raw).Trim();
            if (text.StartsWith("u:", StringComparison.Ordinal)) text = text.Substring(2);
            else if (text.StartsWith("dn:", StringComparison.Ordinal)) text = text.Substring(3);
            return text.Length > 0 ? text : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The controller's own DNS name, or the server bound to when it names none.</summary>
    internal string DcHostName
    {
        get
        {
            if (_dcHostName == null)
            {
                var host = string.Empty;
                // Any read failure leaves host empty, and Server is used.
                try { host = ReadRootDseValue(_conn, "dnsHostName"); } catch (Exception) { }
                _dcHostName = string.IsNullOrWhiteSpace(host) ? Server : host;
            }
            return _dcHostName;
        }
    }

    /// <summary>
    /// The object as it stands before a change: the plan's attributes,
    /// and the membership, protection and password answers it asks for.
    /// Every failure is collected into Error rather than thrown.
    /// </summary>
    internal AdAuditSnapshot ReadAuditSnapshot(AdChangeDescriber.Plan plan)
    {
        var snap = new AdAuditSnapshot();
        // A plan without a DN (such as a create) has nothing to read before, and counts as a
        // successful read.
        if (plan.Dn == null)
        {
            snap.ReadOk = true;
            return snap;
        }
        // Base attributes first, then the plan's own, with case-insensitive duplicates dropped;
        // memberOf is added when the plan wants it counted.
        var asked = new List<string>(AdChangeDescriber.BaseAttributes);
        foreach (var attr in plan.Attributes)
            if (!asked.Contains(attr, StringComparer.OrdinalIgnoreCase)) asked.Add(attr);
        if (plan.CountMemberOf) asked.Add("memberOf");

        var errors = new List<string>();
        try
        {
            var entry = ReadEntry(plan.Dn, asked.ToArray());
            if (entry == null)
                errors.Add("the object was not found");
            else
            {
                snap.ReadOk = true;
                FillSnapshot(snap, entry, plan.Dn, asked, plan.CountMemberOf);
            }
        }
        catch (Exception ex)
        {
            errors.Add(AdErrorMap.ShortReason(ex));
        }
        // Each extra question runs on its own; a failure adds a prefixed reason to errors instead
        // of stopping the others.
        if (plan.MemberToCheck != null)
        {
            try { snap.MemberPresent = HasMember(plan.Dn, plan.MemberToCheck); }
            catch (Exception ex) { errors.Add("membership: " + AdErrorMap.ShortReason(ex)); }
        }
        if (plan.ReadProtection)
        {
            try { snap.Protected = IsProtectedFromDeletion(plan.Dn); }
            catch (Exception ex) { errors.Add("protection: " + AdErrorMap.ShortReason(ex)); }
        }
        if (plan.ReadCannotChangePassword)
        {
            try { snap.CannotChangePassword = CannotChangePassword(plan.Dn); }
            catch (Exception ex) { errors.Add("password permission: " + AdErrorMap.ShortReason(ex)); }
        }
        // All reasons are joined with "; "; null means every read succeeded.
        snap.Error = errors.Count > 0 ? string.Join("; ", errors) : null;
        return snap;
    }

    /// <summary>The written attributes as the directory holds them after a change.</summary>
    internal AdAuditSnapshot ReadAfterWrite(string dn, IReadOnlyCollection<string> attrs)
    {
        var snap = new AdAuditSnapshot();
        // With no DN or no attributes the snapshot stays empty, with ReadOk false and no Error.
        if (string.IsNullOrEmpty(dn) || attrs.Count == 0) return snap;
        try
        {
            var entry = ReadEntry(dn, attrs.ToArray());
            if (entry == null)
            {
                snap.Error = "the object was not found";
                return snap;
            }
            snap.ReadOk = true;
            FillSnapshot(snap, entry, dn, attrs, false);
        }
        catch (Exception ex)
        {
            snap.Error = AdErrorMap.ShortReason(ex);
        }
        return snap;
    }

    private void FillSnapshot(AdAuditSnapshot snap, SearchResultEntry e, string dn,
                              IEnumerable<string> asked, bool countMemberOf)
    {
        var returned = e.Attributes.AttributeNames.Cast<string>().ToList();
        foreach (var name in asked)
        {
            // Secret attributes are never copied into a snapshot.
            if (Audit.ChangeLogPolicy.IsSecretAttribute(name)) continue;

            if (name.Equals("objectGUID", StringComparison.OrdinalIgnoreCase))
            {
                // Only a 16-byte value becomes a GUID, rendered in "D" format; anything else
                // leaves Guid unset.
                if (e.Attributes.Contains("objectGUID") && e.Attributes["objectGUID"].Count > 0 &&
                    e.Attributes["objectGUID"][0] is byte[] g && g.Length == 16)
                    snap.Guid = new Guid(g).ToString("D");
                continue;
            }

            var actual = AdReadPolicy.ValuesName(returned, name);
            if (actual == null) continue; // not present - absent, not "no value".

            var ranged = AdReadPolicy.TryParseRange(actual, name, out _, out _, out _);
            if (countMemberOf && name.Equals("memberOf", StringComparison.OrdinalIgnoreCase))
            {
                // How many groups the account is a member of - a ranged
                // value is read to its end to count it.
                snap.MemberOfCount = ranged ? ReadDnValued(dn, name).Count : GetStrings(e, actual).Count;
            }
            else if (ranged)
            {
                snap.Partial.Add(name); // only the first range came back - say so.
            }
            else
            {
                try
                {
                    snap.Values[name] = GetStrings(e, actual);
                }
                catch (ArgumentException)
                {
                    // The value is binary and will not take as a string.
                    snap.NotText.Add(name);
                }
            }
        }
    }

    private bool HasMember(string groupDn, string memberDn)
    {
        var filter = "(member=" + AdReadPolicy.EscapeFilterValue(memberDn) + ")";
        var req = new SearchRequest(groupDn, filter, SearchScope.Base, new[] { "distinguishedName" });
        return ((SearchResponse)_conn.SendRequest(req)).Entries.Count > 0;
    }

    /// <summary>
    /// When each attribute of an object last changed, from its
    /// replication metadata, with whether the attribute still holds a
    /// value and which controller wrote it.
    /// </summary>
    public AdAttrHistory ReadAttributeHistory(string dn)
    {
        // "*" asks for every plain attribute beside the metadata; the names returned show which
        // attributes still hold a value.
        var read = ReadConstructed(dn, AttrMetaAttribute, "*");
        if (!read.Present) return new AdAttrHistory { Available = false };
        // Range suffixes are stripped, so "member;range=0-1499" counts as member.
        var present = new HashSet<string>(read.PlainNames.Select(StripRange), StringComparer.OrdinalIgnoreCase);
        // whenCreated arrives among the plain attributes that "*" requested.
        var created = AdHistoryPolicy.NormalizeDirectoryTime(read.PlainValue("whenCreated"));
        return new AdAttrHistory { Available = true, Rows = BuildAttrHistoryRows(read.Values, present, created) };
    }

    internal static List<AdAttrHistoryRow> BuildAttrHistoryRows(List<string> records, HashSet<string> presentAttributes, string whenCreatedIso)
    {
        var rows = new List<AdAttrHistoryRow>();
        foreach (var record in records)
        {
            // Records that do not parse, or that lack an attribute name or change time, are
            // skipped.
            var map = ParseReplXml(record);
            if (map == null) continue;
            var attribute = El(map, "pszAttributeName");
            var changed = El(map, "ftimeLastOriginatingChange");
            if (attribute.Length == 0 || changed.Length == 0) continue;
            rows.Add(new AdAttrHistoryRow
            {
                Attribute = attribute,
                Changed = changed,
                ValueState = AdHistoryPolicy.ValueState(attribute, presentAttributes.Contains(attribute)),
                DomainController = AdHistoryPolicy.DomainController(El(map, "pszLastOriginatingDsaDN")),
                Version = El(map, "dwVersion"),
                Group = AdHistoryPolicy.Band(attribute, changed, whenCreatedIso),
            });
        }
        // Order comes from AdHistoryPolicy.CompareRows on change time and attribute name.
        rows.Sort((a, b) => AdHistoryPolicy.CompareRows(a.Changed, a.Attribute, b.Changed, b.Attribute));
        return rows;
    }

    /// <summary>
    /// When each member was added, from the group's value replication
    /// metadata. Unavailable when the metadata cannot be read.
    /// </summary>
    public AdLinkDates ReadMemberLinkDates(string groupDn)
    {
        // Only the metadata attribute is requested; ranges are followed up to MaxRangeSteps.
        var read = ReadConstructed(groupDn, ValueMetaAttribute);
        if (!read.Present) return AdLinkDates.Unavailable();
        return BuildMemberLinkDates(read.Values, read.Truncated);
    }

    /// <summary>
    /// The member records as (the member's distinguished name, created)
    /// pairs. A record of a removed member is counted apart, not shown.
    /// </summary>
    internal static AdLinkDates BuildMemberLinkDates(List<string> records, bool truncated)
    {
        // Added ignores case; a DN appearing twice keeps its last date.
        var dates = new AdLinkDates { Available = true, Truncated = truncated };
        foreach (var found in LinkDates(records, "member", dates, null))
            dates.Added[found.Key] = found.Value;
        return dates;
    }

    /// <summary>
    /// When the account was added to each of its groups, asked from
    /// the account's end: each group's member records, searched for the
    /// account. The reads are capped per query; a group outside them
    /// stays without a date and is marked "(truncated)".
    /// </summary>
    public AdLinkDates ReadMemberOfLinkDates(string accountDn, IList<string> groupDns)
    {
        // Available only once a group's record data is seen.
        var dates = new AdLinkDates { Available = false, Covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase) };
        // No link - no answer, and no wait for one.
        if (groupDns == null || groupDns.Count == 0)
            return dates.WithNothingToAnswer();
        // read counts groups attempted, and records counts metadata values across them. Both caps
        // are checked before each group, so, for example, the 51st group ends the loop and marks
        // the result truncated.
        int read = 0, records = 0;
        var anySeen = false;
        var anyAbsent = false;
        foreach (var groupDn in groupDns)
        {
            if (read >= MemberOfGroupReadCap || records >= MemberOfRecordBudget)
            {
                dates.Truncated = true;
                break;
            }
            read++;
            try
            {
                // With 0 range steps only the first window of each group is read; a group with
                // more records stays truncated.
                var group = ReadConstructed(groupDn, ValueMetaAttribute, MemberOfGroupRangeSteps);
                // Counted before the presence check, so records of every group count against the
                // budget.
                records += group.Values.Count;
                if (!group.Present)
                {
                    // The group exists but came back without the
                    // replication data; it is covered, without a date.
                    if (group.Entry != null) anyAbsent = true;
                    dates.Covered.Add(groupDn);
                    continue;
                }
                anySeen = true;
                var found = false;
                foreach (var add in LinkDates(group.Values, "member", dates, accountDn))
                {
                    dates.Added[groupDn] = add.Value;
                    found = true;
                }
                // Finding the account covers the group even when its records were cut off; only a
                // cut-off group without a match marks the whole result truncated.
                if (group.Truncated && !found)
                    dates.Truncated = true; // its record was cut off - tell, not forget.
                else
                    dates.Covered.Add(groupDn);
            }
            catch (DirectoryException)
            {
                // No metadata from this controller: covered, and other
                // groups' records still help.
                dates.Covered.Add(groupDn);
            }
        }
        // AdHistoryPolicy decides availability from whether any group's data was seen and whether
        // any readable group lacked it.
        dates.Available = AdHistoryPolicy.LinksAvailable(anySeen, anyAbsent);
        // A retry with operator credentials is suggested when data was missing from a readable
        // group, or when none was seen at all.
        dates.WorthRetryingAsOperator = anyAbsent || !anySeen;
        return dates;
    }

    private static IEnumerable<KeyValuePair<string, string>> LinkDates(List<string> values, string attribute, AdLinkDates dates, string onlyDn)
    {
        foreach (var value in values)
        {
            var map = ParseReplXml(value);
            if (map == null || !string.Equals(El(map, "pszAttributeName"), attribute, StringComparison.OrdinalIgnoreCase))
                continue;
            // Removed records are counted before the onlyDn filter, so with onlyDn set they still
            // count for every member of the group.
            if (!AdHistoryPolicy.IsNeverTime(El(map, "ftimeDeleted")))
            {
                dates.AbsentFragments++;
                continue;
            }
            var dn = El(map, "pszObjectDn");
            if (dn.Length == 0) continue;
            if (onlyDn != null && !string.Equals(dn, onlyDn, StringComparison.OrdinalIgnoreCase)) continue;
            var created = El(map, "ftimeCreated");
            // A record whose creation time is the "never" value has no date to give and is
            // skipped.
            if (AdHistoryPolicy.IsNeverTime(created)) continue;
            yield return new KeyValuePair<string, string>(dn, created);
            // For a single account the first match is enough.
            if (onlyDn != null) yield break;
        }
    }

    /// <summary>
    /// Uses the default cap of MaxRangeSteps (40) further reads.
    /// </summary>
    private ConstructedRead ReadConstructed(string dn, string attribute, params string[] plainAttributes)
        => ReadConstructed(dn, attribute, MaxRangeSteps, plainAttributes);

    /// <summary>
    /// A constructed attribute with its ranges followed up to
    /// maxRangeSteps further reads; what is left unread marks the read
    /// truncated. The plain attributes asked beside it are kept by name.
    /// </summary>
    private ConstructedRead ReadConstructed(string dn, string attribute, int maxRangeSteps, params string[] plainAttributes)
    {
        var read = new ConstructedRead();
        // The plain attributes and the constructed attribute go out in one base read.
        var attrs = new List<string>(plainAttributes) { attribute };
        var resp = (SearchResponse)_conn.SendRequest(new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, attrs.ToArray()));
        if (resp.Entries.Count == 0) return read;
        var entry = resp.Entries[0];
        read.Entry = entry;
        // -1 means no further range is pending.
        var next = -1;
        foreach (var name in entry.Attributes.AttributeNames.Cast<string>())
        {
            // Returned names other than the constructed attribute are kept as plain names.
            if (!IsAttribute(name, attribute))
            {
                read.PlainNames.Add(name);
                continue;
            }
            read.Present = true;
            Append(read.Values, entry.Attributes[name]);
            var index = NextRangeIndex(name);
            if (index >= 0) next = index;
        }
        // Each step asks "attribute;range=next-*". For example, a window
        // "msDS-ReplValueMetaData;range=0-999" sets next to 1000, so the request is
        // ";range=1000-*".
        for (var step = 0; next >= 0 && step < maxRangeSteps; step++)
        {
            var ranged = attribute + ";range=" + next.ToString(CultureInfo.InvariantCulture) + "-*";
            next = -1;
            try
            {
                var more = (SearchResponse)_conn.SendRequest(new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, new[] { ranged }));
                // A missing entry, a response without the attribute, or a directory error ends the
                // loop and marks the read truncated.
                if (more.Entries.Count == 0)
                {
                    read.Truncated = true;
                    break;
                }
                var found = false;
                foreach (var name in more.Entries[0].Attributes.AttributeNames.Cast<string>())
                {
                    if (!IsAttribute(name, attribute)) continue;
                    found = true;
                    Append(read.Values, more.Entries[0].Attributes[name]);
                    var index = NextRangeIndex(name);
                    if (index >= 0) next = index;
                }
                if (!found)
                {
                    read.Truncated = true;
                    break;
                }
            }
            catch (DirectoryException)
            {
                read.Truncated = true;
                break;
            }
        }
        // A range still pending after the cap also marks the read truncated; with maxRangeSteps 0,
        // any ranged first window does.
        if (next >= 0) read.Truncated = true;
        return read;
    }

    internal static bool IsAttribute(string returned, string attribute)
        => string.Equals(StripRange(returned), attribute, StringComparison.OrdinalIgnoreCase);

    internal static string StripRange(string name)
    {
        // For example, "member;range=0-1499" gives "member"; a name without ';' is returned
        // unchanged.
        var i = name.IndexOf(';');
        return i >= 0 ? name.Substring(0, i) : name;
    }

    /// <summary>The first index of the next range, or -1 when the
    /// returned name carries the last one.</summary>
    internal static int NextRangeIndex(string returned)
    {
        // For example, "x;range=0-1499" gives 1500, while "x;range=1500-*" and a name without a
        // range give -1. The offset 7 is the length of ";range=".
        var i = returned.IndexOf(";range=", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return -1;
        var range = returned.Substring(i + 7);
        var dash = range.IndexOf('-');
        if (dash < 0) return -1;
        var upper = range.Substring(dash + 1);
        if (upper == "*" || !int.TryParse(upper, out var last)) return -1;
        return last + 1;
    }

    private static void Append(List<string> into, DirectoryAttribute attr)
    {
        foreach (object value in attr)
        {
            // Each value is cleaned by AdHistoryPolicy.CleanValue; values that clean to empty are
            // dropped.
            var text = AdHistoryPolicy.CleanValue(value);
            if (text.Length > 0) into.Add(text);
        }
    }

    public string BaseDn { get; }

    public string Server { get; }

    public string ConfigurationDn
        => _configurationDn ??= ReadRootDseValue(_conn, "configurationNamingContext");

    /// <summary>The domain's lockoutDuration, read again after ShortReadCacheTtl.</summary>
    public long LockoutDuration
    {
        get
        {
            // Default means never read. Otherwise the stored value serves for ShortReadCacheTtl
            // (30 seconds).
            if (_lockoutDurationReadUtc != default && DateTime.UtcNow - _lockoutDurationReadUtc < ShortReadCacheTtl)
                return _lockoutDuration;
            // ReadLong returns 0 when the attribute is absent or unparsable, and that 0 is cached
            // like any value.
            _lockoutDuration = ReadLong(BaseDn, "lockoutDuration");
            _lockoutDurationReadUtc = DateTime.UtcNow;
            return _lockoutDuration;
        }
    }

    /// <summary>
    /// Only Connect creates managers, and it does so after a successful bind and naming-context
    /// read.
    /// </summary>
    private ActiveDirectoryManager(LdapConnection conn, string baseDn, string server, NetworkCredential cred)
    {
        _conn = conn;
        BaseDn = baseDn;
        Server = server;
        _cred = cred;
    }

    public static ActiveDirectoryManager ConnectAsMachineAccount(string domain)
        => Connect(domain, null, null);

    /// <summary>
    /// The domain part of the user name takes precedence over the domain being connected to; a bare
    /// name uses the latter.
    /// </summary>
    public static ActiveDirectoryManager ConnectAsOperator(string domain, string user, SecureString password, string server = null)
    {
        var (name, userDomain) = SplitUser(user, domain);
        var cred = new NetworkCredential(name, password, userDomain);
        return Connect(domain, cred, server);
    }

    private static ActiveDirectoryManager Connect(string domain, NetworkCredential cred, string explicitServer = null)
    {
        var server = ServerFor(domain, explicitServer);
        // LDAP port 389, not fully qualified, connection-oriented.
        var id = new LdapDirectoryIdentifier(server, 389, false, false);
        var conn = cred == null ? new LdapConnection(id) : new LdapConnection(id, cred);
        conn.AuthType = AuthType.Negotiate;
        conn.SessionOptions.ProtocolVersion = 3;
        // Signing and sealing protect the session; sealing is also what lets ResetPassword write
        // unicodePwd.
        conn.SessionOptions.Signing = true;
        conn.SessionOptions.Sealing = true;
        // Bind throws on bad credentials or an unreachable server, so a manager is never created
        // unbound.
        conn.Bind();
        var baseDn = ReadDefaultNamingContext(conn);
        return new ActiveDirectoryManager(conn, baseDn, server, cred);
    }

    /// <summary>DOMAIN\user and user@domain split into user and domain;
    /// a bare name keeps the fallback domain.</summary>
    private static (string User, string Domain) SplitUser(string user, string fallbackDomain)
    {
        if (string.IsNullOrEmpty(user)) return (user, fallbackDomain);
        var slash = user.IndexOf('\\');
        if (slash > 0) return (user.Substring(slash + 1), user.Substring(0, slash));
        var at = user.IndexOf('@');
        if (at > 0) return (user.Substring(0, at), user.Substring(at + 1));
        return (user, fallbackDomain);
    }

    internal static string ServerFor(string domain, string explicitServer)
        => string.IsNullOrWhiteSpace(explicitServer) ? ResolveDomainController(domain) : explicitServer.Trim();

    /// <summary>
    /// The controller name's leading backslashes are trimmed; when none is found, the domain name
    /// itself is used as the server.
    /// </summary>
    private static string ResolveDomainController(string domain)
    {
        var dc = LocalUserManager.GetDomainControllerName(domain);
        return !string.IsNullOrWhiteSpace(dc) ? dc.TrimStart('\\') : domain;
    }

    private static string ReadDefaultNamingContext(LdapConnection conn)
    {
        // A null base with Base scope reads RootDSE.
        var req = new SearchRequest(null, "(objectClass=*)", SearchScope.Base, new[] { "defaultNamingContext" });
        var resp = (SearchResponse)conn.SendRequest(req);
        if (resp.Entries.Count > 0 && resp.Entries[0].Attributes.Contains("defaultNamingContext"))
            return (string)resp.Entries[0].Attributes["defaultNamingContext"][0];
        throw new InvalidOperationException("Could not read defaultNamingContext from the domain controller.");
    }

    /// <summary>
    /// The UPN suffixes a user can be given: the domain's own DNS name
    /// and the forest's extra suffixes. A read that could not reach the
    /// partitions container is kept only for ForestReadFailureCacheTtl.
    /// </summary>
    public List<string> GetUpnSuffixes()
    {
        var cached = _upnSuffixes;
        // A partial read is trusted only for the failure TTL.
        var ttl = _upnSuffixesPartial ? ForestReadFailureCacheTtl : ForestReadCacheTtl;
        if (cached != null && DateTime.UtcNow - _upnSuffixesReadUtc < ttl)
            return new List<string>(cached);

        var suffixes = new List<string>();
        // The domain's own DNS name always comes first; forest suffixes follow in directory order,
        // without duplicates, compared case-insensitively.
        if (!string.IsNullOrEmpty(DomainDnsName)) suffixes.Add(DomainDnsName);
        var complete = false;
        try
        {
            var config = ConfigurationDn;
            if (!string.IsNullOrEmpty(config))
            {
                var req = new SearchRequest("CN=Partitions," + config, "(objectClass=crossRefContainer)",
                    SearchScope.Base, new[] { "uPNSuffixes" });
                var resp = (SearchResponse)_conn.SendRequest(req);
                if (resp.Entries.Count > 0 && resp.Entries[0].Attributes.Contains("uPNSuffixes"))
                {
                    foreach (var suffix in resp.Entries[0].Attributes["uPNSuffixes"].GetValues(typeof(string)).Cast<string>())
                        if (!string.IsNullOrWhiteSpace(suffix) && !suffixes.Contains(suffix, StringComparer.OrdinalIgnoreCase))
                            suffixes.Add(suffix);
                }
                // The read counts as complete once the search succeeds, even when the forest has
                // no uPNSuffixes.
                complete = true;
            }
        }
        catch
        {
        }
        // A partial result is cached as well, but only for ForestReadFailureCacheTtl.
        _upnSuffixesReadUtc = DateTime.UtcNow;
        _upnSuffixesPartial = !complete;
        _upnSuffixes = new List<string>(suffixes);
        return suffixes;
    }

    public bool IsAlive()
    {
        try
        {
            // Any RootDSE read proves the connection works; currentTime is small and always
            // present.
            ReadRootDseValue(_conn, "currentTime");
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string ReadRootDseValue(LdapConnection conn, string attr)
    {
        var req = new SearchRequest(null, "(objectClass=*)", SearchScope.Base, new[] { attr });
        var resp = (SearchResponse)conn.SendRequest(req);
        // Returns an empty string rather than null when the attribute is missing; only the first
        // value is returned.
        if (resp.Entries.Count <= 0 || !resp.Entries[0].Attributes.Contains(attr)) return string.Empty;
        return (string)resp.Entries[0].Attributes[attr][0];
    }

    public List<AdObject> ListContainers(string dn, bool advanced = false)
    {
        // A null or blank DN lists the domain root.
        var baseDn = string.IsNullOrWhiteSpace(dn) ? BaseDn : dn;
        var results = PagedSearch(baseDn, WithAdvancedFilter("(|" + ContainerClasses + ")", advanced),
            SearchScope.OneLevel, ContainerAttrs);
        // LockoutDuration is read once per listing instead of once per row.
        var lockoutDuration = LockoutDuration;
        return results.Select(e => ToAdObject(e, lockoutDuration))
            .OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string WithAdvancedFilter(string filter, bool advanced)
        => AdReadPolicy.WithAdvancedFilter(filter, advanced);

    public List<AdObject> ListObjects(string dn, string types, bool advanced = false)
    {
        var baseDn = string.IsNullOrWhiteSpace(dn) ? BaseDn : dn;
        var results = PagedSearch(baseDn, WithAdvancedFilter(BuildTypeFilter(types), advanced),
            SearchScope.OneLevel, ObjectAttrs);
        var lockoutDuration = LockoutDuration;
        return results.Select(e => ToAdObject(e, lockoutDuration))
            .OrderBy(o => o.Type, StringComparer.OrdinalIgnoreCase)
            .ThenBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// One entry from the directory as attributes, with every date, SID
    /// and bit flag rendered the same way the listing shows them.
    /// </summary>
    public List<KeyValuePair<string, string>> ReadAttributes(string dn)
    {
        // A null attribute list asks for every user attribute the entry has.
        var req = new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, null);
        var resp = (SearchResponse)_conn.SendRequest(req);
        var result = new List<KeyValuePair<string, string>>();
        if (resp.Entries.Count == 0) return result;
        var e = resp.Entries[0];
        var lockoutTime = GetLong(e, "lockoutTime");
        // Locked out only while within the domain's lockout duration.
        var lockedOut = AdLockout.IsLockedOut(lockoutTime, LockoutDuration, DateTime.UtcNow);
        foreach (var name in e.Attributes.AttributeNames.Cast<string>()
                     .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            // Secret attributes are listed by name with a placeholder value.
            if (AdReadPolicy.IsSecretAttribute(name))
                result.Add(new KeyValuePair<string, string>(name, "(not shown)"));
            else
                result.Add(new KeyValuePair<string, string>(name, FormatAttribute(name, e.Attributes[name])));
        }
        // The lockout and primary-group pseudo-attributes are appended after the name-sorted
        // attributes.
        result.Add(new KeyValuePair<string, string>("lockedOut", lockedOut ? "true" : "false"));
        var lockout = AdLockout.Describe(lockoutTime, LockoutDuration, DateTime.UtcNow);
        if (lockout != null)
            result.Add(new KeyValuePair<string, string>("lockedOutDetail", lockout));
        // The primary group: the one membership memberOf does not list.
        var primary = PrimaryGroupOf(e);
        if (primary != null)
        {
            result.Add(new KeyValuePair<string, string>("primaryGroupSid", primary.Sid));
            // Resolved when the group is found by its objectSid.
            if (primary.Group != null)
            {
                result.Add(new KeyValuePair<string, string>("primaryGroupDn", primary.Group.Dn));
                result.Add(new KeyValuePair<string, string>("primaryGroupName", primary.Group.Name));
            }
        }
        // The UPN suffixes the directory offers, for user accounts only.
        var objClass = GetStrings(e, "objectClass");
        // Computer objects also carry the user class, so they are excluded explicitly.
        if (objClass.Contains("user", StringComparer.OrdinalIgnoreCase) &&
            !objClass.Contains("computer", StringComparer.OrdinalIgnoreCase))
        {
            var suffixes = GetUpnSuffixes();
            if (suffixes.Count > 0)
                result.Add(new KeyValuePair<string, string>("upnSuffixes", string.Join("; ", suffixes)));
        }
        return result;
    }

    public List<AdObject> Members(string groupDn, bool withLinkDates = false)
        => Members(groupDn, out _, withLinkDates);

    public List<AdObject> Members(string groupDn, out bool truncated, bool withLinkDates = false)
    {
        // These are reset before every read, so a read without dates leaves them at 0 and false.
        LastRemovedLinkRecords = 0;
        LastLinkDatesWorthRetrying = false;
        var dns = ReadDnValued(groupDn, "member");
        var rows = ResolveObjects(dns, out truncated);
        // Link dates are read only when there are rows to apply them to.
        if (withLinkDates && rows.Count > 0)
        {
            var dates = TryReadMemberLinkDates(groupDn);
            ApplyLinkDates(rows, dates, null);
            LastRemovedLinkRecords = dates.AbsentFragments;
            LastLinkDatesWorthRetrying = dates.WorthRetryingAsOperator;
        }
        return rows;
    }

    public bool FillMemberLinkDates(List<AdObject> rows, string groupDn)
    {
        LastRemovedLinkRecords = 0;
        LastLinkDatesWorthRetrying = false;
        // No rows means nothing to fill, which counts as success without a read.
        if (rows.Count == 0) return true;
        var dates = TryReadMemberLinkDates(groupDn);
        // Unavailable dates leave the rows untouched and report false.
        if (!dates.Available) return false;
        ApplyLinkDates(rows, dates, null);
        LastRemovedLinkRecords = dates.AbsentFragments;
        LastLinkDatesWorthRetrying = dates.WorthRetryingAsOperator;
        return true;
    }

    public bool FillMemberOfLinkDates(List<AdObject> rows, string accountDn)
    {
        LastRemovedLinkRecords = 0;
        LastLinkDatesWorthRetrying = false;
        if (rows.Count == 0) return true;
        // memberOf is read again here, because the rows do not carry the account's linked group
        // DNs.
        var entry = ReadEntry(accountDn, "memberOf");
        var groupDns = entry == null ? new List<string>() : RangedValues(entry, accountDn, "memberOf");
        if (groupDns.Count == 0) return false;
        var dates = TryReadMemberOfLinkDates(accountDn, groupDns);
        if (!dates.Available) return false;
        ApplyLinkDates(rows, dates, new HashSet<string>(groupDns, StringComparer.OrdinalIgnoreCase));
        LastRemovedLinkRecords = dates.AbsentFragments;
        LastLinkDatesWorthRetrying = dates.WorthRetryingAsOperator;
        return true;
    }

    /// <summary>Member records of removed members seen by the last link-date read.</summary>
    public int LastRemovedLinkRecords { get; private set; }

    public bool LastLinkDatesWorthRetrying { get; private set; }

    public List<AdObject> MemberOf(string dn, bool includePrimary = false, bool withLinkDates = false)
        => MemberOf(dn, out _, includePrimary, withLinkDates);

    public List<AdObject> MemberOf(string dn, out bool truncated, bool includePrimary = false, bool withLinkDates = false)
    {
        LastRemovedLinkRecords = 0;
        LastLinkDatesWorthRetrying = false;
        var entry = ReadEntry(dn, "memberOf", "objectSid", "primaryGroupID");
        var groupDns = entry == null ? new List<string>() : RangedValues(entry, dn, "memberOf");
        // memberOf never lists the primary group; the matching row is marked, or the group is
        // added as a row when includePrimary is set.
        var rows = ResolveObjects(groupDns, out truncated);
        var primary = PrimaryGroupOf(entry);
        var group = primary?.Group;
        var listed = group == null ? null : rows.FirstOrDefault(o => SameDn(o.Dn, group.Dn));
        if (listed != null)
        {
            listed.IsPrimaryGroup = true;
        }
        else if (group != null && includePrimary)
        {
            group.IsPrimaryGroup = true;
            rows.Add(group);
            // After the primary group is added, the rows are sorted again into ResolveObjects'
            // order (type, then name).
            rows = rows.OrderBy(o => o.Type, StringComparer.OrdinalIgnoreCase)
                .ThenBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        if (withLinkDates)
        {
            // The primary group is not in groupDns, so ApplyLinkDates gives its row an empty date.
            var dates = TryReadMemberOfLinkDates(dn, groupDns);
            ApplyLinkDates(rows, dates, new HashSet<string>(groupDns, StringComparer.OrdinalIgnoreCase));
            LastRemovedLinkRecords = dates.AbsentFragments;
            LastLinkDatesWorthRetrying = dates.WorthRetryingAsOperator;
        }
        return rows;
    }

    /// <summary>A row not among the linked DNs (the primary group) gets no date.</summary>
    private static void ApplyLinkDates(List<AdObject> rows, AdLinkDates dates, HashSet<string> linkedDns)
    {
        foreach (var row in rows)
        {
            // Unavailable dates mark every row; a row outside linkedDns gets an empty cell; the
            // rest take Cell.
            if (!dates.Available)
                row.LinkAdded = "(unavailable)";
            else if (linkedDns != null && !linkedDns.Contains(row.Dn))
                row.LinkAdded = string.Empty;
            else
                row.LinkAdded = dates.Cell(row.Dn);
        }
    }

    private AdLinkDates TryReadMemberLinkDates(string groupDn)
    {
        try
        {
            return ReadMemberLinkDates(groupDn);
        }
        catch (DirectoryException)
        {
            // Failed() is Available with no dates, so every row gets an empty cell rather than
            // "(unavailable)".
            return AdLinkDates.Failed();
        }
    }

    private AdLinkDates TryReadMemberOfLinkDates(string accountDn, List<string> groupDns)
    {
        try
        {
            return ReadMemberOfLinkDates(accountDn, groupDns);
        }
        catch (DirectoryException)
        {
            return AdLinkDates.Failed();
        }
    }

    public PrimaryGroupRef GetPrimaryGroup(string dn)
        => PrimaryGroupOf(ReadEntry(dn, "objectSid", "primaryGroupID"));

    private PrimaryGroupRef PrimaryGroupOf(SearchResultEntry account)
    {
        if (account == null) return null;
        // rid is 0 when primaryGroupID is absent; GroupSid returns null when no group SID can be
        // formed.
        var rid = GetLong(account, "primaryGroupID");
        var sid = AdPrimaryGroup.GroupSid(GetSid(account), rid);
        if (sid == null) return null;
        return new PrimaryGroupRef { Rid = rid, Sid = sid, Group = FindBySid(sid) };
    }

    /// <summary>The object with the given SID: bound by &lt;SID=...&gt;,
    /// else searched for in this domain.</summary>
    private AdObject FindBySid(string sid)
    {
        // Null when the text is not a valid SID; then neither lookup runs.
        var hex = SidHex(sid);
        if (hex == null) return null;
        try
        {
            // The <SID=...> form binds the object directly by its SID. A
            // DirectoryOperationException falls through to the search.
            var resp = (SearchResponse)_conn.SendRequest(new SearchRequest("<SID=" + hex + ">", "(objectClass=*)", SearchScope.Base, ObjectAttrs));
            if (resp.Entries.Count > 0) return ToAdObject(resp.Entries[0], LockoutDuration);
        }
        catch (DirectoryOperationException)
        {
        }
        try
        {
            // The fallback searches this domain for objectSid, stopping at the first match.
            var found = PagedSearch(BaseDn, "(objectSid=" + FilterEscapeHex(hex) + ")", SearchScope.Subtree, ObjectAttrs, 1);
            return found.Count == 0 ? null : ToAdObject(found[0], LockoutDuration);
        }
        catch (DirectoryOperationException)
        {
            return null;
        }
    }

    private static string SidHex(string sid)
    {
        byte[] bytes;
        try
        {
            var parsed = new SecurityIdentifier(sid);
            bytes = new byte[parsed.BinaryLength];
            parsed.GetBinaryForm(bytes, 0);
        }
        catch (ArgumentException)
        {
            return null;
        }
        // Two lowercase hex digits per byte, in the SID's binary order.
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
            sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    private static string FilterEscapeHex(string hex)
    {
        var sb = new StringBuilder(hex.Length + hex.Length / 2);
        // For example, "0105" becomes "\01\05", which is the filter escape for those raw bytes; an
        // odd last character is dropped.
        for (var i = 0; i + 1 < hex.Length; i += 2)
            sb.Append('\\').Append(hex, i, 2);
        return sb.ToString();
    }

    private static string GetSid(SearchResultEntry e)
    {
        if (!e.Attributes.Contains("objectSid")) return string.Empty;
        var attr = e.Attributes["objectSid"];
        if (attr.Count == 0) return string.Empty;
        try
        {
            // The SID may arrive as bytes or as text. Text is parsed as "S-..." form, or
            // re-fetched as bytes; any parse failure gives an empty string.
            if (attr[0] is byte[] bytes)
                return new SecurityIdentifier(bytes, 0).Value;
            if (attr[0] is string text)
            {
                if (text.StartsWith("S-", StringComparison.OrdinalIgnoreCase))
                    return new SecurityIdentifier(text).Value;
                var values = attr.GetValues(typeof(byte[]));
                if (values.Length != 0 && values[0] is byte[] raw)
                    return new SecurityIdentifier(raw, 0).Value;
            }
        }
        catch (Exception)
        {
        }
        return string.Empty;
    }

    /// <summary>
    /// Ignores case; a null or empty DN never equals anything, not even another empty one.
    /// </summary>
    private static bool SameDn(string a, string b)
        => !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public List<AdObject> Search(string ldapFilter, int max = 500)
        => SearchCapped(ldapFilter, out _, max);

    public List<AdObject> SearchCapped(string ldapFilter, out bool truncated, int max = 500)
    {
        var filter = string.IsNullOrWhiteSpace(ldapFilter) ? "(objectClass=*)" : ldapFilter;
        // One extra entry is requested to detect overflow. With max 500, a 501st entry sets
        // truncated and only 500 are returned.
        var results = PagedSearch(BaseDn, filter, SearchScope.Subtree, ObjectAttrs, max + 1);
        truncated = results.Count > max;
        var lockoutDuration = LockoutDuration;
        // The cap keeps the first entries in directory order; sorting by name comes afterwards.
        return results.Take(max).Select(e => ToAdObject(e, lockoutDuration))
            .OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string BuildTypeFilter(string types)
    {
        // Types are split on commas and spaces and lowercased. An empty list gives the default
        // filter of people, groups, computers and containers.
        var wanted = (types ?? string.Empty).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim().ToLowerInvariant()).ToHashSet();
        if (wanted.Count == 0)
            return "(|(objectCategory=person)(objectCategory=group)(objectCategory=computer)" + ContainerClasses + ")";
        var parts = new List<string>();
        if (wanted.Contains("user")) parts.Add("(&(objectCategory=person)(objectClass=user))");
        if (wanted.Contains("group")) parts.Add("(objectCategory=group)");
        if (wanted.Contains("computer")) parts.Add("(objectCategory=computer)");
        if (wanted.Contains("ou") || wanted.Contains("container")) parts.Add("(|" + ContainerClasses + ")");
        // Only unknown types were asked for: a filter on a class that does not exist returns
        // nothing instead of everything.
        if (parts.Count == 0) return "(objectClass=nonexistent-synefen-type)";
        return parts.Count == 1 ? parts[0] : "(|" + string.Concat(parts) + ")";
    }

    private List<SearchResultEntry> PagedSearch(string baseDn, string filter, SearchScope scope, string[] attrs, int max = int.MaxValue)
    {
        var results = new List<SearchResultEntry>();
        var req = new SearchRequest(baseDn, filter, scope, attrs);
        // Pages hold at most 1000 entries, fewer when max is smaller. The control is non-critical,
        // so a server without paging still answers.
        var paging = new PageResultRequestControl(Math.Min(1000, max)) { IsCritical = false };
        req.Controls.Add(paging);
        // DomainScope keeps the server from returning referrals to other domains.
        req.Controls.Add(new SearchOptionsControl(SearchOption.DomainScope));
        while (true)
        {
            var resp = (SearchResponse)_conn.SendRequest(req);
            foreach (SearchResultEntry e in resp.Entries)
            {
                results.Add(e);
                // Stops as soon as max entries are collected, even in the middle of a page.
                if (results.Count >= max) return results;
            }
            var page = resp.Controls?.OfType<PageResultResponseControl>().FirstOrDefault();
            // An absent control or an empty cookie means the last page has been read.
            if (page == null || page.Cookie.Length == 0) break;
            paging.Cookie = page.Cookie;
        }
        return results;
    }

    private SearchResultEntry ReadEntry(string dn, params string[] attrs)
    {
        var req = new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, attrs);
        var resp = (SearchResponse)_conn.SendRequest(req);
        // Null when the search returns no entry.
        return resp.Entries.Count > 0 ? resp.Entries[0] : null;
    }

    /// <summary>A DN-valued attribute read to its end, range by range.</summary>
    private List<string> ReadDnValued(string dn, string attr)
    {
        var values = new List<string>();
        var name = attr;
        // The same range walk as RawValues, but values are read as strings and the walk is capped
        // at 1000 requests.
        for (var round = 0; round < 1000; round++)
        {
            var resp = (SearchResponse)_conn.SendRequest(new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, new[] { name }));
            if (resp.Entries.Count == 0) return values;
            var entry = resp.Entries[0];
            var actual = AdReadPolicy.ValuesName(entry.Attributes.AttributeNames.Cast<string>(), attr);
            if (actual == null) return values;
            values.AddRange(entry.Attributes[actual].GetValues(typeof(string)).Cast<string>());
            if (!AdReadPolicy.TryParseRange(actual, attr, out _, out var upper, out var last) || last) return values;
            name = attr + ";range=" + (upper + 1).ToString(CultureInfo.InvariantCulture) + "-*";
        }
        return values;
    }

    /// <summary>The values of an entry's attribute, read to the end when it came back ranged.</summary>
    private List<string> RangedValues(SearchResultEntry e, string dn, string attr)
    {
        var actual = AdReadPolicy.ValuesName(e.Attributes.AttributeNames.Cast<string>(), attr);
        if (actual == null) return new List<string>();
        // An unranged attribute comes from the entry as it is; a ranged one is re-read in full
        // from the first window.
        if (!AdReadPolicy.TryParseRange(actual, attr, out _, out _, out _))
            return GetStrings(e, actual);
        return ReadDnValued(dn, attr);
    }

    private List<AdObject> ResolveObjects(List<string> dns, out bool truncated)
    {
        var result = new List<AdObject>();
        // AdReadPolicy.WithinResolveBound caps how many DNs are resolved and reports whether any
        // were left out.
        foreach (var dn in AdReadPolicy.WithinResolveBound(dns, out truncated))
        {
            try
            {
                // One base read per DN; a DN without an entry is left out.
                var resp = (SearchResponse)_conn.SendRequest(new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, ObjectAttrs));
                if (resp.Entries.Count > 0)
                    result.Add(ToAdObject(resp.Entries[0], LockoutDuration));
            }
            catch (DirectoryOperationException)
            {
                // A DN that cannot be read still shows up, as an "Unknown" row named by its first
                // RDN.
                result.Add(new AdObject { Name = FirstRdn(dn), Type = "Unknown", Dn = dn });
            }
        }
        return result.OrderBy(o => o.Type, StringComparer.OrdinalIgnoreCase)
            .ThenBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The listing row of an entry: name, type, status, lock state and
    /// the attributes the list shows.
    /// </summary>
    private static AdObject ToAdObject(SearchResultEntry e, long lockoutDuration)
    {
        var type = ClassifyType(GetStrings(e, "objectClass"));
        var name = GetString(e, "name");
        // The name falls back from name to sAMAccountName to the DN's first RDN value.
        if (string.IsNullOrEmpty(name)) name = GetString(e, "sAMAccountName");
        if (string.IsNullOrEmpty(name)) name = FirstRdn(e.DistinguishedName);
        // Locked-out, not merely disabled: only user/computer objects
        // carry the lockout time, judged by the domain's lockoutDuration.
        var locked = (type == "User" || type == "Computer")
                     && AdLockout.IsLockedOut(GetLong(e, "lockoutTime"), lockoutDuration, DateTime.UtcNow);
        return new AdObject
        {
            Name = name,
            Type = type,
            Status = ComputeStatus(e, type, locked),
            Locked = locked,
            Description = GetString(e, "description"),
            Dn = e.DistinguishedName,
            LastLogon = FormatFileTime(GetString(e, "lastLogonTimestamp")) ?? string.Empty,
            Sam = GetString(e, "sAMAccountName"),
            Upn = GetString(e, "userPrincipalName"),
        };
    }

    /// <summary>The domain's DNS name from the DC= parts of the base DN.</summary>
    public string DomainDnsName
        => string.Join(".", BaseDn.Split(',')
            .Select(p => p.Trim())
            .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Substring(3)));

    private static string ClassifyType(IReadOnlyCollection<string> classes)
    {
        // Order matters: computers also carry the user class, so computer is tested before user.
        if (classes.Contains("computer", StringComparer.OrdinalIgnoreCase)) return "Computer";
        if (classes.Contains("group", StringComparer.OrdinalIgnoreCase)) return "Group";
        if (classes.Contains("organizationalUnit", StringComparer.OrdinalIgnoreCase)) return "OU";
        if (classes.Contains("user", StringComparer.OrdinalIgnoreCase)) return "User";
        if (classes.Contains("container", StringComparer.OrdinalIgnoreCase) ||
            classes.Contains("builtinDomain", StringComparer.OrdinalIgnoreCase)) return "Container";
        return "Object";
    }

    /// <summary>
    /// The working states, and nothing else: accounts are Disabled,
    /// Locked or Enabled, a group shows its scope, any other class has
    /// no status.
    /// </summary>
    private static string ComputeStatus(SearchResultEntry e, string type, bool locked)
    {
        switch (type)
        {
            case "User":
            case "Computer":
                // Disabled wins over locked; a group shows its scope, and every other type has no
                // status.
                if ((GetLong(e, "userAccountControl") & UF_ACCOUNTDISABLE) != 0)
                    return "Disabled";
                break;
            case "Group":
                return GroupScope(GetLong(e, "groupType"));
            default:
                return string.Empty;
        }
        return locked ? "Locked" : "Enabled";
    }

    /// <summary>
    /// Scope of a group, from its groupType bitmask. An unset mask is
    /// the empty string.
    /// </summary>
    private static string GroupScope(long groupType)
    {
        // Universal wins over the other bits. A non-zero mask without any scope bit reads as
        // "Group".
        if (groupType == 0) return string.Empty;
        const long Global = 0x00000002, DomainLocal = 0x00000004, Universal = 0x00000008;
        if ((groupType & Universal) != 0) return "Universal";
        if ((groupType & DomainLocal) != 0) return "DomainLocal";
        if ((groupType & Global) != 0) return "Global";
        return "Group";
    }

    private static string FormatFileTime(string raw) => AdReadPolicy.FormatFileTime(raw);

    /// <summary>Description of userAccountControl's bits an operator reads
    /// the account by; the raw value follows so it stays exact. Null on a
    /// value that is not a number.</summary>
    private static string DescribeUac(string raw)
    {
        // For example, "514" (0x202) gives "514 (disabled)", since 0x200 is not among the
        // described bits; a non-number gives null.
        if (!long.TryParse(raw, out var uac)) return null;
        var flags = new List<string>();
        const long AccountDisable = 0x2, LockedOut = 0x10, NoPasswordRequired = 0x20,
                   PasswordNeverExpires = 0x10000, PasswordExpired = 0x800000,
                   TrustedForDelegation = 0x80000, NotDelegated = 0x100000,
                   SmartcardRequired = 0x40000;
        if ((uac & AccountDisable) != 0) flags.Add("disabled");
        if ((uac & LockedOut) != 0) flags.Add("locked out");
        if ((uac & NoPasswordRequired) != 0) flags.Add("no password required");
        if ((uac & PasswordNeverExpires) != 0) flags.Add("password never expires");
        if ((uac & PasswordExpired) != 0) flags.Add("password expired");
        if ((uac & TrustedForDelegation) != 0) flags.Add("trusted for delegation");
        if ((uac & NotDelegated) != 0) flags.Add("not delegated");
        if ((uac & SmartcardRequired) != 0) flags.Add("smartcard required");
        return flags.Count == 0 ? uac.ToString() : $"{uac} ({string.Join(", ", flags)})";
    }

    private static string FormatAttribute(string name, DirectoryAttribute attr)
    {
        // Each special form falls through to the generic rendering when its conversion fails.
        if (name.Equals("objectSid", StringComparison.OrdinalIgnoreCase))
        {
            try { return new SecurityIdentifier((byte[])attr[0], 0).Value; } catch { }
        }
        if (name.Equals("objectGUID", StringComparison.OrdinalIgnoreCase))
        {
            try { return new Guid((byte[])attr[0]).ToString(); } catch { }
        }
        if (AdReadPolicy.IsFileTimeAttribute(name))
        {
            var date = FormatFileTime(attr[0] as string);
            if (date != null) return date;
        }
        if (name.Equals("userAccountControl", StringComparison.OrdinalIgnoreCase))
        {
            var uac = DescribeUac(attr[0] as string);
            if (uac != null) return uac;
        }
        if (name.Equals("groupType", StringComparison.OrdinalIgnoreCase) &&
            long.TryParse(attr[0] as string, out var groupType))
        {
            var scope = GroupScope(groupType);
            // The security bit decides between "Security" and "Distribution".
            var kind = (groupType & AdPrimaryGroup.GroupTypeSecurity) != 0 ? "Security" : "Distribution";
            return $"{groupType} ({scope}, {kind})";
        }
        try
        {
            // Values are joined as text; when any value will not convert, byte values are shown as
            // Base64 instead.
            return string.Join("; ", attr.GetValues(typeof(string)).Cast<string>());
        }
        catch
        {
            var parts = new List<string>();
            foreach (var value in attr)
                parts.Add(value is byte[] b ? Convert.ToBase64String(b) : value?.ToString() ?? string.Empty);
            return string.Join("; ", parts);
        }
    }

    private static string GetString(SearchResultEntry e, string attr)
    {
        if (!e.Attributes.Contains(attr) || e.Attributes[attr].Count == 0) return string.Empty;
        // The first value as stored text, or converted to text when it came back as bytes; empty
        // when the attribute is missing.
        return e.Attributes[attr][0] as string
               ?? e.Attributes[attr].GetValues(typeof(string)).Cast<string>().FirstOrDefault()
               ?? string.Empty;
    }

    private static List<string> GetStrings(SearchResultEntry e, string attr)
    {
        if (!e.Attributes.Contains(attr)) return new List<string>();
        return e.Attributes[attr].GetValues(typeof(string)).Cast<string>().ToList();
    }

    private static long GetLong(SearchResultEntry e, string attr)
        => long.TryParse(GetString(e, attr), out var v) ? v : 0;

    private static string FirstRdn(string dn)
    {
        // A value without '=' is returned as it is; an empty RDN value falls back to the whole DN.
        if (string.IsNullOrEmpty(dn)) return dn ?? string.Empty;
        if (dn.IndexOf('=') < 0) return dn;
        var value = AdDn.RdnValue(dn);
        return value.Length > 0 ? value : dn;
    }

    private long ReadLong(string dn, string attr)
    {
        var req = new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, new[] { attr });
        var resp = (SearchResponse)_conn.SendRequest(req);
        // Returns 0 for a missing object, a missing attribute or a non-numeric first value.
        if (resp.Entries.Count > 0 && resp.Entries[0].Attributes.Contains(attr) &&
            long.TryParse((string)resp.Entries[0].Attributes[attr][0], out var value))
            return value;
        return 0;
    }

    private List<string> ReadMulti(string dn, string attr)
    {
        var req = new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, new[] { attr });
        var resp = (SearchResponse)_conn.SendRequest(req);
        // Returns an empty list when the object or the attribute is missing; values are read as
        // strings.
        if (resp.Entries.Count <= 0 || !resp.Entries[0].Attributes.Contains(attr)) return new List<string>();
        return resp.Entries[0].Attributes[attr].GetValues(typeof(string)).Cast<string>().ToList();
    }

    /// <summary>Receives the notes on pre-checks and reads that could not run.</summary>
    internal Action<string> Note { get; set; }

    public void Dispose()
    {
        // The global-catalog connection and credential are released first, then the main
        // connection.
        DisposeNameChecks();
        _conn?.Dispose();
    }

    public sealed class AdAttrHistory
    {
        public bool Available { get; set; }
        public List<AdAttrHistoryRow> Rows { get; set; } = new();
    }

    public sealed class AdAttrHistoryRow
    {
        public string Attribute { get; set; } = string.Empty;
        public string Changed { get; set; } = string.Empty;
        public string ValueState { get; set; } = string.Empty;
        public string DomainController { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Group { get; set; } = string.Empty;
    }

    /// <summary>When each membership was added, by the linked DN.</summary>
    public sealed class AdLinkDates
    {
        public bool Available { get; set; }
        public bool Truncated { get; set; }

        /// <summary>The DNs whose answer is complete; null when every DN is.</summary>
        public HashSet<string> Covered { get; set; }
        public int AbsentFragments { get; set; }
        public bool WorthRetryingAsOperator { get; set; }
        public Dictionary<string, string> Added { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lookup order: a recorded date, then Covered (empty when covered, "(truncated)"
        /// otherwise), then Truncated when Covered is null.
        /// </summary>
        public string Cell(string dn)
        {
            if (!Available) return "(unavailable)";
            if (string.IsNullOrEmpty(dn)) return string.Empty;
            if (Added.TryGetValue(dn, out var added)) return added;
            if (Covered != null) return Covered.Contains(dn) ? string.Empty : "(truncated)";
            return Truncated ? "(truncated)" : string.Empty;
        }

        /// <summary>
        /// Unavailable shows "(unavailable)" in every cell; Failed is available but empty. Both
        /// suggest retrying with operator credentials.
        /// </summary>
        public static AdLinkDates Unavailable() => new() { Available = false, WorthRetryingAsOperator = true };

        public static AdLinkDates Failed() => new() { Available = true, WorthRetryingAsOperator = true };

        /// <summary>
        /// There are no links to ask about, so every cell is an empty, complete answer.
        /// </summary>
        public AdLinkDates WithNothingToAnswer()
        {
            Available = true;
            Truncated = false;
            Covered = null;
            return this;
        }
    }

    /// <summary>
    /// The outcome of one constructed-attribute read: whether it was present, the values gathered
    /// across ranges, and the plain attributes returned beside it.
    /// </summary>
    private sealed class ConstructedRead
    {
        public bool Present { get; set; }
        public bool Truncated { get; set; }
        public SearchResultEntry Entry { get; set; }
        public List<string> Values { get; } = new();
        public List<string> PlainNames { get; } = new();

        public string PlainValue(string name)
        {
            if (Entry == null || !Entry.Attributes.Contains(name)) return string.Empty;
            var attr = Entry.Attributes[name];
            return attr.Count != 0 ? AdHistoryPolicy.CleanValue(attr[0]) : string.Empty;
        }
    }

    private enum ProtectedScan
    {
        None = 0,
        Some = 1,
        TooMany = 2,
        Unreadable = 3,
    }
}
