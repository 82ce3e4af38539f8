using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders;

/// <summary>
/// Reading group policy objects (GPOs) living under
/// CN=Policies,CN=System,&lt;domain&gt;, and the gPLink attribute that links
/// them to containers. What applies where is read from the server as
/// it is - the link attributes, the GPO's own switches and its WMI
/// filter.
/// </summary>
public partial class ActiveDirectoryManager
{
    private static readonly string[] GpoAttrs =
    {
        "cn", "displayName", "versionNumber", "flags", "gPCFileSysPath",
        "gPCFunctionalityVersion", "gPCWQLFilter", "whenCreated", "whenChanged",
        "distinguishedName",
    };

    // GPO display names by {GUID}, when they were read, and how often the map was invalidated.
    private Dictionary<string, string> _gpoNames;
    private DateTime _gpoNamesReadUtc;
    private int _gpoNamesGeneration;

    private static readonly Dictionary<string, string> UniversalSids = new(StringComparer.OrdinalIgnoreCase)
    {
        ["S-1-0-0"] = "NULL",
        ["S-1-1-0"] = "Everyone",
        ["S-1-2-0"] = "LOCAL",
        ["S-1-3-0"] = "CREATOR OWNER",
        ["S-1-3-1"] = "CREATOR GROUP",
        ["S-1-5-2"] = "NETWORK",
        ["S-1-5-4"] = "INTERACTIVE",
        ["S-1-5-6"] = "SERVICE",
        ["S-1-5-7"] = "ANONYMOUS LOGON",
        ["S-1-5-9"] = "ENTERPRISE DOMAIN CONTROLLERS",
        ["S-1-5-10"] = "SELF",
        ["S-1-5-11"] = "Authenticated Users",
        ["S-1-5-12"] = "RESTRICTED",
        ["S-1-5-13"] = "TERMINAL SERVER USER",
        ["S-1-5-15"] = "This Organization",
        ["S-1-5-17"] = "IUSR",
        ["S-1-5-18"] = "SYSTEM",
        ["S-1-5-19"] = "LOCAL SERVICE",
        ["S-1-5-20"] = "NETWORK SERVICE",
        ["S-1-5-32-544"] = "Administrators",
        ["S-1-5-32-545"] = "Users",
        ["S-1-5-32-546"] = "Guests",
        ["S-1-5-32-548"] = "Account Operators",
        ["S-1-5-32-549"] = "Server Operators",
        ["S-1-5-32-550"] = "Print Operators",
        ["S-1-5-32-551"] = "Backup Operators",
        ["S-1-5-32-554"] = "Pre-Windows 2000 Compatible Access",
        ["S-1-5-32-560"] = "Windows Authorization Access Group",
    };

    /// <summary>
    /// The GPO links that reach an object: its own gPLink and that of
    /// every container above it up to the domain root.
    /// </summary>
    public List<GpoLink> GetGpoLinks(string dn)
    {
        var names = LoadGpoDisplayNames();
        var links = new List<GpoLink>();
        foreach (var container in AncestorChain(dn))
        {
            // Each container costs one read; a container without gPLink adds nothing.
            var gpLink = ReadSingleValue(container, "gPLink");
            if (string.IsNullOrWhiteSpace(gpLink)) continue;
            foreach (var (linkDn, opts) in ParseGpLink(gpLink))
            {
                var guid = FirstRdnValue(linkDn);
                links.Add(new GpoLink
                {
                    Name = names.TryGetValue(guid, out var n) && !string.IsNullOrEmpty(n) ? n : guid,
                    Enabled = (opts & 0x1) == 0,
                    Enforced = (opts & 0x2) != 0,
                    Scope = string.Equals(container, dn, StringComparison.OrdinalIgnoreCase) ? "This object" : FirstRdnPair(container),
                    Guid = guid,
                    Dn = linkDn,
                });
            }
        }
        return links;
    }

    /// <summary>The object and each container above it, stopping at the domain root.</summary>
    private static IEnumerable<string> AncestorChain(string dn)
    {
        var current = dn;
        while (!string.IsNullOrEmpty(current))
        {
            yield return current;
            // Once only DC= parts are left, the domain root has been reached and the walk stops
            // there.
            if (current.Split(',').All(p => p.TrimStart().StartsWith("DC=", StringComparison.OrdinalIgnoreCase)))
                yield break;
            // The split is on the first unescaped comma, so an escaped comma inside an RDN does
            // not cut the name.
            var comma = FirstUnescapedComma(current);
            if (comma < 0) yield break;
            current = current.Substring(comma + 1);
        }
    }

    private static int FirstUnescapedComma(string dn) => AdDn.FirstUnescapedComma(dn);

    /// <summary>Counts the invalidations of the GPO name map.</summary>
    public int GpoNamesGeneration => Volatile.Read(ref _gpoNamesGeneration);

    /// <summary>
    /// Bumping the generation lets holders of the old map see that it is stale.
    /// </summary>
    public void InvalidateGpoNames()
    {
        _gpoNames = null;
        Interlocked.Increment(ref _gpoNamesGeneration);
    }

    /// <summary>
    /// Drops the cache without bumping the generation.
    /// </summary>
    public void ForgetGpoNames()
    {
        _gpoNames = null;
    }

    /// <summary>GPO display names by {GUID}, kept for ShortReadCacheTtl.
    /// A failed read returns what it got and is not kept.</summary>
    private Dictionary<string, string> LoadGpoDisplayNames()
    {
        var cached = _gpoNames;
        // The map is shared by reference, not copied.
        if (cached != null && DateTime.UtcNow - _gpoNamesReadUtc < ShortReadCacheTtl) return cached;
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var e in PagedSearch("CN=Policies,CN=System," + BaseDn, "(objectClass=groupPolicyContainer)",
                         SearchScope.OneLevel, new[] { "cn", "displayName" }))
            {
                var cn = GetString(e, "cn");
                if (!string.IsNullOrEmpty(cn))
                    names[cn] = GetString(e, "displayName");
            }
            // Reached only when the whole search succeeded; a partial map from a failed read is
            // returned but never cached.
            RememberGpoNames(names);
        }
        catch
        {
        }
        return names;
    }

    private void RememberGpoNames(Dictionary<string, string> map)
    {
        _gpoNamesReadUtc = DateTime.UtcNow;
        _gpoNames = map;
    }

    private string ReadSingleValue(string dn, string attr)
    {
        var req = new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, new[] { attr });
        var resp = (SearchResponse)_conn.SendRequest(req);
        return resp.Entries.Count > 0 ? GetString(resp.Entries[0], attr) : string.Empty;
    }

    /// <summary>The first value of each attribute asked for, as text;
    /// empty when the object is not found.</summary>
    private Dictionary<string, string> ReadValues(string dn, params string[] attrs)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var req = new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, attrs);
        var resp = (SearchResponse)_conn.SendRequest(req);
        if (resp.Entries.Count == 0) return values;
        foreach (var attr in attrs)
            values[attr] = GetString(resp.Entries[0], attr);
        return values;
    }

    private static string FirstRdnValue(string dn) => AdDn.RdnValueEscaped(dn);

    /// <summary>
    /// Every GPO in the domain. One flat search over the Policies
    /// container gives the version numbers, switches, filter and dates.
    /// </summary>
    public List<GpoInfo> ListGpos()
    {
        var policies = "CN=Policies,CN=System," + BaseDn;
        var results = PagedSearch(policies, "(objectClass=groupPolicyContainer)",
            SearchScope.OneLevel, GpoAttrs);
        // Caching this full listing saves LoadGpoDisplayNames a second search.
        var list = results.Select(ToGpo).ToList();
        // The GUID-keyed names this read resolved are kept for the gPLink
        // lookups instead of being read again.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in list)
            names[g.Guid] = g.Name;
        RememberGpoNames(names);
        return list.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>The GPO whose {GUID} is given, or null.</summary>
    public GpoInfo GetGpo(string guid)
    {
        var g = NormaliseGuid(guid);
        if (g.Length == 0) return null;
        // The GUID is escaped because it comes from the caller; at most one entry is asked for.
        var results = PagedSearch("CN=Policies,CN=System," + BaseDn,
            "(&(objectClass=groupPolicyContainer)(cn=" + EscapeFilter(g) + "))",
            SearchScope.OneLevel, GpoAttrs, 1);
        return results.Count > 0 ? ToGpo(results[0]) : null;
    }

    private static GpoInfo ToGpo(SearchResultEntry e)
    {
        // versionNumber is a single 32-bit count: the high half belongs
        // to the user version, the low half to the computer version.
        var versionNumber = GetLong(e, "versionNumber");
        // flags bit 1 disables the user settings and bit 2 the computer settings.
        var flags = (int)GetLong(e, "flags");
        var cn = GetString(e, "cn");
        return new GpoInfo
        {
            Guid = cn,
            Name = GetString(e, "displayName") is { Length: > 0 } n ? n : cn,
            Dn = e.DistinguishedName,
            UserVersion = (int)((versionNumber >> 16) & 0xFFFF),
            ComputerVersion = (int)(versionNumber & 0xFFFF),
            ComputerEnabled = (flags & 0x2) == 0,
            UserEnabled = (flags & 0x1) == 0,
            WmiFilter = ShortWmiFilter(GetString(e, "gPCWQLFilter")),
            SysvolPath = GetString(e, "gPCFileSysPath"),
            Created = FormatGeneralizedTime(GetString(e, "whenCreated")),
            Changed = FormatGeneralizedTime(GetString(e, "whenChanged")),
        };
    }

    /// <summary>
    /// A gPCWQLFilter value is "[domain;GUID;0]" - the GUID is the part
    /// an operator recognises. Shown as the GUID alone; a value without
    /// one is shown as it is.
    /// </summary>
    private static string ShortWmiFilter(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        // A 36-character run of hex digits and dashes in braces is taken as the GUID.
        var m = Regex.Match(raw, @"\{[0-9A-Fa-f\-]{36}\}");
        return m.Success ? m.Value : raw;
    }

    /// <summary>AD GeneralizedTime (yyyyMMddHHmmss.0Z) to UTC text.</summary>
    private static string FormatGeneralizedTime(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw.Length < 14) return string.Empty;
        // Only the first 14 digits are read; the ".0Z" tail is ignored and the time is taken as
        // UTC.
        if (!DateTime.TryParseExact(raw[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
            return string.Empty;
        return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
    }

    /// <summary>
    /// The policies one container links, with its Block Inheritance
    /// switch. The domain root when no container is given.
    /// </summary>
    public GpoLinkSet GetContainerLinks(string dn)
    {
        var target = string.IsNullOrWhiteSpace(dn) ? BaseDn : dn.Trim();
        var values = ReadValues(target, "gPLink", "gPOptions");
        values.TryGetValue("gPLink", out var gpLink);
        values.TryGetValue("gPOptions", out var gpOptions);
        return BuildLinkSet(target, gpLink, gpOptions, LoadGpoDisplayNames());
    }

    /// <summary>The gPLink composition, from read values alone. gPOptions
    /// "1" is the container's own Block Policy inheritance.</summary>
    internal static GpoLinkSet BuildLinkSet(string containerDn, string gpLink, string gpOptions,
        Dictionary<string, string> names)
    {
        var parsed = ParseGpLink(gpLink ?? string.Empty);
        // Only the exact text "1" means block inheritance; any other value reads as not blocked.
        var set = new GpoLinkSet { Dn = containerDn, BlockInheritance = (gpOptions ?? string.Empty).Trim() == "1",
            Links = new List<GpoLinkDetail>() };
        // Order as the console shows it starts at the link count and
        // counts down, so the FIRST link read carries the highest number.
        for (var i = 0; i < parsed.Count; i++)
        {
            var (linkDn, opts) = parsed[i];
            var guid = FirstRdnValue(linkDn);
            set.Links.Add(new GpoLinkDetail
            {
                Order = parsed.Count - i,
                Guid = guid,
                Name = names.TryGetValue(guid, out var n) && !string.IsNullOrEmpty(n) ? n : guid,
                GpoDn = linkDn,
                ContainerDn = containerDn,
                Enabled = (opts & 0x1) == 0,
                Enforced = (opts & 0x2) != 0,
            });
        }
        // Lowest number first, as the console lists them.
        set.Links = set.Links.OrderBy(l => l.Order).ToList();
        return set;
    }

    /// <summary>
    /// Every container that links a GPO, by searching gPLink once rather
    /// than walking the tree. Needed because the links live on the
    /// containers they are applied to.
    ///
    /// Sites linking a GPO live in the configuration naming context
    /// rather than the domain, so both are searched.
    /// </summary>
    public List<GpoLinkDetail> FindLinksOf(string guid)
    {
        var target = NormaliseGuid(guid);
        var found = new List<GpoLinkDetail>();
        if (target.Length == 0) return found;

        // gPLink holds the GUID inside an LDAP URL, so a substring filter
        // on the GUID is enough and the server does the narrowing.
        var filter = "(gPLink=*" + EscapeFilter(target) + "*)";
        var bases = new List<string> { BaseDn };
        var config = ConfigurationDn;
        if (!string.IsNullOrEmpty(config))
            bases.Add("CN=Sites," + config);

        var names = LoadGpoDisplayNames();
        foreach (var baseDn in bases)
        {
            List<SearchResultEntry> results;
            try
            {
                results = PagedSearch(baseDn, filter, SearchScope.Subtree,
                    new[] { "distinguishedName", "gPLink", "gPOptions" });
            }
            catch
            {
                // The configuration partition can be unreadable; the
                // domain's own links are still worth returning.
                continue;
            }

            foreach (var e in results)
            {
                var set = BuildLinkSet(e.DistinguishedName, GetString(e, "gPLink"), GetString(e, "gPOptions"), names);
                foreach (var d in set.Links)
                    if (string.Equals(d.Guid, target, StringComparison.OrdinalIgnoreCase))
                        found.Add(d);
            }
        }
        return found;
    }

    /// <summary>
    /// Break a gPLink value into (link DN, option flags) pairs, in the
    /// order they appear. Anything that does not fit the shape is
    /// dropped rather than half-read.
    /// </summary>
    private static List<(string Dn, int Options)> ParseGpLink(string gplink)
    {
        var links = new List<(string, int)>();
        if (string.IsNullOrWhiteSpace(gplink)) return links;
        foreach (Match m in Regex.Matches(gplink, @"\[LDAP://([^;\]]+);(\d+)\]", RegexOptions.IgnoreCase))
        {
            var dn = m.Groups[1].Value.Trim();
            var opts = int.TryParse(m.Groups[2].Value, out var v) ? v : 0;
            links.Add((dn, opts));
        }
        return links;
    }

    private static string NormaliseGuid(string guid)
    {
        var g = (guid ?? string.Empty).Trim();
        if (g.Length == 0) return string.Empty;
        // Braces are added only where missing; for example "abc" becomes "{abc}".
        if (!g.StartsWith("{", StringComparison.Ordinal)) g = "{" + g;
        if (!g.EndsWith("}", StringComparison.Ordinal)) g = g + "}";
        return g;
    }

    /// <summary>LDAP filter escaping for a value spliced into one -
    /// the wildcard has to be escaped as well.</summary>
    private static string EscapeFilter(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            switch (c)
            {
                case '*': sb.Append("\\2a"); break;
                case '(': sb.Append("\\28"); break;
                case ')': sb.Append("\\29"); break;
                case '\\': sb.Append("\\5c"); break;
                case '\0': sb.Append("\\00"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// The allow and deny entries of a GPO's security descriptor, with
    /// their trustees resolved and whether each grants the "Apply Group
    /// Policy" right. Denies come first.
    /// </summary>
    public List<GpoAce> GetGpoSecurity(string dn)
    {
        var acl = new List<GpoAce>();
        var sd = ReadDacl(dn);
        // With no DACL nothing is listed, so an empty list does not mean "no access".
        if (sd.DiscretionaryAcl == null) return acl;

        // The qualifying ACEs first; the trustees are resolved afterwards
        // in one batch.
        var rows = new List<(QualifiedAce Ace, Guid? ObjectType, bool Allow)>();
        var sids = new List<SecurityIdentifier>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ace in sd.DiscretionaryAcl)
        {
            if (ace is not QualifiedAce q) continue;
            bool deny = q.AceType is AceType.AccessDenied or AceType.AccessDeniedObject;
            bool allow = q.AceType is AceType.AccessAllowed or AceType.AccessAllowedObject;
            if (!deny && !allow) continue;
            Guid? type = null;
            // An object type is set only when the ACE flags say one is present.
            if (q is ObjectAce oa && (oa.ObjectAceFlags & ObjectAceFlags.ObjectAceTypePresent) != 0)
                type = oa.ObjectAceType;
            rows.Add((q, type, allow));
            // Each SID is resolved once, whatever the number of ACEs it holds.
            if (seen.Add(q.SecurityIdentifier.Value))
                sids.Add(q.SecurityIdentifier);
        }

        var names = ResolveTrustees(sids);
        foreach (var row in rows)
        {
            var q = row.Ace;
            var type = row.ObjectType;
            var allow = row.Allow;
            var sid = q.SecurityIdentifier.Value;
            var right = DescribeRight(q.AccessMask, type);
            acl.Add(new GpoAce
            {
                Trustee = names.TryGetValue(sid, out var resolved) ? resolved : sid,
                Sid = sid,
                Allow = allow,
                Right = right,
                AppliesGroupPolicy = (!type.HasValue || type.Value == ApplyGroupPolicyRight) && (q.AccessMask & RightControlAccessGp) != 0,
                Inherited = (q.AceFlags & AceFlags.Inherited) != 0,
            });
        }
        // Deny rows sort first, because !Allow is true for them; then they sort by trustee name.
        return acl.OrderByDescending(r => !r.Allow).ThenBy(r => r.Trustee,
            StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // The extended right a GPO is applied by, and the directory access
    // rights its DACL is written with.
    private static readonly Guid ApplyGroupPolicyRight = new("edacfd8f-ffb3-11d1-b41d-00a0c968f939");
    private const int RightControlAccessGp = 0x00000100;
    private const int GpRightCreateChild = 0x00000001;
    private const int GpRightDeleteChild = 0x00000002;
    private const int GpRightListContents = 0x00000004;
    private const int GpRightReadProperty = 0x00000010;
    private const int GpRightWriteProperty = 0x00000020;
    private const int GpRightDelete = 0x00010000;
    private const int GpRightReadControl = 0x00020000;
    private const int GpRightWriteDacl = 0x00040000;
    private const int GpRightWriteOwner = 0x00080000;
    private const int WriteBits = GpRightWriteProperty | GpRightWriteDacl | GpRightWriteOwner
                                  | GpRightDelete | GpRightDeleteChild | GpRightCreateChild;
    private const int ReadBits = GpRightReadProperty | GpRightReadControl | GpRightListContents;
    private const int FullControlMask = 0x000F01FF;

    private static string DescribeRight(int mask, Guid? objectType)
    {
        // Checked first, so an Apply ACE never falls to the generic mask descriptions.
        if (objectType is { } t && t == ApplyGroupPolicyRight) return "Apply group policy";
        if (objectType != null && (mask & RightControlAccessGp) != 0)
            return "Extended right";
        // Every bit of the full mask must be set; a partial write grant reads as "Edit settings".
        if ((mask & FullControlMask) == FullControlMask) return "Full control";
        if ((mask & WriteBits) != 0) return "Edit settings";
        if ((mask & ReadBits) != 0) return "Read";
        return "0x" + mask.ToString("X", CultureInfo.InvariantCulture);
    }

    public string ResolveTrustee(SecurityIdentifier sid)
        => ResolveTrustees(new List<SecurityIdentifier> { sid }).TryGetValue(sid.Value, out var name) ? name : sid.Value;

    /// <summary>
    /// Names for SIDs: well-known ones from the table, the rest by
    /// searching the domain in batches. A SID nothing names stays as it is.
    /// </summary>
    public Dictionary<string, string> ResolveTrustees(IReadOnlyList<SecurityIdentifier> sids)
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var unresolved = new List<SecurityIdentifier>();
        foreach (var sid in sids)
        {
            if (names.ContainsKey(sid.Value)) continue;
            if (UniversalSids.TryGetValue(sid.Value, out var wellKnown))
            {
                names[sid.Value] = wellKnown;
            }
            else
            {
                // The SID text is set as a fallback, so a SID that is not found keeps its string
                // form.
                names[sid.Value] = sid.Value;
                unresolved.Add(sid);
            }
        }
        // Up to 40 SIDs are ORed into one filter to keep the number of searches low.
        const int batchSize = 40;
        for (var i = 0; i < unresolved.Count; i += batchSize)
        {
            var batch = unresolved.Skip(i).Take(batchSize).ToList();
            var filter = new StringBuilder("(|");
            foreach (var sid in batch)
                filter.Append("(objectSid=").Append(EscapeSidForFilter(sid)).Append(')');
            filter.Append(')');
            try
            {
                foreach (var e in PagedSearch(BaseDn, filter.ToString(), SearchScope.Subtree,
                             new[] { "objectSid", "sAMAccountName", "displayName", "cn" }, batch.Count))
                {
                    var value = SidValueOf(e);
                    if (value.Length == 0) continue;
                    var name = GetString(e, "sAMAccountName");
                    if (name.Length == 0) name = GetString(e, "displayName");
                    if (name.Length == 0) name = GetString(e, "cn");
                    if (name.Length > 0) names[value] = name;
                }
            }
            catch
            {
            }
        }
        return names;
    }

    private static string SidValueOf(SearchResultEntry e)
    {
        if (!e.Attributes.Contains("objectSid")) return string.Empty;
        try
        {
            var values = e.Attributes["objectSid"].GetValues(typeof(byte[]));
            if (values.Length == 0 || values[0] is not byte[] bytes || bytes.Length == 0) return string.Empty;
            return new SecurityIdentifier(bytes, 0).Value;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string EscapeSidForFilter(SecurityIdentifier sid)
    {
        var bytes = new byte[sid.BinaryLength];
        sid.GetBinaryForm(bytes, 0);
        var sb = new StringBuilder(bytes.Length * 3);
        foreach (var b in bytes)
            sb.Append('\\').Append(b.ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }
}
