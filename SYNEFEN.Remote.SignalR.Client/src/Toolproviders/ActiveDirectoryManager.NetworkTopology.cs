using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders;

/// <summary>
/// Sites and what replication is cut by: subnets, site links, the
/// connection objects and the inbound replication state. All
/// read-only, all over objects that are readable to an ordinary
/// domain user.
/// </summary>
public partial class ActiveDirectoryManager
{
    public List<SiteInfo> ListSites()
    {
        var result = new List<SiteInfo>();
        var config = ConfigurationDn;
        if (string.IsNullOrEmpty(config)) return result;

        // Subnets point at their site object, so the count is taken from
        // that pointer rather than from a second search per site.
        var bySite = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // A subnet with no site link is not counted toward any site.
        foreach (var sn in ListSubnets())
            if (sn.SiteDn.Length != 0)
                bySite[sn.SiteDn] = bySite.TryGetValue(sn.SiteDn, out var c) ? c + 1 : 1;

        // Servers are counted by the site they sit under.
        var serversBySite = CountServersPerSite(config);

        var results = PagedSearch("CN=Sites," + config, "(objectClass=site)", SearchScope.OneLevel,
            new[] { "cn", "description", "location", "whenChanged", "distinguishedName" });
        foreach (var e in results)
        {
            var dn = e.DistinguishedName;
            result.Add(new SiteInfo
            {
                Name = GetString(e, "cn"),
                Dn = dn,
                Description = GetString(e, "description"),
                Location = GetString(e, "location"),
                Servers = serversBySite.TryGetValue(dn, out var s) ? s : 0,
                Subnets = bySite.TryGetValue(dn, out var u) ? u : 0,
                Changed = FormatGeneralizedTime(GetString(e, "whenChanged")),
            });
        }
        return result.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// The servers housed in one site, from CN=Servers,&lt;site&gt;. A server
    /// that is a domain controller carries an nTDSDSA object under it;
    /// those are found once for the site so each row can say whether it
    /// is a DC. A site the caller cannot read comes back empty.
    /// </summary>
    public List<SiteServerInfo> ListSiteServers(string siteDn)
    {
        var result = new List<SiteServerInfo>();
        if (string.IsNullOrWhiteSpace(siteDn)) return result;

        List<SearchResultEntry> results;
        try
        {
            results = PagedSearch("CN=Servers," + siteDn, "(objectClass=server)",
                SearchScope.OneLevel,
                new[] { "cn", "dNSHostName", "serverReference", "distinguishedName" });
        }
        catch { return result; }

        var dcs = ControllerServerDns(siteDn);
        foreach (var e in results)
        {
            result.Add(new SiteServerInfo
            {
                Name = GetString(e, "cn"),
                Dn = e.DistinguishedName,
                DnsName = GetString(e, "dNSHostName"),
                SiteDn = siteDn,
                IsDomainController = dcs.Contains(e.DistinguishedName),
            });
        }
        return result.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>The distinguished names of the servers in this site that
    /// host a domain controller; empty when the site cannot be read.</summary>
    private HashSet<string> ControllerServerDns(string siteDn)
    {
        var dcs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Subtree scope reaches the NTDS settings objects that sit under each server.
            var dsas = PagedSearch("CN=Servers," + siteDn, "(objectClass=nTDSDSA)",
                SearchScope.Subtree, new[] { "distinguishedName" });
            foreach (var d in dsas)
            {
                var target = ServerDnOfNtdsSettings(d.DistinguishedName);
                if (target.Length > 0) dcs.Add(target);
            }
        }
        catch { }
        return dcs;
    }

    /// <summary>Servers housed per site, from the server objects under
    /// CN=Sites,&lt;config&gt;. One search rather than one per site.</summary>
    private Dictionary<string, int> CountServersPerSite(string configurationDn)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        List<SearchResultEntry> results;
        try
        {
            results = PagedSearch("CN=Sites," + configurationDn, "(objectClass=server)",
                SearchScope.Subtree, new[] { "distinguishedName" });
        }
        catch { return counts; }

        foreach (var e in results)
        {
            var site = SiteDnOfServer(e.DistinguishedName);
            if (site.Length == 0) continue;
            counts[site] = counts.TryGetValue(site, out var c) ? c + 1 : 1;
        }
        return counts;
    }

    /// <summary>A server object sits one level under its "Servers" container,
    /// which sits one level under its site - so the site is two RDNs up.</summary>
    internal static string SiteDnOfServer(string serverDn)
        => ParentOfDn(ParentOfDn(serverDn));

    /// <summary>A DC's nTDSDSA object is a child of the server it serves.</summary>
    internal static string ServerDnOfNtdsSettings(string ntdsDn) => ParentOfDn(ntdsDn);

    public List<SubnetInfo> ListSubnets()
    {
        var result = new List<SubnetInfo>();
        var config = ConfigurationDn;
        if (string.IsNullOrEmpty(config)) return result;

        List<SearchResultEntry> results;
        try
        {
            results = PagedSearch("CN=Subnets,CN=Sites," + config, "(objectClass=subnet)",
                SearchScope.OneLevel,
                new[] { "cn", "siteObject", "description", "location", "distinguishedName" });
        }
        catch { return result; }

        foreach (var e in results)
        {
            var siteDn = GetString(e, "siteObject");
            result.Add(new SubnetInfo
            {
                Prefix = GetString(e, "cn"),
                Dn = e.DistinguishedName,
                SiteDn = siteDn,
                SiteName = siteDn.Length > 0 ? FirstRdnValue(siteDn) : string.Empty,
                Description = GetString(e, "description"),
                Location = GetString(e, "location"),
            });
        }
        return result.OrderBy(s => s.Prefix, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public List<SiteLinkInfo> ListSiteLinks()
    {
        var result = new List<SiteLinkInfo>();
        var config = ConfigurationDn;
        if (string.IsNullOrEmpty(config)) return result;

        List<SearchResultEntry> results;
        try
        {
            results = PagedSearch("CN=Inter-Site Transports,CN=Sites," + config,
                "(objectClass=siteLink)", SearchScope.Subtree,
                new[] { "cn", "cost", "replInterval", "siteList", "options", "distinguishedName" });
        }
        catch { return result; }

        foreach (var e in results)
        {
            var sites = GetStrings(e, "siteList")
                .Select(FirstRdnValue)
                .Where(n => n.Length > 0)
                .ToList();
            result.Add(new SiteLinkInfo
            {
                Name = GetString(e, "cn"),
                Dn = e.DistinguishedName,
                Cost = (int)GetLong(e, "cost"),
                IntervalMinutes = (int)GetLong(e, "replInterval"),
                Transport = FirstRdnValue(ParentOfDn(e.DistinguishedName)),
                Sites = sites,
            });
        }
        return result.OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public List<SiteConnectionInfo> ListSiteConnections()
    {
        var result = new List<SiteConnectionInfo>();
        var config = ConfigurationDn;
        if (string.IsNullOrEmpty(config)) return result;

        // The connection objects under every DC's settings object in the
        // sites container.
        List<SearchResultEntry> results;
        try
        {
            results = PagedSearch("CN=Sites," + config, "(objectClass=nTDSConnection)",
                SearchScope.Subtree,
                new[] { "cn", "fromServer", "options", "enabledConnection", "distinguishedName" });
        }
        catch { return result; }

        foreach (var e in results)
        {
            // fromServer points at the partner's NTDS settings object, whose parent is the server;
            // its RDN is the partner's name.
            var from = GetString(e, "fromServer"); // the source DSA as a DN
            var options = (int)GetLong(e, "options");
            result.Add(new SiteConnectionInfo
            {
                Name = GetString(e, "cn"),
                Dn = e.DistinguishedName,
                FromServer = FirstRdnValue(ParentOfDn(from)),
                Generated = (options & 0x1) != 0,
                Enabled = !string.Equals(GetString(e, "enabledConnection"), "FALSE", StringComparison.OrdinalIgnoreCase),
            });
        }
        return result.OrderBy(c => c.FromServer, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    internal DirectoryResponse SendRaw(DirectoryRequest request) => _conn.SendRequest(request);

    /// <summary>The inbound replication partners of a naming context -
    /// the domain's own when none is given.</summary>
    public List<ReplNeighbor> ListReplNeighbors(string namingContext = null)
    {
        var nc = string.IsNullOrWhiteSpace(namingContext) ? BaseDn : namingContext.Trim();
        var result = new List<ReplNeighbor>();
        // Each value is one XML record per partner; a value that does not parse is skipped.
        foreach (var value in ReadMulti(nc, "msDS-NCReplInboundNeighbors"))
        {
            var map = ParseReplXml(value);
            if (map == null) continue;
            var source = El(map, "pszSourceDsaDN");
            result.Add(new ReplNeighbor
            {
                Partner = FirstRdnValue(ParentOfDn(source)),
                PartnerDn = source,
                Address = El(map, "pszSourceDsaAddress"),
                NamingContext = El(map, "pszNamingContext"),
                LastAttempt = El(map, "ftimeLastSyncAttempt"),
                LastSuccess = El(map, "ftimeLastSyncSuccess"),
                LastResult = ToInt(El(map, "dwLastSyncResult")),
                Failures = ToInt(El(map, "cNumConsecutiveSyncFailures")),
                SourceDsaGuid = El(map, "uuidSourceDsaObjGuid"),
            });
        }
        // Partners with the most consecutive failures first.
        return result.OrderByDescending(n => n.Failures)
            .ThenBy(n => n.Partner, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>The up-to-date cursors of a naming context - the
    /// domain's own when none is given.</summary>
    public List<ReplCursor> ListReplCursors(string namingContext = null)
    {
        var nc = string.IsNullOrWhiteSpace(namingContext) ? BaseDn : namingContext.Trim();
        var result = new List<ReplCursor>();
        foreach (var value in ReadMulti(nc, "msDS-NCReplCursors"))
        {
            var map = ParseReplXml(value);
            if (map == null) continue;
            var source = El(map, "pszSourceDsaDN");
            result.Add(new ReplCursor
            {
                Source = source.Length > 0 ? FirstRdnValue(ParentOfDn(source)) : El(map, "uuidSourceDsaInvocationID"),
                SourceDn = source,
                LastSuccess = El(map, "ftimeLastSyncSuccess"),
                Usn = El(map, "usnAttributeFilter"),
                InvocationId = El(map, "uuidSourceDsaInvocationID"),
                NamingContext = nc,
            });
        }
        return result.OrderBy(c => c.Source, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>The naming contexts a DC has a replication table for: the
    /// domain, the configuration, and the schema.</summary>
    public List<string> ReplicatedNamingContexts()
    {
        var result = new List<string> { BaseDn };
        var config = ConfigurationDn;
        if (!string.IsNullOrEmpty(config))
        {
            result.Add(config);
            result.Add("CN=Schema," + config);
        }
        return result;
    }

    /// <summary>
    /// A replication attribute value is an XML fragment with one
    /// element per field; the element names are read case-insensitively.
    /// Null on a value that does not parse.
    /// </summary>
    private static Dictionary<string, string> ParseReplXml(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        // Trailing NULs and whitespace are trimmed, since the XML parser rejects them.
        var text = xml.TrimEnd('\0', ' ', '\t', '\r', '\n');
        try
        {
            var doc = XDocument.Parse(text);
            var root = doc.Root;
            if (root == null) return null;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var element in root.Elements())
                map[element.Name.LocalName] = element.Value.Trim();
            return map;
        }
        catch (XmlException) { return null; }
    }

    private static string El(Dictionary<string, string> map, string name)
        => map.TryGetValue(name, out var v) ? v : string.Empty;

    private static int ToInt(string raw) => int.TryParse(raw, out var v) ? v : 0;

    /// <summary>The parent of a distinguished name by its first unescaped comma.</summary>
    private static string ParentOfDn(string dn)
    {
        if (string.IsNullOrEmpty(dn)) return string.Empty;
        var i = FirstUnescapedComma(dn);
        return i < 0 ? string.Empty : dn.Substring(i + 1);
    }
}
