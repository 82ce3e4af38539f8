using System.Runtime.InteropServices;

namespace SYNEFEN.Remote.Lib.Windows.Interop
{
    /// <summary>
    /// iphlpapi.dll: the IPv4 routing table.
    /// </summary>
    public static class IPHLPAPI
    {
        public const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>One row of MIB_IPFORWARDTABLE; addresses are in network byte order.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_IPFORWARDROW
        {
            public uint dwForwardDest;
            public uint dwForwardMask;
            public uint dwForwardPolicy;
            public uint dwForwardNextHop;
            public uint dwForwardIfIndex;
            public uint dwForwardType;
            public uint dwForwardProto;
            public uint dwForwardAge;
            public uint dwForwardNextHopAS;
            public int dwForwardMetric1;
            public int dwForwardMetric2;
            public int dwForwardMetric3;
            public int dwForwardMetric4;
            public int dwForwardMetric5;
        }

        /// <returns>A Win32 error code; ERROR_INSUFFICIENT_BUFFER with the needed size in pdwSize.</returns>
        [DllImport("iphlpapi.dll")]
        public static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);
    }
}
