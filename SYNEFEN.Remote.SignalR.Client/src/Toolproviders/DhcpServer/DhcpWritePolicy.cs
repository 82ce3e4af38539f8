using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.DhcpServer
{
    /// <summary>
    /// Checks reservation and delete requests before they are sent to the server.
    ///
    /// The server's own refusals, such as a duplicate reservation or an element that
    /// cannot be removed, are not repeated here; their codes are reported instead.
    /// </summary>
    internal static class DhcpWritePolicy
    {
        /// <summary>
        /// Why a reservation cannot be created, or null if it can be sent.
        /// </summary>
        internal static string? RefuseCreateReservation(
            DhcpScope? scope,
            string     ipAddress,
            string     clientId,
            IReadOnlyList<DhcpReservation> existing,
            IReadOnlyList<DhcpLease>       leases)
        {
            if (scope == null)
            {
                return "That scope is not on this server any more. Refresh and try again.";
            }

            // IPv6 and unparseable text are both refused, and so is a short or zero-padded form,
            // which the parser reads as another address. The message quotes the untrimmed input.
            if (!IPAddress.TryParse((ipAddress ?? string.Empty).Trim(), out IPAddress? ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
                || ip.ToString() != ipAddress.Trim())
            {
                return $"'{ipAddress}' is not an IPv4 address.";
            }

            // Input that is not twelve hex digits comes back only trimmed, so the LooksLikeMac
            // test below catches it.
            string mac = NormaliseClientId(clientId);
            if (mac.Length == 0)
            {
                return "A reservation needs the client's MAC address.";
            }

            // This counts hex digits across the whole string, so separators and even stray letters
            // such as "g" do not cause a refusal.
            if (!LooksLikeMac(mac))
            {
                return $"'{clientId}' does not look like a MAC address. Six pairs of hex digits, however they are separated.";
            }

            // The server will accept an address outside the scope and then never hand it
            // out, which is the hardest kind of failure to explain afterwards.
            if (!InRange(ip, scope))
            {
                return $"{ipAddress} is outside {scope.ScopeId} ({scope.StartRange} - {scope.EndRange}). " +
                       "A reservation outside the range is never handed out.";
            }

            // Addresses are compared as text, so this relies on cached reservations being stored
            // in the same dotted form as IPAddress.ToString.
            DhcpReservation? heldBy = existing.FirstOrDefault(r =>
                string.Equals(r.IPAddress, ip.ToString(), StringComparison.OrdinalIgnoreCase));
            if (heldBy != null)
            {
                return $"{ipAddress} is already reserved for {Describe(heldBy)}.";
            }

            // A client can hold only one reservation within a scope.
            DhcpReservation? already = existing.FirstOrDefault(r =>
                string.Equals(NormaliseClientId(r.ClientId), mac, StringComparison.OrdinalIgnoreCase));
            if (already != null)
            {
                return $"{mac} already has {already.IPAddress} reserved in this scope.";
            }

            // A live lease at that address on a different client would be cut off once
            // the reservation lands, so the refusal names it instead.
            DhcpLease? leased = leases.FirstOrDefault(l =>
                !l.IsReservation && string.Equals(l.IPAddress, ip.ToString(), StringComparison.OrdinalIgnoreCase));
            // A lease already held by the same MAC is allowed, because the reservation only fixes
            // that client's current address.
            if (leased != null && !string.Equals(NormaliseClientId(leased.ClientId), mac, StringComparison.OrdinalIgnoreCase))
            {
                return $"{ipAddress} is currently leased to {Describe(leased)}. Reserving it for " +
                       $"another client takes the address away from that one at its next renewal.";
            }

            return null;
        }


        /// <summary>
        /// Why a lease cannot be deleted, or null if the delete can be sent.
        /// </summary>
        internal static string? RefuseDeleteLease(DhcpLease? lease, string ipAddress)
        {
            if (lease == null)
            {
                return $"There is no lease for {ipAddress} in this scope any more. Refresh and try again.";
            }

            if (lease.IsReservation)
            {
                return $"{ipAddress} is a reservation, not a lease — it is listed here because the " +
                       $"server reports both together. Delete the reservation if that is what you meant.";
            }

            return null;
        }


        internal static string? RefuseDeleteReservation(DhcpReservation? reservation, string ipAddress)
        {
            if (reservation == null)
            {
                return $"There is no reservation for {ipAddress} in this scope any more. Refresh and try again.";
            }

            return null;
        }


        // --- Shapes ---------------------------------------------------------------------

        /// <summary>
        /// The MAC rendered as six lower-cased pairs separated by dashes.
        /// Returns the trimmed input if it is not twelve hex digits.
        /// </summary>
        internal static string NormaliseClientId(string? clientId)
        {
            // Uri.IsHexDigit accepts either case. Every other character is dropped before the
            // count.
            string digits = new((clientId ?? string.Empty).Where(Uri.IsHexDigit).ToArray());

            if (digits.Length != 12)
            {
                return (clientId ?? string.Empty).Trim();
            }

            // Result for "AA:BB:CC:DD:EE:FF" is "aa-bb-cc-dd-ee-ff".
            return string.Join("-", Enumerable.Range(0, 6).Select(i => digits.Substring(i * 2, 2).ToLowerInvariant()));
        }


        internal static bool LooksLikeMac(string? clientId)
            => (clientId ?? string.Empty).Count(Uri.IsHexDigit) == 12;


        internal static bool InRange(IPAddress ip, DhcpScope scope)
        {
            if (!IPAddress.TryParse(scope.StartRange, out IPAddress? start)
                || !IPAddress.TryParse(scope.EndRange, out IPAddress? end))
            {
                return true; // unparseable bounds are the server's to judge, not this check's
            }

            uint value = ToNumber(ip);
            // The bounds are inclusive. Both ends go through ToNumber, so ordering is numeric, not
            // by text.
            return value >= ToNumber(start) && value <= ToNumber(end);
        }


        private static uint ToNumber(IPAddress ip)
        {
            byte[] b = ip.GetAddressBytes();
            // Anything that is not four bytes maps to 0.
            return b.Length != 4 ? 0 : ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }


        /// <summary>
        /// Falls back to the bare client id when there is no name, so the message never shows empty
        /// parentheses.
        /// </summary>
        private static string Describe(DhcpReservation r)
            => string.IsNullOrWhiteSpace(r.Name) ? r.ClientId : $"{r.Name} ({r.ClientId})";


        private static string Describe(DhcpLease l)
            => string.IsNullOrWhiteSpace(l.HostName) ? l.ClientId : $"{l.HostName} ({l.ClientId})";
    }
}
