using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.DnsServer
{
    /// <summary>
    /// The record types this tool supports, and how their data is checked.
    /// </summary>
    internal static class DnsRecordTypes
    {
        /// <summary>
        /// The record types this tool creates, replaces and removes: a whitelist of the
        /// address and name types plus MX and TXT.
        /// </summary>
        private static readonly Dictionary<string, TypeInfo> Types = new Dictionary<string, TypeInfo>(StringComparer.OrdinalIgnoreCase)
        {
            ["A"]     = new TypeInfo { WmiClass = "MicrosoftDNS_AType",     Payload = new[] { "IPAddress" },                Parse = d => new object[] { RequireIPv4(d) } },
            ["AAAA"]  = new TypeInfo { WmiClass = "MicrosoftDNS_AAAAType",  Payload = new[] { "IPv6Address" },              Parse = d => new object[] { RequireIPv6(d) } },
            ["CNAME"] = new TypeInfo { WmiClass = "MicrosoftDNS_CNAMEType", Payload = new[] { "PrimaryName" },               Parse = d => new object[] { RequireName(d, "target") } },
            ["PTR"]   = new TypeInfo { WmiClass = "MicrosoftDNS_PTRType",   Payload = new[] { "PTRDomainName" },             Parse = d => new object[] { RequireName(d, "host name") } },
            ["TXT"]   = new TypeInfo { WmiClass = "MicrosoftDNS_TXTType",   Payload = new[] { "DescriptiveText" },           Parse = d => new object[] { RequireText(d) } },
            ["MX"]    = new TypeInfo { WmiClass = "MicrosoftDNS_MXType",    Payload = new[] { "Preference", "MailExchange" }, Parse = ParseMx },
        };

        /// <summary>
        /// Keys come in dictionary order, not sorted.
        /// </summary>
        internal static IEnumerable<string> Supported => Types.Keys;

        /// <summary>
        /// A null or blank type is unsupported. Lookup ignores case, so "mx" is accepted.
        /// </summary>
        internal static bool IsSupported(string type) => !string.IsNullOrWhiteSpace(type) && Types.ContainsKey(type);

        /// <summary>
        /// Throws ArgumentException for an unsupported type.
        /// </summary>
        internal static string WmiClassFor(string type) => Info(type).WmiClass;

        /// <summary>
        /// The RecordData payload keyed by WMI property name.
        ///
        /// <paramref name="data"/> is validated here.
        /// </summary>
        internal static Dictionary<string, object> PayloadFor(string type, string data)
        {
            // The type is checked before the data, so an unknown type is reported ahead of bad
            // data.
            TypeInfo info = Info(type);
            // Null data becomes empty, so the parser reports its own error rather than a
            // NullReferenceException. Parsers throw ArgumentException on bad data.
            object[] values = info.Parse(data ?? string.Empty);
            Dictionary<string, object> payload = new Dictionary<string, object>(StringComparer.Ordinal);
            // Parse must return values in the same order as the Payload names. For MX that is
            // preference first, then mail server.
            for (int i = 0; i < info.Payload.Length; i++) payload[info.Payload[i]] = values[i];
            return payload;
        }

        /// <summary>
        /// The data field in canonical form, so a write can be checked against what a read returns.
        ///
        /// A single-property record is its one value; a multi-property record such as MX is its
        /// values joined by a space, e.g. "10 mail.example.com".
        /// </summary>
        internal static string Canonical(string type, string data)
        {
            Dictionary<string, object> payload = PayloadFor(type, data);
            TypeInfo info = Info(type);
            // Example: AAAA "2001:DB8::1" becomes "2001:db8::1" after the address round-trip.
            if (info.Payload.Length == 1)
                return payload.Values.First().ToString() ?? string.Empty;
            // Example: MX "010   mail.example.com." becomes "10 mail.example.com".
            return string.Join(" ", info.Payload.Select(k => payload[k].ToString()));
        }

        private static TypeInfo Info(string type)
        {
            // The refusal lists the supported types alphabetically, whatever the dictionary order.
            if (!IsSupported(type))
                throw new ArgumentException(
                    $"Record type '{type}' is not supported. This tool writes " +
                    $"{string.Join(", ", Types.Keys.OrderBy(k => k))}.");
            return Types[type];
        }

        private static object RequireIPv4(string d)
        {
            string value = (d ?? string.Empty).Trim();
            IPAddress address;
            // An IPv6 address is refused for A even when it parses, and the reverse holds for AAAA
            // below. A short or zero-padded form, which the parser reads as another address, is
            // refused: only the four plain decimal octets are taken.
            if (!IPAddress.TryParse(value, out address) || address.AddressFamily != AddressFamily.InterNetwork ||
                address.ToString() != value)
                throw new ArgumentException($"'{value}' is not an IPv4 address.");
            return address.ToString();
        }

        private static object RequireIPv6(string d)
        {
            string value = (d ?? string.Empty).Trim();
            IPAddress address;
            if (!IPAddress.TryParse(value, out address) || address.AddressFamily != AddressFamily.InterNetworkV6)
                throw new ArgumentException($"'{value}' is not an IPv6 address.");
            return address.ToString();
        }

        /// <summary>A host name in a DNS slot, stored without a trailing dot.</summary>
        private static object RequireName(string d, string what)
        {
            string value = (d ?? string.Empty).Trim();
            if (value.Length == 0) throw new ArgumentException($"The {what} is required.");
            if (value.Any(char.IsWhiteSpace))
                throw new ArgumentException($"The {what} '{value}' contains a space.");
            // The trailing dot is dropped so "mail.example.com." and "mail.example.com"
            // canonicalise alike.
            return value.TrimEnd('.');
        }

        private static object RequireText(string d)
        {
            // Text is not trimmed: spacing is kept as typed, and whitespace-only text is accepted.
            string value = d ?? string.Empty;
            if (value.Length == 0) throw new ArgumentException("The text is required.");
            return value;
        }

        /// <summary>
        /// "Preference MailServer", the two halves of an MX record.
        ///
        /// The number is required rather than defaulted.
        /// </summary>
        private static object[] ParseMx(string d)
        {
            string value = (d ?? string.Empty).Trim();
            // The value is already trimmed, so space is never 0. A result of -1 means no space at
            // all. Tabs do not count as separators.
            int space = value.IndexOf(' ');
            if (space <= 0) throw new ArgumentException("An MX record needs a preference and a mail server, e.g. \"10 mail.example.com\".");
            string preference = value.Substring(0, space).Trim();
            string name = value.Substring(space + 1).Trim();
            ushort number;
            // Invariant parsing into ushort rejects "-1", "70000" and non-digits.
            if (!ushort.TryParse(preference, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out number))
                throw new ArgumentException($"'{preference}' is not a valid MX preference (0-65535).");
            // The mail server goes through the same name rules as CNAME and PTR targets.
            return new object[] { number, RequireName(name, "mail server") };
        }

        private sealed class TypeInfo
        {
            internal string WmiClass = string.Empty;
            internal string[] Payload = Array.Empty<string>();
            internal Func<string, object[]> Parse = _ => Array.Empty<object>();
        }

        /// <summary>
        /// The fully qualified name an owner name means inside a zone, normalised.
        ///
        /// The operator types "www", "@" or the full name, and the zone is always applied, so
        /// "www" in zone "a.com" and "www" in zone "b.com" are never confused.
        /// </summary>
        internal static string OwnerNameFor(string zone, string relativeOrFqdn)
        {
            string zoneName = ReverseName.Normalise(zone);
            string name = ReverseName.Normalise(relativeOrFqdn);
            // An empty name or "@" means the zone apex.
            if (name.Length == 0 || name == "@") return zoneName;
            if (name.Equals(zoneName, StringComparison.OrdinalIgnoreCase)) return zoneName;
            if (name.EndsWith("." + zoneName, StringComparison.OrdinalIgnoreCase)) return name;
            return name + "." + zoneName;
        }
    }

    /// <summary>
    /// What a write is allowed to do: whether asking is sensible, independent of who asked.
    /// </summary>
    internal static class DnsWritePolicy
    {
        /// <summary>
        /// Why a create must not go through, or null when it may.
        ///
        /// A CNAME cannot share a name with any other record, and a name that already holds a
        /// CNAME cannot take another record beside it.
        /// </summary>
        internal static string RefuseCreate(
            string type, string ownerName, IReadOnlyList<DnsRecord> recordsAtName, bool duplicateExists)
        {
            // This check runs first, so creating a second CNAME at a name gets this message, not
            // the duplicate one.
            if (string.Equals(type, "CNAME", StringComparison.OrdinalIgnoreCase) && recordsAtName.Count > 0)
                return $"'{ownerName}' already has {Describe(recordsAtName)}. A CNAME has to be the only record at its name.";

            // The CNAME type is matched ignoring case.
            DnsRecord conflict = recordsAtName.FirstOrDefault(r =>
                string.Equals(r.Type, "CNAME", StringComparison.OrdinalIgnoreCase));
            if (conflict != null && !string.Equals(type, "CNAME", StringComparison.OrdinalIgnoreCase))
                return $"'{ownerName}' is a CNAME pointing at {conflict.Data}. No other record can share a name with a CNAME.";

            // Whether a duplicate exists is decided by the caller; no record data is compared
            // here.
            if (duplicateExists)
                return $"'{ownerName}' already has a {type} record with exactly this data.";

            return null;
        }

        /// <summary>
        /// Replacing a record needs the record still to be there, and replacing a dynamically
        /// registered one turns it into a static one, so that has to be confirmed.
        /// </summary>
        internal static string RefuseReplace(DnsRecord existing, string type, string ownerName, bool convertToStatic)
        {
            if (existing == null)
                return $"The {type} record for '{ownerName}' is not there any more, or its data has changed since you opened it. Refresh and try again.";

            // A static record is replaced without asking. A dynamic one needs convertToStatic.
            if (!existing.IsStatic && !convertToStatic)
                return $"'{ownerName}' was registered dynamically (last refreshed {DnsRecordView.FormatAgingTimestamp(existing.Timestamp)}). " +
                       "Changing it turns it into a static record that will never be scavenged. Confirm to continue.";

            return null;
        }

        /// <summary>
        /// Deleting the SOA record is refused outright. Deleting an NS record at the zone apex
        /// or a domain controller locator record needs confirmation; everything else is allowed.
        /// </summary>
        internal static string RefuseDelete(string type, string ownerName, string zone, bool confirmed)
        {
            // SOA is refused even when confirmed.
            if (string.Equals(type, "SOA", StringComparison.OrdinalIgnoreCase))
                return $"The SOA record is what makes '{zone}' a zone. It cannot be deleted here - " +
                       $"delete the zone itself in the DNS console if that is what you mean.";

            // The apex test compares names exactly, ignoring case only, so "example.com." does not
            // match zone "example.com".
            bool atApex = string.IsNullOrEmpty(ownerName)
                       || string.Equals(ownerName, zone, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(ownerName, "@", StringComparison.Ordinal);

            if (!confirmed && atApex && string.Equals(type, "NS", StringComparison.OrdinalIgnoreCase))
                return $"That NS record is one of the name servers '{zone}' is delegated to. If it is the " +
                       $"last one, the zone stops being reachable from the rest of DNS. Confirm to delete it anyway.";

            // The locator check applies to every record type, not only SRV.
            if (!confirmed && IsLocatorName(ownerName, zone))
                return $"'{ownerName}' is one of the records domain members use to find a domain controller. " +
                       $"Deleting it can stop logons, Kerberos and Group Policy for every machine in the domain " +
                       $"until the controller registers it again. Confirm to delete it anyway.";

            return null;
        }

        /// <summary>
        /// Whether a name, taken relative to its zone, has a label that is one of the
        /// domain controller locator branches.
        ///
        /// Labels are compared whole rather than by substring, so a host whose name merely
        /// contains one of the words is not caught.
        /// </summary>
        private static bool IsLocatorName(string ownerName, string zone)
        {
            if (string.IsNullOrEmpty(ownerName)) return false;
            string labelled = ownerName;
            // The zone is stripped only from a longer name, so an owner equal to the zone keeps
            // all its labels. Example: "_ldap._tcp.dc._msdcs.example.com" in "example.com" leaves
            // "_ldap._tcp.dc._msdcs" and is caught.
            if (!string.IsNullOrEmpty(zone) &&
                labelled.Length > zone.Length &&
                labelled.EndsWith("." + zone, StringComparison.OrdinalIgnoreCase))
                labelled = labelled.Substring(0, labelled.Length - zone.Length - 1);

            // Whole labels only: "my_tcp" or "_tcp2" is not caught.
            return labelled.Split('.').Any(label => LocatorBranches.Any(b =>
                string.Equals(label, b, StringComparison.OrdinalIgnoreCase)));
        }

        private static readonly string[] LocatorBranches = { "_msdcs", "_tcp", "_udp", "_sites", "DomainDnsZones", "ForestDnsZones" };

        /// <summary>The reverse zone <paramref name="reverseName"/> belongs in, preferring the most specific one held.</summary>
        internal static DnsZone ReverseZoneFor(IEnumerable<DnsZone> zones, string reverseName)
        {
            // The longest covering name is the most specific. "1.168.192.in-addr.arpa" wins over
            // "168.192.in-addr.arpa", and null is returned when none covers.
            return zones
                .Where(z => z.Reverse && ReverseName.ZoneCovers(z.Name, reverseName))
                .OrderByDescending(z => z.Name.Length)
                .FirstOrDefault();
        }

        private static string Describe(IReadOnlyList<DnsRecord> records)
        {
            // Types are listed once and sorted, but the plural counts records. Two A records and
            // one TXT give "A, TXT records".
            return string.Join(", ", records.Select(r => r.Type).Distinct()
                .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)) + (records.Count == 1 ? " record" : " records");
        }
    }
}
