using System.Globalization;
using System.Runtime.InteropServices;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.DhcpServer;

/// <summary>
/// The enumerations, option reads and client-record writes of <see cref="DhcpsapiBackend"/>, over
/// the <c>dhcpsapi.dll</c> exports declared in <see cref="DhcpsapiInterop"/>.
/// </summary>
internal sealed partial class DhcpsapiBackend
{
    /// <summary>Releases a block the server's RPC allocator handed out; a zero pointer is ignored.</summary>
    private static void Free(nint buffer)
    {
        if (buffer != nint.Zero) DhcpsapiInterop.DhcpRpcFreeMemory(buffer);
    }

    /// <summary>
    /// The server's per-scope counters, by subnet address. Empty when the server gives none, so
    /// every scope is then listed without statistics.
    /// </summary>
    private Dictionary<uint, DhcpsapiInterop.SCOPE_MIB_INFO> ReadStatistics()
    {
        var stats = new Dictionary<uint, DhcpsapiInterop.SCOPE_MIB_INFO>();
        nint buffer = nint.Zero;
        if (Run(() => DhcpsapiInterop.DhcpGetMibInfo(_server, out buffer)) != DhcpsapiInterop.ERROR_SUCCESS
            || buffer == nint.Zero)
        {
            Free(buffer);
            return stats;
        }
        try
        {
            var mib = Marshal.PtrToStructure<DhcpsapiInterop.DHCP_MIB_INFO>(buffer);
            int size = Marshal.SizeOf<DhcpsapiInterop.SCOPE_MIB_INFO>();
            for (int i = 0; i < (long)mib.Scopes && mib.ScopeInfo != nint.Zero; i++)
            {
                var scope = Marshal.PtrToStructure<DhcpsapiInterop.SCOPE_MIB_INFO>(mib.ScopeInfo + i * size);
                stats[scope.Subnet] = scope;
            }
        }
        finally { Free(buffer); }
        return stats;
    }

    /// <summary>
    /// The elements of one kind in a scope, page by page. Each page stays allocated until all of
    /// its elements have been handed out, so a caller may read what <c>Element</c> points at.
    /// </summary>
    private IEnumerable<DhcpsapiInterop.DHCP_SUBNET_ELEMENT_DATA_V5> EnumElements(uint subnet,
        DhcpsapiInterop.DhcpSubnetElementType type)
    {
        uint resume = 0;
        while (true)
        {
            nint buffer = nint.Zero;
            uint read = 0, total = 0;
            uint rc = Run(() => DhcpsapiInterop.DhcpEnumSubnetElementsV5(_server, subnet, type, ref resume,
                65536u, out buffer, out read, out total));
            // The same paging rules as the scope enumeration apply here.
            if (rc == DhcpsapiInterop.ERROR_NO_MORE_ITEMS || (rc == DhcpsapiInterop.ERROR_SUCCESS && read == 0))
            {
                Free(buffer);
                yield break;
            }
            if (rc is not DhcpsapiInterop.ERROR_SUCCESS and not DhcpsapiInterop.ERROR_MORE_DATA)
            {
                Free(buffer);
                throw Fail($"list the {type} elements of {DhcpsapiInterop.ToAddress(subnet)}", rc);
            }
            try
            {
                var array = Marshal.PtrToStructure<DhcpsapiInterop.DHCP_SUBNET_ELEMENT_INFO_ARRAY_V5>(buffer);
                int size = Marshal.SizeOf<DhcpsapiInterop.DHCP_SUBNET_ELEMENT_DATA_V5>();
                // Elements is an array of the element structures themselves, not of pointers.
                for (int i = 0; i < (long)array.NumElements; i++)
                    yield return Marshal.PtrToStructure<DhcpsapiInterop.DHCP_SUBNET_ELEMENT_DATA_V5>(array.Elements + i * size);
            }
            finally { Free(buffer); }
            if (rc == DhcpsapiInterop.ERROR_SUCCESS) yield break;
        }
    }

    /// <summary>
    /// The option values set on a scope, or on the server as a whole when <paramref name="subnet"/>
    /// is null, by option id.
    /// </summary>
    private List<DhcpOption> ReadOptions(uint? subnet)
    {
        var options = new List<DhcpOption>();
        // As with leases and reservations, an id that converts to 0 names no scope.
        if (subnet == 0) return options;

        nint scopeInfo = BuildScopeInfo(subnet);
        try
        {
            uint resume = 0;
            while (true)
            {
                nint buffer = nint.Zero;
                uint read = 0, total = 0;
                uint rc = Run(() => DhcpsapiInterop.DhcpEnumOptionValuesV5(_server, 0u, null, null, scopeInfo,
                    ref resume, 65536u, out buffer, out read, out total));
                if (rc == DhcpsapiInterop.ERROR_NO_MORE_ITEMS || (rc == DhcpsapiInterop.ERROR_SUCCESS && read == 0))
                {
                    Free(buffer);
                    break;
                }
                if (rc is not DhcpsapiInterop.ERROR_SUCCESS and not DhcpsapiInterop.ERROR_MORE_DATA)
                {
                    Free(buffer);
                    throw Fail(subnet is null
                        ? "read the server options"
                        : $"read the options of {DhcpsapiInterop.ToAddress(subnet.Value)}", rc);
                }
                try
                {
                    var array = Marshal.PtrToStructure<DhcpsapiInterop.DHCP_OPTION_VALUE_ARRAY>(buffer);
                    int size = Marshal.SizeOf<DhcpsapiInterop.DHCP_OPTION_VALUE>();
                    for (int i = 0; i < (long)array.NumElements; i++)
                    {
                        var value = Marshal.PtrToStructure<DhcpsapiInterop.DHCP_OPTION_VALUE>(array.Values + i * size);
                        options.Add(new DhcpOption
                        {
                            OptionId = (int)value.OptionID,
                            Name = OptionName(value.OptionID),
                            Value = FormatOption(value.Value),
                        });
                    }
                }
                finally { Free(buffer); }
                if (rc == DhcpsapiInterop.ERROR_SUCCESS) break;
            }
        }
        finally { Marshal.FreeHGlobal(scopeInfo); }
        options.Sort((a, b) => a.OptionId.CompareTo(b.OptionId));
        return options;
    }

    /// <summary>The server's name for an option code; empty when it has none.</summary>
    private string OptionName(uint optionId)
    {
        if (_optionNames.TryGetValue(optionId, out string? known)) return known;
        string name = string.Empty;
        nint buffer = nint.Zero;
        if (Run(() => DhcpsapiInterop.DhcpGetOptionInfoV5(_server, 0u, optionId, null, null, out buffer)) == DhcpsapiInterop.ERROR_SUCCESS
            && buffer != nint.Zero)
            name = DhcpsapiInterop.ReadString(Marshal.PtrToStructure<DhcpsapiInterop.DHCP_OPTION>(buffer).OptionName) ?? string.Empty;
        Free(buffer);
        _optionNames[optionId] = name;
        return name;
    }

    /// <summary>
    /// An option's elements as text joined by ", ": numbers in decimal, addresses dotted,
    /// binary data as dashed hex.
    /// </summary>
    internal static string FormatOption(DhcpsapiInterop.DHCP_OPTION_DATA data)
    {
        var parts = new List<string>();
        for (int i = 0; i < (long)data.NumElements && data.Elements != nint.Zero; i++)
        {
            nint element = data.Elements + i * DhcpsapiInterop.OptionDataElementSize;
            nint union = element + DhcpsapiInterop.ElementUnionOffset;
            var type = (DhcpsapiInterop.DhcpOptionDataType)(uint)Marshal.ReadInt32(element);
            string? text = type switch
            {
                DhcpsapiInterop.DhcpOptionDataType.Byte => Marshal.ReadByte(union).ToString(CultureInfo.InvariantCulture),
                DhcpsapiInterop.DhcpOptionDataType.Word => ((ushort)Marshal.ReadInt16(union)).ToString(CultureInfo.InvariantCulture),
                DhcpsapiInterop.DhcpOptionDataType.DWord => ((uint)Marshal.ReadInt32(union)).ToString(CultureInfo.InvariantCulture),
                // DWord1 is the high half.
                DhcpsapiInterop.DhcpOptionDataType.DWordDWord =>
                    (((ulong)(uint)Marshal.ReadInt32(union) << 32) | (uint)Marshal.ReadInt32(union, 4)).ToString(CultureInfo.InvariantCulture),
                DhcpsapiInterop.DhcpOptionDataType.IpAddress => DhcpsapiInterop.ToAddress((uint)Marshal.ReadInt32(union)),
                DhcpsapiInterop.DhcpOptionDataType.String or DhcpsapiInterop.DhcpOptionDataType.Ipv6Address =>
                    DhcpsapiInterop.ReadString(Marshal.ReadIntPtr(union)),
                _ => DhcpsapiInterop.ReadMac(Marshal.PtrToStructure<DhcpsapiInterop.DHCP_BINARY_DATA>(union)),
            };
            if (!string.IsNullOrEmpty(text)) parts.Add(text);
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Writes a name and a comment onto the client record behind an address; a blank one is
    /// written as none.
    /// </summary>
    private void SetClientText(uint ip, uint mask, byte[] mac, string? name, string? desc)
    {
        nint macPtr = Marshal.AllocHGlobal(Math.Max(1, mac.Length));
        nint namePtr = string.IsNullOrWhiteSpace(name) ? nint.Zero : Marshal.StringToHGlobalUni(name);
        nint descPtr = string.IsNullOrWhiteSpace(desc) ? nint.Zero : Marshal.StringToHGlobalUni(desc);
        try
        {
            Marshal.Copy(mac, 0, macPtr, mac.Length);
            var client = new DhcpsapiInterop.DHCP_CLIENT_INFO_V4
            {
                ClientIpAddress = ip,
                SubnetMask = mask,
                ClientHardwareAddress = new DhcpsapiInterop.DHCP_BINARY_DATA { DataLength = (uint)mac.Length, Data = macPtr },
                ClientName = namePtr,
                ClientComment = descPtr,
                bClientType = DhcpsapiInterop.CLIENT_TYPE_BOTH,
            };
            uint rc = Run(() => DhcpsapiInterop.DhcpSetClientInfoV4(_server, ref client));
            if (rc != DhcpsapiInterop.ERROR_SUCCESS)
                throw Fail($"name the client on {DhcpsapiInterop.ToAddress(ip)}", rc);
        }
        finally
        {
            Marshal.FreeHGlobal(descPtr);
            Marshal.FreeHGlobal(namePtr);
            Marshal.FreeHGlobal(macPtr);
        }
    }
}
