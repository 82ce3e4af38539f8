/*
 * Defines the contract for a DHCP server source: reading server info and scopes, listing a scope's
 * leases, reservations and options by scope id, creating or deleting reservations and deleting
 * leases by address; implementations must be disposable.
 */
using System.Collections.Generic;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.DhcpServer
{
    internal interface IDhcpBackend : System.IDisposable
    {
        bool IsLocal { get; }

        DhcpServerInfo GetServerInfo();
        List<DhcpScope> ListScopes();
        DhcpScope? GetScope(string scopeId);
        List<DhcpLease> ListLeases(string scopeId);
        List<DhcpReservation> ListReservations(string scopeId);
        List<DhcpOption> ListOptions(string scopeId);

        DhcpReservation? CreateReservation(string scopeId, string ipAddress, string clientId, string name, string description);
        bool DeleteReservation(string scopeId, string ipAddress);
        bool DeleteLease(string scopeId, string ipAddress);
    }
}
