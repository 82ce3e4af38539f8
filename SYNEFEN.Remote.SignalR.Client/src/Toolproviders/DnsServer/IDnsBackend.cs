/*
 * Defines the contract for a DNS server source: listing zones, their records and pointer records,
 * looking records up by zone, owner, type and data, and creating, replacing or deleting records;
 * implementations must be disposable.
 */
using System.Collections.Generic;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.DnsServer
{
    internal interface IDnsBackend : System.IDisposable
    {
        string ServerName { get; }

        DnsServerInfo GetServerInfo();
        List<DnsZone> ListZones();
        DnsZone? GetZone(string zoneName);
        List<DnsRecord> ListRecords(string zoneName);
        List<DnsRecord> ListPointers();

        DnsRecord? FindRecord(string zone, string ownerName, string type, string data);
        List<DnsRecord> FindByOwner(string zone, string ownerName);

        /// <summary>
        /// Unlike ReplaceRecord, this method lets the caller leave the time to live unset.
        /// </summary>
        DnsRecord? CreateRecord(string zone, string ownerName, string type, System.Nullable<uint> ttl, string data);
        DnsRecord? ReplaceRecord(DnsRecord existing, uint ttl, string data);
        bool DeleteRecord(DnsRecord existing);
    }
}
