using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SYNEFEN.Remote.Lib.Windows.Interop;

namespace SYNEFEN.Remote.Lib.Windows;

/// <summary>
/// The IPv4 routing table as Windows' IP helper reports it (what "route print -4" lists).
/// </summary>
[SupportedOSPlatform("windows")]
public static class RouteTableUtility
{
    public sealed class Ipv4Route
    {
        public string Destination { get; set; }
        public string Mask { get; set; }
        public string Gateway { get; set; }
        public int InterfaceIndex { get; set; }
        public int Metric { get; set; }
    }

    /// <summary>Every IPv4 route, sorted by destination as the table returns it.</summary>
    public static List<Ipv4Route> GetIpv4Routes()
    {
        var size = 0;
        var result = IPHLPAPI.GetIpForwardTable(IntPtr.Zero, ref size, true);
        // The size can grow between the two calls when a route is added, so the call is repeated
        // while the buffer is too small.
        while (result == IPHLPAPI.ERROR_INSUFFICIENT_BUFFER)
        {
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                result = IPHLPAPI.GetIpForwardTable(buffer, ref size, true);
                if (result == 0) return ReadTable(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        throw new Win32Exception(result);
    }

    private static List<Ipv4Route> ReadTable(IntPtr buffer)
    {
        // MIB_IPFORWARDTABLE: a DWORD count followed by the rows, which start 4 bytes in.
        var count = Marshal.ReadInt32(buffer);
        var rowSize = Marshal.SizeOf<IPHLPAPI.MIB_IPFORWARDROW>();
        var routes = new List<Ipv4Route>(count);
        for (var i = 0; i < count; i++)
        {
            var row = Marshal.PtrToStructure<IPHLPAPI.MIB_IPFORWARDROW>(buffer + 4 + i * rowSize);
            routes.Add(new Ipv4Route
            {
                Destination = Address(row.dwForwardDest),
                Mask = Address(row.dwForwardMask),
                Gateway = Address(row.dwForwardNextHop),
                InterfaceIndex = (int) row.dwForwardIfIndex,
                Metric = row.dwForwardMetric1
            });
        }
        return routes;
    }

    // The DWORD holds the address in network byte order, which is the order IPAddress(long) reads.
    private static string Address(uint networkOrder) => new IPAddress(networkOrder).ToString();
}
