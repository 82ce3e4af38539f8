/*
 * Turns cached scopes, leases, reservations and options into string rows whose cell order matches
 * the column lists at the top, and finds leases by a free-text query. Each row builder yields one
 * list per input item, in input order. A table's column list and its row builder must change
 * together, or cells land under the wrong heading. Durations and expiry times go through
 * FormatLease and FormatExpiry so every table prints them alike, and numbers use the invariant
 * culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.DhcpServer
{
    /// <summary>
    /// Shapes cached DHCP data into table rows and searches it.
    /// </summary>
    internal static class DhcpView
    {
        // --- Column shapes --------------------------------------------------------------

        internal static readonly List<string> ScopeColumns = new() { "ScopeId", "Name", "State", "Range", "Mask", "Lease", "Used", "Free", "Percent" };

        /// <summary>
        /// The Kind column holds "reservation" or "lease", taken from DhcpLease.IsReservation.
        /// </summary>
        internal static readonly List<string> LeaseColumns = new() { "IPAddress", "Name", "ClientId", "State", "Kind", "Expires", "Scope" };

        internal static readonly List<string> ReservationColumns = new() { "IPAddress", "Name", "ClientId", "Type", "State", "Description", "Scope" };

        internal static readonly List<string> OptionColumns = new() { "Option", "Name", "Value" };



        internal static List<List<string>> ScopeRows(IEnumerable<DhcpScope> scopes)
            => scopes.Select(s => new List<string>
            {
                s.ScopeId,
                s.Name,
                s.State,
                $"{s.StartRange} - {s.EndRange}",
                s.SubnetMask,
                FormatLease(s.LeaseDuration),
                // A scope without statistics shows blanks rather than zeroes.
                s.HasStatistics ? s.AddressesInUse.ToString(CultureInfo.InvariantCulture)               : string.Empty,
                s.HasStatistics ? s.AddressesFree.ToString(CultureInfo.InvariantCulture)                : string.Empty,
                s.HasStatistics ? s.PercentageInUse.ToString("0.#", CultureInfo.InvariantCulture)       : string.Empty
            }).ToList();


        /// <summary>
        /// The Name column is the lease's HostName.
        /// </summary>
        internal static List<List<string>> LeaseRows(IEnumerable<DhcpLease> leases)
            => leases.Select(l => new List<string>
            {
                l.IPAddress,
                l.HostName,
                l.ClientId,
                l.AddressState,
                l.IsReservation ? "reservation" : "lease",
                FormatExpiry(l.LeaseExpiryTime),
                l.ScopeId
            }).ToList();


        internal static List<List<string>> ReservationRows(IEnumerable<DhcpReservation> reservations)
            => reservations.Select(r => new List<string>
            {
                r.IPAddress,
                r.Name,
                r.ClientId,
                r.ReservationType,
                r.AddressState,
                r.Description,
                r.ScopeId
            }).ToList();


        internal static List<List<string>> OptionRows(IEnumerable<DhcpOption> options)
            => options.Select(o => new List<string> { o.OptionId.ToString(CultureInfo.InvariantCulture), o.Name, o.Value }).ToList();



        /// <summary>
        /// Match leases and reservations on address, host name, scope or client id, case
        /// insensitively: enough to answer "what does that machine have".
        /// </summary>
        internal static List<DhcpLease> Search(IEnumerable<DhcpLease> leases, string query)
        {
            // A null query counts as empty, and surrounding spaces are trimmed before matching.
            string q = (query ?? string.Empty).Trim();

            if (q.Length == 0)
            {
                // An empty query returns no rows rather than every lease.
                return new List<DhcpLease>();
            }

            // The client id is matched with separators stripped, so the different
            // spellings of a MAC address all find the same lease.
            string loose = Loosen(q);

            return leases.Where(l => Contains(l.IPAddress, q)
                                  || Contains(l.HostName, q)
                                  || Contains(l.ScopeId, q)
                                  || (loose.Length > 0 && Loosen(l.ClientId).IndexOf(loose, StringComparison.OrdinalIgnoreCase) >= 0))
                         .ToList();
        }


        /// <summary>
        /// Null or empty fields never match.
        /// </summary>
        private static bool Contains(string haystack, string needle)
            => !string.IsNullOrEmpty(haystack)
               && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;


        /// <summary>
        /// Keeps letters and digits only: "AA:BB-cc" becomes "AABBcc", and null becomes empty.
        /// </summary>
        private static string Loosen(string s)
            => new string((s ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());


        /// <summary>
        /// Worked cases: 8 days 3 hours 20 minutes gives "8d 3h", the minutes being dropped once
        /// whole days are shown; 90 minutes gives "1h 30m"; 45 minutes gives "45m"; anything from
        /// zero up to a minute gives "0m".
        /// </summary>
        internal static string FormatLease(TimeSpan d)
        {
            // Zero or negative durations print as a blank cell.
            if (d <= TimeSpan.Zero)
            {
                return string.Empty;
            }

            // 365,000 days or more is shown as unlimited instead of a day count.
            if (d.TotalDays >= 365_000)
            {
                return "unlimited";
            }

            return d.TotalDays >= 1
                ? $"{(int)d.TotalDays}d" + (d.Hours > 0 ? $" {d.Hours}h" : string.Empty)
                : d.TotalHours >= 1
                    ? $"{(int)d.TotalHours}h" + (d.Minutes > 0 ? $" {d.Minutes}m" : string.Empty)
                    : $"{(int)d.TotalMinutes}m";
        }


        /// <summary>
        /// A value whose Kind is local or unspecified is converted from local time, while one
        /// already marked UTC, as ReadDate produces, is printed unchanged; null gives an empty
        /// cell.
        /// </summary>
        internal static string FormatExpiry(DateTime? when)
            => when.HasValue
                ? when.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC"
                : string.Empty;
    }
}
