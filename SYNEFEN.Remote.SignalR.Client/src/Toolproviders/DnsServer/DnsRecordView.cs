using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.DnsServer
{
    /// <summary>
    /// How records are shown, and how PTR consistency between a host record and its reverse
    /// entry is reported.
    ///
    /// Renaming or repointing a host record leaves its reverse entry behind. Comparing the
    /// pair here, within the zones actually held, says that before the operator has to notice.
    /// </summary>
    internal static class DnsRecordView
    {
        /// <summary>Column order for display and export: the name the operator knows first.</summary>
        internal static readonly List<string> Columns = new List<string>
        {
            "Name", "Type", "TTL", "Timestamp", "PTR", "Fqdn", "Data",
        };

        /// <summary>
        /// One display row per record. <paramref name="ptrState"/> is supplied by the caller
        /// because comparing A with PTR needs both zones' records, and this class is given one
        /// list of records at a time.
        /// </summary>
        internal static List<List<string>> Rows(
            string zoneName, List<DnsRecord> records, Func<DnsRecord, string> ptrState)
        {
            // The sort is ordinal and ignores case, so row order does not depend on culture.
            // Records with the same name and type keep their input order. Each row's cells follow
            // Columns, so the two must change together.
            return records
                .OrderBy(r => r.OwnerName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Type, StringComparer.OrdinalIgnoreCase)
                .Select(r => new List<string>
                {
                    DisplayName(r.OwnerName, zoneName),
                    r.Type,
                    r.Ttl.ToString(),
                    r.IsStatic ? "static" : FormatAgingTimestamp(r.Timestamp),
                    ptrState(r),
                    r.OwnerName,
                    r.Data,
                })
                .ToList();
        }

        /// <summary>
        /// <c>www.example.com.</c> given zone <c>example.com.</c> is shown as <c>www</c>.
        ///
        /// The zone's own name is shown as itself. Only the normalised form is consulted for
        /// the comparison, so a trailing dot and its absence never split one record into two.
        /// </summary>
        internal static string DisplayName(string ownerName, string zoneName)
        {
            string owner = ReverseName.Normalise(ownerName);
            string zone = ReverseName.Normalise(zoneName);
            // With no zone to strip, the owner is shown in full.
            if (zone.Length == 0) return owner;
            if (owner.Equals(zone, StringComparison.OrdinalIgnoreCase)) return zone;
            // The leading dot stops "badexample.com" from counting as inside zone "example.com".
            if (owner.EndsWith("." + zone, StringComparison.OrdinalIgnoreCase))
                return owner.Substring(0, owner.Length - zone.Length - 1);
            return owner;
        }

        /// <summary>
        /// Hours since 1 January 1601 UTC, rendered as the time it names.
        /// </summary>
        internal static string FormatAgingTimestamp(uint hoursSince1601)
        {
            // AddHours throws past 9999-12-31. That is roughly 73.6 million hours after 1601, well
            // inside the uint range, so larger values show as an empty cell.
            try
            {
                DateTime when = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                    .AddHours(hoursSince1601);
                return when.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
            }
            catch (ArgumentOutOfRangeException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// "ok", "mismatch", "missing" or "nozone" for an address record against the reverse zones held.
        ///
        /// Where <see cref="ReverseName.ForAddress"/> yields nothing, the column simply reads empty.
        /// </summary>
        internal static Func<DnsRecord, string> PtrResolver(
            IEnumerable<DnsZone> reverseZones, IEnumerable<DnsRecord> pointers)
        {
            // Only zones flagged Reverse count, whatever the caller passes in.
            List<string> zones = reverseZones.Where(z => z.Reverse).Select(z => z.Name).ToList();
            // The owner lookup ignores case, and every PTR at one owner is kept, so one address
            // can have several targets.
            Dictionary<string, List<string>> byOwner = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (DnsRecord ptr in pointers)
            {
                string owner = ReverseName.Normalise(ptr.OwnerName);
                List<string> targets;
                if (!byOwner.TryGetValue(owner, out targets))
                {
                    targets = new List<string>();
                    byOwner[owner] = targets;
                }
                targets.Add(ptr.Data);
            }

            return record =>
            {
                // Only the exact type strings "A" and "AAAA" get a status. Every other record
                // reads empty.
                if (record.Type != "A" && record.Type != "AAAA") return string.Empty;
                string reverse = ReverseName.ForAddress(record.Data);
                if (reverse == null) return string.Empty;

                List<string> targets;
                // "ok" if any PTR at that reverse name points back to this owner. A PTR that
                // exists but names another host is "mismatch".
                if (byOwner.TryGetValue(reverse, out targets))
                    return targets.Any(t => ReverseName.SameName(t, record.OwnerName)) ? "ok" : "mismatch";

                // No entry at all, but only a problem if the reverse zone is actually held.
                return zones.Any(z => ReverseName.ZoneCovers(z, reverse)) ? "missing" : "nozone";
            };
        }

        /// <summary>An empty resolver, for when PTR information is not part of the display.</summary>
        internal static Func<DnsRecord, string> NoPtrStatus() => _ => string.Empty;
    }
}
