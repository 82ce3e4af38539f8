/*
 * Turns Group Policy, site topology and replication records into grid rows of strings, one row per
 * record, to be shown under the matching column label list declared at the top. Each row builder
 * projects its input with LINQ into a new list of lists and passes string fields through
 * unchanged. Numbers are formatted with the invariant culture and booleans go through a shared
 * helper, so cell text does not depend on the server's locale. Small helpers collapse status
 * flags, naming contexts and intervals into short tokens, and the class holds no state besides the
 * column lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Shapes Group Policy Management (groupPolicy) data into its result-view rows.
    /// Pure presentation - no DirectoryServices.
    /// Column and row element order must stay in step, otherwise the grid columns drift from the cells.
    /// </summary>
    internal static class GroupPolicyView
    {
        // Column label sets, in the exact order the row builders emit them.
        internal static readonly List<string> GpoColumns = new()
        {
            "Name", "Status", "UserVersion", "ComputerVersion", "WmiFilter", "Changed", "Guid", "Dn"
        };
        /// <summary>
        /// A label's position here is its cell's position in the builder of the same name, so
        /// adding a field means editing both lists at the same index.
        /// </summary>
        internal static readonly List<string> LinkColumns = new() { "Order", "Name", "Enabled", "Enforced", "Container", "Guid" };
        internal static readonly List<string> AceColumns = new() { "Trustee", "Type", "Right", "Applies", "Inherited", "Sid" };
        internal static readonly List<string> SiteColumns = new() { "Name", "Servers", "Subnets", "Location", "Description", "Dn" };
        internal static readonly List<string> SiteServerColumns = new() { "Name", "DnsName", "DomainController", "Dn" };
        internal static readonly List<string> SubnetColumns = new() { "Prefix", "Site", "Location", "Description", "Dn" };
        internal static readonly List<string> SiteLinkColumns = new() { "Name", "Transport", "Cost", "Interval", "Sites", "Dn" };
        internal static readonly List<string> ConnectionColumns = new() { "FromServer", "Name", "Generated", "Enabled", "Dn" };
        /// <summary>
        /// Nine labels, because the neighbor row carries the naming context twice: shortened under
        /// Context and in full under ContextDn.
        /// </summary>
        internal static readonly List<string> ReplNeighborColumns = new() { "Partner", "Context", "LastSuccess", "LastAttempt", "Result", "Failures", "Address", "SourceId", "ContextDn" };
        internal static readonly List<string> ReplCursorColumns = new() { "Source", "Context", "LastSuccess", "Usn" };

        /// <summary>
        /// The two enabled flags collapse into one Status cell, and both version counters are
        /// printed as invariant integers.
        /// </summary>
        internal static List<List<string>> GpoRows(IEnumerable<GpoInfo> gpos) =>
            gpos.Select(g => new List<string>
            {
                g.Name,
                StatusToken(g.UserEnabled, g.ComputerEnabled),
                g.UserVersion.ToString(CultureInfo.InvariantCulture),
                g.ComputerVersion.ToString(CultureInfo.InvariantCulture),
                g.WmiFilter, g.Changed, g.Guid, g.Dn
            }).ToList();

        /// <summary>Both halves off means none.</summary>
        internal static string StatusToken(bool userEnabled, bool computerEnabled) =>
            userEnabled && computerEnabled ? "all"
            : !userEnabled && !computerEnabled ? "none"
            : userEnabled ? "user" : "computer";

        /// <summary>
        /// Order is printed as an invariant integer, and Enabled and Enforced become lowercase
        /// "true" or "false".
        /// </summary>
        internal static List<List<string>> LinkRows(IEnumerable<GpoLinkDetail> links) =>
            links.Select(l => new List<string>
            {
                l.Order.ToString(CultureInfo.InvariantCulture),
                l.Name, Bool(l.Enabled), Bool(l.Enforced), l.ContainerDn, l.Guid
            }).ToList();

        /// <summary>
        /// Allow is the only flag that is not a true/false cell: true shows as "allow" and false as
        /// "deny".
        /// </summary>
        internal static List<List<string>> AceRows(IEnumerable<GpoAce> aces) =>
            aces.Select(a => new List<string>
            {
                a.Trustee, a.Allow ? "allow" : "deny", a.Right,
                Bool(a.AppliesGroupPolicy), Bool(a.Inherited), a.Sid
            }).ToList();

        /// <summary>
        /// Servers and Subnets are counts, printed as invariant integers rather than listed.
        /// </summary>
        internal static List<List<string>> SiteRows(IEnumerable<SiteInfo> sites) =>
            sites.Select(s => new List<string>
            {
                s.Name,
                s.Servers.ToString(CultureInfo.InvariantCulture),
                s.Subnets.ToString(CultureInfo.InvariantCulture),
                s.Location, s.Description, s.Dn
            }).ToList();

        internal static List<List<string>> SiteServerRows(IEnumerable<SiteServerInfo> servers) =>
            servers.Select(s => new List<string>
            {
                s.Name, s.DnsName, Bool(s.IsDomainController), s.Dn
            }).ToList();

        internal static List<List<string>> SubnetRows(IEnumerable<SubnetInfo> subnets) =>
            subnets.Select(n => new List<string>
            {
                n.Prefix, n.SiteName, n.Location, n.Description, n.Dn
            }).ToList();

        /// <summary>
        /// The site names are joined with ", ", so an empty list gives an empty cell, and the
        /// interval goes through FormatInterval, for example 180 minutes shows as "3h".
        /// </summary>
        internal static List<List<string>> SiteLinkRows(IEnumerable<SiteLinkInfo> links) =>
            links.Select(l => new List<string>
            {
                l.Name, l.Transport,
                l.Cost.ToString(CultureInfo.InvariantCulture),
                FormatInterval(l.IntervalMinutes),
                string.Join(", ", l.Sites), l.Dn
            }).ToList();

        internal static List<List<string>> ConnectionRows(
            IEnumerable<SiteConnectionInfo> conns) =>
            conns.Select(c => new List<string>
            {
                c.FromServer, c.Name, Bool(c.Generated), Bool(c.Enabled), c.Dn
            }).ToList();

        /// <summary>
        /// A LastResult of zero reads "ok" and any other code is printed as its number, for example
        /// 8524 stays "8524".
        /// </summary>
        internal static List<List<string>> ReplNeighborRows(IEnumerable<ReplNeighbor> rows) =>
            rows.Select(n => new List<string>
            {
                n.Partner, ShortContext(n.NamingContext),
                n.LastSuccess, n.LastAttempt,
                n.LastResult == 0 ? "ok" : n.LastResult.ToString(CultureInfo.InvariantCulture),
                n.Failures.ToString(CultureInfo.InvariantCulture),
                n.Address, n.SourceDsaGuid, n.NamingContext
            }).ToList();

        /// <summary>
        /// Usn and LastSuccess are already strings and pass through unchanged, and only the context
        /// is shortened.
        /// </summary>
        internal static List<List<string>> ReplCursorRows(IEnumerable<ReplCursor> rows) =>
            rows.Select(c => new List<string>
            {
                c.Source, ShortContext(c.NamingContext), c.LastSuccess, c.Usn
            }).ToList();

        /// <summary>Which partition a naming-context distinguished name names.</summary>
        internal static string ShortContext(string dn)
        {
            // A null, empty or whitespace-only name gives an empty cell instead of a guess.
            if (string.IsNullOrWhiteSpace(dn)) return string.Empty;
            if (dn.StartsWith("CN=Schema,", StringComparison.OrdinalIgnoreCase)) return "schema";
            if (dn.StartsWith("CN=Configuration,", StringComparison.OrdinalIgnoreCase)) return "configuration";
            // Any name without the schema or configuration prefix is reported as "domain",
            // whatever partition it actually names.
            return "domain";
        }

        /// <summary>Minutes, then whole hours, then whole days.</summary>
        internal static string FormatInterval(int minutes)
        {
            // Zero or negative minutes give an empty cell.
            if (minutes <= 0) return string.Empty;
            // Minutes that are not whole hours stay in minutes, for example 90 gives "90m".
            if (minutes % 60 != 0) return minutes + "m";
            int hours = minutes / 60;
            // Whole hours switch to days only at an exact multiple of 24: 2160 minutes is 36 hours
            // and shows "36h", while 10080 minutes is 168 hours and shows "7d".
            return hours % 24 != 0 || hours < 24 ? hours + "h" : hours / 24 + "d";
        }

        /// <summary>
        /// Spelled out in lowercase because bool.ToString would give "True" and "False".
        /// </summary>
        private static string Bool(bool value) => value ? "true" : "false";
    }
}
