/*
 * Declares the dhcpsapi.dll functions and the native structures they read and write, plus helpers
 * that move values between native form and the strings the rest of the tool uses. Addresses travel
 * as uint with the first octet in the high byte, and ToAddress and ToDword convert both ways.
 * Enumeration calls page through results with a resume handle and hand back native buffers through
 * out IntPtr, which DhcpRpcFreeMemory releases; ReadString, ReadMac and ReadDate copy managed
 * values out of such buffers. BuildSearchByIp allocates its buffer with Marshal.AllocHGlobal, so
 * that buffer is freed with Marshal.FreeHGlobal rather than DhcpRpcFreeMemory.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.DhcpServer
{
    /// <summary>
    /// Lets the platform analyzer flag calls into this class from code not guarded for Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static class DhcpsapiInterop
    {
        /// <summary>
        /// Every import below loads from this one library name.
        /// </summary>
        private const string Dll = "dhcpsapi.dll";


        /// <summary>
        /// Win32 status codes returned by the exports: enumeration calls return ERROR_MORE_DATA
        /// while further pages remain and ERROR_NO_MORE_ITEMS once none do.
        /// </summary>
        internal const uint ERROR_SUCCESS = 0;
        internal const uint ERROR_MORE_DATA = 234;
        internal const uint ERROR_NO_MORE_ITEMS = 259;
        internal const uint ERROR_DHCP_JET_ERROR = 20013;
        internal const uint ERROR_DHCP_SUBNET_NOT_PRESENT = 20005;
        internal const uint ERROR_DHCP_ELEMENT_CANT_REMOVE = 20007;
        internal const uint ERROR_DHCP_NOT_RESERVED_CLIENT = 20018;
        internal const uint ERROR_DHCP_RESERVED_CLIENT = 20019;

        // bAllowedClientTypes / ClientType codes.
        internal const byte CLIENT_TYPE_DHCP = 0x1;
        /// <summary>
        /// BOTH is the bitwise union of the DHCP and BOOTP codes, 0x1 | 0x2.
        /// </summary>
        internal const byte CLIENT_TYPE_BOOTP = 0x2;
        internal const byte CLIENT_TYPE_BOTH = 0x3;


        /// <summary>
        /// The enum values here and below are the numbers the native API expects, so no member may
        /// be renumbered.
        /// </summary>
        internal enum DhcpSearchInfoType : uint
        {
            ClientIpAddress = 0,
            ClientHardwareAddress = 1,    // hardware address / client UID
            ClientName = 2
        }


        internal enum DhcpSubnetElementType : uint
        {
            IpRanges = 0,
            SecondaryHosts = 1,
            ReservedIps = 2,
            ExcludedIpRanges = 3,
            IpUsedClusters = 4,
            IpRangesDhcpOnly = 5,
            IpRangesDhcpBootp = 6,
            IpRangesBootpOnly = 7
        }


        internal enum DhcpOptionDataType : uint
        {
            Byte = 0,
            Word = 1,
            DWord = 2,
            DWordDWord = 3,
            IpAddress = 4,
            String = 5,
            BinaryData = 6,
            EncapsulatedData = 7,
            Ipv6Address = 8
        }


        internal enum DhcpOptionScopeType : uint
        {
            DefaultOptions = 0,
            GlobalOptions = 1,
            SubnetOptions = 2,
            ReservedOptions = 3,
            MScopeOptions = 4
        }


        /// <summary>
        /// FullForce is zero and NoForce one; the explicit values, not the declaration order, are
        /// what DhcpRemoveSubnetElementV5 receives.
        /// </summary>
        internal enum DhcpForceFlag : uint
        {
            NoForce = 1,
            FullForce = 0
        }


        internal enum DhcpSubnetState : uint
        {
            Enabled = 0,
            Disabled = 1,
            EnabledSwitched = 2,
            DisabledSwitched = 3,
            InvalidState = 4
        }


        // --- Structures -----------------------------------------------------------------

        internal struct DATE_TIME
        {
            /// <summary>
            /// The two halves of a 64-bit FILETIME count, joined by ReadDate.
            /// </summary>
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        }


        internal struct DHCP_BINARY_DATA
        {
            /// <summary>
            /// DataLength bytes start at Data; ReadMac copies them out.
            /// </summary>
            public uint DataLength;
            public IntPtr Data;
        }


        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DHCP_HOST_INFO
        {
            public uint IpAddress;
            /// <summary>
            /// Strings inside structures stay raw pointers into the native buffer and are read
            /// through ReadString.
            /// </summary>
            public IntPtr NetBiosName;
            public IntPtr HostName;
        }


        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DHCP_CLIENT_INFO_V4
        {
            /// <summary>
            /// Read with ToAddress and ToMask, which treat the high byte as the first octet.
            /// </summary>
            public uint ClientIpAddress;
            public uint SubnetMask;
            public DHCP_BINARY_DATA ClientHardwareAddress;
            public IntPtr ClientName;
            public IntPtr ClientComment;
            /// <summary>
            /// Converted by ReadDate, where a zero or out-of-range count becomes null.
            /// </summary>
            public DATE_TIME ClientLeaseExpires;
            public DHCP_HOST_INFO OwnerHost;
            public byte bClientType;
        }


        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DHCP_SUBNET_INFO
        {
            public uint SubnetAddress;
            public uint SubnetMask;
            public IntPtr SubnetName;
            public IntPtr SubnetComment;
            public DHCP_HOST_INFO PrimaryHost;
            /// <summary>
            /// A uint-sized enum, matching the width of the native field.
            /// </summary>
            public DhcpSubnetState SubnetState;
        }


        internal struct SCOPE_MIB_INFO
        {
            public uint Subnet;
            public uint NumAddressesInUse;
            public uint NumAddressesFree;
            public uint NumPendingOffers;
        }


        internal struct DHCP_MIB_INFO
        {
            public uint Discovers, Offers, Requests, Acks, Naks, Declines, Releases;
            public DATE_TIME ServerStartTime;
            public uint Scopes;
            /// <summary>
            /// Points at Scopes consecutive SCOPE_MIB_INFO records, each tied to a scope by its
            /// Subnet field.
            /// </summary>
            public IntPtr ScopeInfo;
        }


        internal struct DHCP_IP_ARRAY
        {
            public uint NumElements;
            public IntPtr Elements;
        }


        internal struct DHCP_IP_RANGE
        {
            public uint StartAddress;
            public uint EndAddress;
        }


        internal struct DHCP_IP_RESERVATION_V4
        {
            public uint ReservedIpAddress;
            public IntPtr ReservedForClient; // contains a DHCP_CLIENT_UID*
            public byte bAllowedClientTypes;
        }


        internal struct DHCP_CLIENT_INFO_ARRAY_V4
        {
            /// <summary>
            /// Clients points at NumElements pointers, one per DHCP_CLIENT_INFO_V4 record.
            /// </summary>
            public uint NumElements;
            public IntPtr Clients;
        }


        // --- Option management ----------------------------------------------------------

        internal struct DHCP_OPTION_DATA
        {
            public uint NumElements;
            public IntPtr Elements;
        }


        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DHCP_OPTION
        {
            public uint OptionID;
            public IntPtr OptionName;
            public IntPtr OptionComment;
            public DHCP_OPTION_DATA DefaultValue;
            public uint OptionType;
        }


        internal struct DHCP_OPTION_VALUE
        {
            public uint OptionID;
            public DHCP_OPTION_DATA Value;
        }


        internal struct DHCP_OPTION_VALUE_ARRAY
        {
            public uint NumElements;
            public IntPtr Values;
        }


        internal struct DHCP_SUBNET_ELEMENT_DATA_V5
        {
            /// <summary>
            /// ElementType decides how the native side reads Element; ReservedIps expects a
            /// DHCP_IP_RESERVATION_V4.
            /// </summary>
            public DhcpSubnetElementType ElementType;
            public IntPtr Element;
        }


        internal struct DHCP_SUBNET_ELEMENT_INFO_ARRAY_V5
        {
            public uint NumElements;
            public IntPtr Elements;
        }


        // --- Exports --------------------------------------------------------------------

        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern uint DhcpGetVersion(string serverIpAddress, out uint majorVersion, out uint minorVersion);


        /// <summary>
        /// Called repeatedly with the same resumeHandle, starting at 0, until ERROR_NO_MORE_ITEMS;
        /// preferredMaximum caps the bytes per page, and elementsRead gives the count in the
        /// returned buffer.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern uint DhcpEnumSubnets(string serverIpAddress, ref uint resumeHandle, uint preferredMaximum, out IntPtr enumInfo, out uint elementsRead, out uint elementsTotal);


        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern uint DhcpGetSubnetInfo(string serverIpAddress, uint subnetAddress, out IntPtr subnetInfo);


        /// <summary>
        /// Same paging contract as DhcpEnumSubnets; subnetAddress is the scope's network address as
        /// a uint, and enumElementType picks which element list comes back.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern uint DhcpEnumSubnetElementsV5(string serverIpAddress, uint subnetAddress, DhcpSubnetElementType enumElementType, ref uint resumeHandle, uint preferredMaximum, out IntPtr enumElementInfo, out uint elementsRead, out uint elementsTotal);


        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern uint DhcpEnumSubnetClientsV4(string serverIpAddress, uint subnetAddress, ref uint resumeHandle, uint preferredMaximum, out IntPtr clientInfo, out uint clientsRead, out uint clientsTotal);


        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern uint DhcpEnumOptionValuesV5(string serverIpAddress, uint flags, string className, string vendorName, IntPtr scopeInfo, ref uint resumeHandle, uint preferredMaximum, out IntPtr optionValues, out uint optionsRead, out uint optionsTotal);


        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern uint DhcpGetOptionInfoV5(string serverIpAddress, uint flags, uint optionID, string className, string vendorName, out IntPtr optionInfo);


        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern uint DhcpGetMibInfo(string serverIpAddress, out IntPtr mibInfo);


        // --- Writes ---------------------------------------------------------------------

        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern uint DhcpAddSubnetElementV5(string serverIpAddress, uint subnetAddress, ref DHCP_SUBNET_ELEMENT_DATA_V5 addElementInfo);


        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern uint DhcpRemoveSubnetElementV5(string serverIpAddress, uint subnetAddress, ref DHCP_SUBNET_ELEMENT_DATA_V5 removeElementInfo, DhcpForceFlag forceFlag);


        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern uint DhcpSetClientInfoV4(string serverIpAddress, ref DHCP_CLIENT_INFO_V4 clientInfo);


        /// <summary>
        /// searchInfo is a buffer such as BuildSearchByIp builds; the client record comes back in
        /// native memory for DhcpRpcFreeMemory.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern uint DhcpGetClientInfoV4(string serverIpAddress, IntPtr searchInfo, out IntPtr clientInfo);


        /// <summary>
        /// Takes the same kind of search buffer as DhcpGetClientInfoV4.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Unicode)]
        internal static extern uint DhcpDeleteClientInfo(string serverIpAddress, IntPtr clientInfo);


        /// <summary>
        /// Releases the buffers the other exports return; it takes no strings, so it needs no
        /// CharSet.
        /// </summary>
        [DllImport(Dll)]
        internal static extern void DhcpRpcFreeMemory(IntPtr bufferPointer);


        // A DHCP_SEARCH_INFO for DhcpGetClientInfoV4. The union begins after one
        // type-specific header value plus the subsequent union alignment padding.
        internal static IntPtr BuildSearchByIp(uint address)
        {
            // Header plus a union large enough for two pointer-sized fields or 8 bytes: 8 + 16 =
            // 24 bytes on 64-bit, 4 + 8 = 12 on 32-bit.
            int size = ElementUnionOffset + Math.Max(IntPtr.Size + IntPtr.Size, 8);
            IntPtr ptr = Marshal.AllocHGlobal(size);

            // AllocHGlobal does not clear memory, so every byte, padding included, is zeroed
            // before the two fields are written.
            for (var i = 0; i < size; i++)
            {
                Marshal.WriteByte(ptr, i, 0);
            }

            // The search type goes at offset 0 and the address at the union offset, which is 8 on
            // 64-bit and 4 on 32-bit.
            Marshal.WriteInt32(ptr, 0, (int)DhcpSearchInfoType.ClientIpAddress);
            Marshal.WriteInt32(ptr, ElementUnionOffset, (int)address);

            return ptr;
        }


        // A reservation's ID has the subnet embedded; this drops the subnet header to
        // leave just the client UID in dashed form. Returns the input unchanged if it
        // doesn't look right.
        internal static string StripReservationUid(string uid, uint subnet)
        {
            // A null uid counts as empty and comes back as empty.
            string[] parts = (uid ?? string.Empty).Split('-');

            // 4 subnet bytes + the hardware type byte + a 6-byte MAC.
            if (parts.Length != 11)
            {
                return uid ?? string.Empty;
            }

            string expectedHeader = string.Join("-",
                ((subnet >>  0) & 0xff).ToString("x2"),
                ((subnet >>  8) & 0xff).ToString("x2"),
                ((subnet >> 16) & 0xff).ToString("x2"),
                ((subnet >> 24) & 0xff).ToString("x2"),
                "01");

            // The header compares ignoring case, and any mismatch returns the uid whole.
            return string.Equals(string.Join("-", parts, 0, 5), expectedHeader, StringComparison.OrdinalIgnoreCase)
                ? string.Join("-", parts, 5, parts.Length - 5)
                : uid;
        }


        /// <summary>
        /// The union follows a 4-byte type field padded up to pointer alignment, so its offset
        /// equals the pointer size.
        /// </summary>
        internal static int ElementUnionOffset
            => IntPtr.Size;

        /// <summary>
        /// One option-data element: the type field padded to pointer size plus the union, 24 bytes
        /// on 64-bit and 12 on 32-bit.
        /// </summary>
        internal static int OptionDataElementSize
            => IntPtr.Size + Math.Max(IntPtr.Size + IntPtr.Size, 8);


        internal static string ToAddress(uint value)
            => $"{(value >> 24) & 0xff}.{(value >> 16) & 0xff}.{(value >> 8) & 0xff}.{value & 0xff}";


        internal static uint ToDword(string address)
        {
            string[] parts = (address ?? string.Empty).Split('.');
            // Anything other than exactly four dotted parts gives 0.
            if (parts.Length != 4)
                return 0;
            uint value = 0;
            foreach (string part in parts)
            {
                // Each part must parse as a byte, so "256" or an empty part gives 0.
                if (!byte.TryParse(part, out byte octet))
                    return 0;
                // Shifting left before each OR puts earlier parts in higher bytes.
                value = (value << 8) | octet;
            }
            return value;
        }


        internal static string ToMask(uint value)
            => ToAddress(value);


        /// <summary>
        /// Reads a UTF-16 string up to its terminator; a null pointer gives null rather than empty.
        /// </summary>
        internal static string? ReadString(IntPtr p)
            => p == IntPtr.Zero ? null : Marshal.PtrToStringUni(p);


        internal static string ReadMac(DHCP_BINARY_DATA data)
        {
            // A null pointer or a zero length gives an empty string.
            if (data.Data == IntPtr.Zero || data.DataLength == 0)
            {
                return string.Empty;
            }

            // All DataLength bytes are copied, so the result is not limited to six pairs: bytes
            // 0xAA and 0x0B give "aa-0b".
            var bytes = new byte[data.DataLength];
            Marshal.Copy(data.Data, bytes, 0, bytes.Length);

            return string.Join("-", Array.ConvertAll(bytes, b => b.ToString("x2")));
        }


        internal static DateTime? ReadDate(DATE_TIME dt)
        {
            // The high half shifted above the low half gives the FILETIME tick count.
            long ticks = ((long)dt.dwHighDateTime << 32) | dt.dwLowDateTime;

            // Zero, and any count with the top bit set, which reads as negative here, mean no
            // date.
            if (ticks <= 0)
            {
                return null;
            }

            // Counts beyond DateTime's range make FromFileTimeUtc throw and become null; other
            // results carry DateTimeKind.Utc.
            try
            {
                return DateTime.FromFileTimeUtc(ticks);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }
    }
}
