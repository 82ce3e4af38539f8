using System;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.DnsServer
{
    /// <summary>
    /// A DNS server's own answer about itself: what it is, and how much of it there is.
    /// </summary>
    internal sealed class DnsServerInfo
    {
        /// <summary>
        /// Strings default to empty rather than null, so display and comparison code can use them
        /// without null checks.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public int ZoneCount { get; set; }
    }

    /// <summary>
    /// One zone, flattened for display.
    /// </summary>
    internal sealed class DnsZone
    {
        public string Name { get; set; } = string.Empty;
        public string ZoneType { get; set; } = string.Empty;
        public bool DsIntegrated { get; set; }
        /// <summary>A reverse lookup zone, as opposed to a forward one.</summary>
        public bool Reverse { get; set; }
        /// <summary>The zone's dynamic update policy: 0 none, 1 unsecured, 2 secure only.</summary>
        public uint AllowUpdate { get; set; }
        /// <summary>Whether scavenging is on for this zone. Distinct from the records' own aging values.</summary>
        public bool Aging { get; set; }
        public bool Paused { get; set; }
        /// <summary>The SOA minimum TTL, and the TTL given to a record that does not ask for one.</summary>
        public uint DefaultTtl { get; set; }
        /// <summary>The zone file on disk, for file-backed zones. Empty for AD-integrated ones.</summary>
        public string DataFile { get; set; } = string.Empty;
    }

    /// <summary>
    /// One record, flattened from the WMI object.
    ///
    /// <see cref="OwnerName"/> is the name exactly as the server holds it. Anything that needs
    /// the fully qualified name derives it from <see cref="Zone"/>, which is also what keeps
    /// records from two different zones that share a short name from being mistaken for the
    /// same record.
    ///
    /// <see cref="Ttl"/> carries the whole-second count.
    ///
    /// <see cref="Timestamp"/> is what makes aging meaningful: zero means the record was
    /// entered by hand and will never be scavenged, anything else is hours since
    /// 1 January 1601 UTC.
    /// </summary>
    internal sealed class DnsRecord
    {
        /// <summary>
        /// Two records with the same OwnerName but different Zone values are different records.
        /// </summary>
        public string Zone { get; set; } = string.Empty;
        public string OwnerName { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        /// <summary>The record's data in compact form: an address, a host name, or recordset-ready fields.</summary>
        public string Data { get; set; } = string.Empty;
        public uint Ttl { get; set; }
        /// <summary>
        /// Worked example: 0 marks a static record, and 1 names 1601-01-01 01:00 UTC.
        /// </summary>
        public uint Timestamp { get; set; }
        /// <summary>
        /// This flag decides whether the row shows "static" and whether a replace needs
        /// confirmation.
        /// </summary>
        public bool IsStatic => Timestamp == 0;
        /// <summary>
        /// The CIM class this record resolves to, for the requests that remove or amend one.
        /// </summary>
        public string BackendClass { get; set; } = string.Empty;
    }

    /// <summary>
    /// A DNS server this instance cannot talk to, as distinct from one it could not find.
    /// </summary>
    internal sealed class DnsUnavailableException : Exception
    {
        /// <summary>
        /// Inner is optional. Leaving it null records no underlying cause.
        /// </summary>
        public DnsUnavailableException(string message, Exception inner = null) : base(message, inner) { }
    }
}
