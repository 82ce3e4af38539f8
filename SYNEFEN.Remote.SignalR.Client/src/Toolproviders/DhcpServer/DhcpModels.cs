/*
 * Plain data holders for what is read from a DHCP server: scopes, reservations, leases and
 * configured options. DhcpView turns them into table rows and search results, and DhcpWritePolicy
 * checks reservation and delete requests against them. String properties start as empty strings,
 * so formatting and comparisons meet no null unless a caller assigns one.
 */
using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.DhcpServer
{
    /// <summary>
    /// Cached view of a DHCP server, read from the API.
    /// </summary>
    internal sealed class DhcpServerInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public int ScopeCount { get; set; }
    }


    internal sealed class DhcpScope
    {
        /// <summary>
        /// Kept as text; DhcpWritePolicy quotes it as it stands in its refusal messages.
        /// </summary>
        public string ScopeId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// StartRange and EndRange are parsed by DhcpWritePolicy.InRange, and if either fails to
        /// parse the range check passes and the request is left for the server to judge.
        /// </summary>
        public string StartRange { get; set; } = string.Empty;
        public string EndRange { get; set; } = string.Empty;
        public string SubnetMask { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public string ScopeType { get; set; } = string.Empty;

        /// <summary>
        /// A zero or negative duration shows as a blank cell, and 365,000 days or more shows as
        /// unlimited.
        /// </summary>
        public TimeSpan LeaseDuration { get; set; }

        /// <summary>
        /// Whether the server reported statistics for this scope at all.
        /// </summary>
        public bool HasStatistics { get; set; }

        /// <summary>
        /// These counts are read by DhcpView only when HasStatistics is set.
        /// </summary>
        public int AddressesInUse { get; set; }
        public int AddressesFree { get; set; }
        public int Reserved { get; set; }
        /// <summary>
        /// Printed with at most one decimal place, so 42.57 shows as 42.6 and 50 as 50.
        /// </summary>
        public double PercentageInUse { get; set; }
    }


    internal sealed class DhcpReservation
    {
        public string ScopeId { get; set; } = string.Empty;
        public string IPAddress { get; set; } = string.Empty;
        /// <summary>
        /// Compared after DhcpWritePolicy.NormaliseClientId, so dashed, colon-separated and bare
        /// spellings of the same twelve hex digits count as one client.
        /// </summary>
        public string ClientId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        /// <summary>Dhcp, Bootp or Both — how the client is answered.</summary>
        public string ReservationType { get; set; } = string.Empty;

        public string AddressState { get; set; } = string.Empty;
    }


    internal sealed class DhcpLease
    {
        public string ScopeId { get; set; } = string.Empty;
        public string IPAddress { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public string HostName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string AddressState { get; set; } = string.Empty;
        public string ServerIP { get; set; } = string.Empty;

        /// <summary>
        /// Null gives a blank Expires cell; a value is printed converted to UTC.
        /// </summary>
        public DateTime? LeaseExpiryTime { get; set; }

        /// <summary>
        /// Reservations come back through this enumeration too, flagged by their
        /// address state.
        /// </summary>
        public bool IsReservation
            => AddressState != null
               && AddressState.IndexOf("Reservation", StringComparison.OrdinalIgnoreCase) >= 0;
    }


    /// <summary>One configured option.</summary>
    internal sealed class DhcpOption
    {
        /// <summary>
        /// Printed with the invariant culture as the first column of the option table.
        /// </summary>
        public int OptionId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }


    internal sealed class DhcpUnavailableException : Exception
    {
        /// <summary>
        /// inner may be left null when there is no underlying exception to carry.
        /// </summary>
        public DhcpUnavailableException(string message, Exception? inner = null)
            : base(message, inner)
        {
        }
    }
}
