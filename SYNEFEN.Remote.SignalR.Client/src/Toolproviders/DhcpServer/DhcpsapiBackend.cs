/*
 * Reads and changes a Windows DHCP server's scopes, leases and reservations, and reads its
 * options, through the dhcpsapi RPC functions wrapped by DhcpsapiInterop. The constructor decides
 * whether the server is this machine or another one, may log an account on for network
 * credentials, and probes with a version call so that an unreachable server fails at construction.
 * Every RPC goes through Run, which impersonates the stored token when there is one. Enumerations
 * page with a resume handle, copy each returned buffer into managed objects and free it, and lists
 * come back sorted by numeric address. Writes build unmanaged structures by hand, free them in
 * finally blocks, and then re-read the server to confirm the change or return the result.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.DhcpServer;

/// <summary>
/// Talks to the DHCP service directly, over RPC, through <c>dhcpsapi.dll</c>.
/// <para>
/// For a remote server the calls can run as a separately supplied account.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class DhcpsapiBackend : IDhcpBackend, IDisposable
{
    private readonly string? _server;             // null for this machine, else a UNC server name
    /// <summary>
    /// Token from Logon, set only for a remote server with both a user and a password; Run
    /// impersonates it and Dispose releases it.
    /// </summary>
    private readonly SafeAccessTokenHandle? _token;

    /// <summary>
    /// The password is passed as a pointer to unmanaged Unicode memory rather than a managed
    /// string, so Logon can zero that memory once the call returns.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(string user, string? domain, nint password, int logonType,
        int logonProvider, out SafeAccessTokenHandle token);
    /// <summary>
    /// Logon type 9 keeps the caller's own local identity and uses the supplied credentials only
    /// for outbound network access, such as these RPC calls; it is paired with the WINNT50
    /// provider.
    /// </summary>
    private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
    private const int LOGON32_PROVIDER_WINNT50 = 3;

    // The names DhcpGetOptionInfoV5 gives for option codes are looked up once per code and kept.
    private readonly Dictionary<uint, string> _optionNames = new();

    /// <summary>
    /// Credentials are used only for a remote server; for this machine, user and password are
    /// ignored and calls run as the current identity.
    /// </summary>
    internal DhcpsapiBackend(string server, string? user, SecureString? password)
    {
        bool remote = !CimDhcpBackend.TargetsThisMachine(server);
        IsLocal = !remote;
        // Null stands for the local machine in every dhcpsapi call that follows, so a remote name
        // is trimmed and stored only when it is needed.
        _server = remote ? server.Trim() : null;
        if (remote && !string.IsNullOrWhiteSpace(user) && password is not null)
            _token = Logon(user, password);

        // A throwaway call pins down whether the server is actually there before the first real one
        // reports something less plain.
        uint rc = Run(() => DhcpsapiInterop.DhcpGetVersion(_server, out _, out _));
        // Any non-success code from the probe, including an access failure caused by the
        // credentials, becomes DhcpUnavailableException, so a constructed instance has answered at
        // least once.
        if (rc != DhcpsapiInterop.ERROR_SUCCESS)
            throw new DhcpUnavailableException(
                $"Cannot reach the DHCP server on {(remote ? server : "this machine")} over RPC. The DHCP Server role must be installed and running, and the RPC endpoint mapper (TCP/135 plus the dynamic range) must be reachable. {Describe(rc)}");
    }

    /// <summary>
    /// True when the constructor judged the server name to be this machine; in that case _server is
    /// null and no token exists.
    /// </summary>
    public bool IsLocal { get; }

    // -------- connection --------------------------------------------------

    /// <summary>Logs an account on for network use, which prepares its credentials for the RPC.</summary>
    private static SafeAccessTokenHandle Logon(string user, SecureString password)
    {
        string? domain = ".";
        string name = user;
        int slash = user.IndexOf('\\');
        if (slash > 0)
        {
            domain = user[..slash];
            name = user[(slash + 1)..];
        }
        else if (user.Contains('@'))
        {
            domain = string.Empty;            // UPN form carries its domain in the name itself
        }

        // The finally block zeroes and frees this copy of the clear-text password even when
        // LogonUser fails and an exception is thrown.
        nint secret = Marshal.SecureStringToGlobalAllocUnicode(password);
        try
        {
            if (!LogonUser(name, string.IsNullOrEmpty(domain) ? null : domain, secret,
                    LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out SafeAccessTokenHandle token))
                throw new DhcpUnavailableException(
                    $"That account could not be prepared for the connection: {new Win32Exception(Marshal.GetLastWin32Error()).Message}");
            // The caller owns the returned token; the constructor stores it in _token, where
            // Dispose releases it.
            return token;
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(secret);
        }
    }

    /// <summary>Runs a call as the account the connection was made as, when there is one.</summary>
    private T Run<T>(Func<T> call) =>
        _token is null ? call() : WindowsIdentity.RunImpersonated(_token, call);

    // -------- server & scopes ---------------------------------------------

    public DhcpServerInfo GetServerInfo()
    {
        // These are captured by the lambda and written through its out parameters, so they hold
        // the version once Run returns.
        uint major = 0, minor = 0;
        // The return code is discarded; on failure both values stay 0, and the Version line below
        // turns that into an empty string instead of "0.0".
        _ = Run(() => DhcpsapiInterop.DhcpGetVersion(_server, out major, out minor));
        var subnets = EnumSubnetAddresses();
        return new DhcpServerInfo
        {
            Name = _server ?? Environment.MachineName,
            Version = major == 0 && minor == 0 ? string.Empty : $"{major}.{minor}",
            ScopeCount = subnets.Count,
        };
    }

    /// <summary>
    /// Statistics are fetched once and shared by every scope read in the loop, rather than re-read
    /// per scope.
    /// </summary>
    public List<DhcpScope> ListScopes()
    {
        var stats = ReadStatistics();
        var scopes = new List<DhcpScope>();
        // A scope that disappears between the enumeration and its own read makes ReadScope return
        // null and is left out rather than failing the list.
        foreach (uint subnet in EnumSubnetAddresses())
        {
            DhcpScope? scope = ReadScope(subnet, stats);
            if (scope is not null) scopes.Add(scope);
        }
        // The enumeration keeps no settled order between the two calls it is made of.
        scopes.Sort((a, b) => DhcpsapiInterop.ToDword(a.ScopeId).CompareTo(DhcpsapiInterop.ToDword(b.ScopeId)));
        return scopes;
    }

    public DhcpScope? GetScope(string scopeId)
    {
        // A zero result is treated as no usable scope id, and null is returned without calling the
        // server.
        uint subnet = DhcpsapiInterop.ToDword(scopeId);
        return subnet == 0 ? null : ReadScope(subnet, ReadStatistics());
    }

    /// <summary>Every scope the server holds, by its network address.</summary>
    private List<uint> EnumSubnetAddresses()
    {
        var subnets = new List<uint>();
        // Resume handle that the server advances on each page; it starts at 0 for the first page.
        uint resume = 0;
        while (true)
        {
            nint buffer = nint.Zero;
            uint read = 0, total = 0;
            // 65536 is the preferred maximum size in bytes of each returned page, not a count of
            // scopes.
            uint rc = Run(() => DhcpsapiInterop.DhcpEnumSubnets(_server, ref resume, 65536u,
                out buffer, out read, out total));
            // Either "no more items" or a success with zero entries ends the loop; the buffer is
            // still freed in case the call allocated one.
            if (rc == DhcpsapiInterop.ERROR_NO_MORE_ITEMS || (rc == DhcpsapiInterop.ERROR_SUCCESS && read == 0))
            {
                Free(buffer);
                break;
            }
            // MORE_DATA means this page holds entries and another page follows; any other code
            // aborts the listing with an exception.
            if (rc is not DhcpsapiInterop.ERROR_SUCCESS and not DhcpsapiInterop.ERROR_MORE_DATA)
            {
                Free(buffer);
                throw Fail("list the scopes", rc);
            }
            try
            {
                // The array's elements are packed 4-byte subnet addresses, hence the i * 4 offset;
                // each signed Int32 read is reinterpreted as uint.
                var array = Marshal.PtrToStructure<DhcpsapiInterop.DHCP_IP_ARRAY>(buffer);
                for (int i = 0; i < (long)array.NumElements; i++)
                    subnets.Add((uint)Marshal.ReadInt32(array.Elements, i * 4));
            }
            finally { Free(buffer); }
            // Plain success marks the last page; after MORE_DATA the loop repeats with the
            // advanced resume handle.
            if (rc == DhcpsapiInterop.ERROR_SUCCESS) break;
        }
        return subnets;
    }

    /// <summary>Reads a scope's settings, counts and range. Null when the server no longer has it.</summary>
    private DhcpScope? ReadScope(uint subnet, Dictionary<uint, DhcpsapiInterop.SCOPE_MIB_INFO> stats)
    {
        nint buffer = nint.Zero;
        // Any failure, typically a scope removed since it was enumerated, yields null instead of
        // an exception.
        if (Run(() => DhcpsapiInterop.DhcpGetSubnetInfo(_server, subnet, out buffer)) != DhcpsapiInterop.ERROR_SUCCESS)
        {
            Free(buffer);
            return null;
        }
        try
        {
            var info = Marshal.PtrToStructure<DhcpsapiInterop.DHCP_SUBNET_INFO>(buffer);
            var scope = new DhcpScope
            {
                ScopeId = DhcpsapiInterop.ToAddress(info.SubnetAddress),
                Name = DhcpsapiInterop.ReadString(info.SubnetName) ?? string.Empty,
                Description = DhcpsapiInterop.ReadString(info.SubnetComment) ?? string.Empty,
                SubnetMask = DhcpsapiInterop.ToMask(info.SubnetMask),
                State = info.SubnetState == DhcpsapiInterop.DhcpSubnetState.Enabled ||
                        info.SubnetState == DhcpsapiInterop.DhcpSubnetState.EnabledSwitched
                    ? "Active" : "Inactive",
                ScopeType = "Dhcp",
            };

            // The range and the lease time are not on the subnet record. They are read from its range
            // elements and from the lease-time option.
            var (startRange, endRange) = ReadRange(subnet);
            scope.StartRange = startRange;
            scope.EndRange = endRange;
            scope.LeaseDuration = ReadLeaseDuration(subnet);

            // Scopes missing from the statistics keep HasStatistics false and zero counts.
            if (stats.TryGetValue(subnet, out var mib))
            {
                scope.HasStatistics = true;
                scope.AddressesInUse = (int)mib.NumAddressesInUse;
                scope.AddressesFree = (int)mib.NumAddressesFree;
                // Counting reservations lists them fully, which costs a further element
                // enumeration and one client lookup per reservation for every scope that has
                // statistics.
                scope.Reserved = ListReservations(scope.ScopeId).Count;
                // The sum is taken as long so two large uint counts cannot wrap. For example, 30
                // in use and 70 free gives a size of 100 and 30.0 percent; a size of 0 gives 0
                // rather than dividing by zero.
                long size = (long)mib.NumAddressesInUse + mib.NumAddressesFree;
                scope.PercentageInUse = size == 0 ? 0 : Math.Round(mib.NumAddressesInUse * 100.0 / size, 1);
            }
            return scope;
        }
        finally { Free(buffer); }
    }

    /// <summary>The address range a scope was built over.</summary>
    private (string Start, string End) ReadRange(uint subnet)
    {
        uint start = 0, end = 0;
        foreach (var element in EnumElements(subnet, DhcpsapiInterop.DhcpSubnetElementType.IpRangesDhcpBootp)
                     .Concat(EnumElements(subnet, DhcpsapiInterop.DhcpSubnetElementType.IpRanges)))
        {
            if (element.Element == nint.Zero) continue;
            var range = Marshal.PtrToStructure<DhcpsapiInterop.DHCP_IP_RANGE>(element.Element);
            // Start uses 0 as "not yet set", so the first range always sets it; addresses are
            // compared as numbers, not as text.
            if (start == 0 || range.StartAddress < start) start = range.StartAddress;
            if (range.EndAddress > end) end = range.EndAddress;
        }
        // With no ranges found, both ends are reported as empty strings rather than as 0.0.0.0.
        return start == 0 && end == 0
            ? (string.Empty, string.Empty)
            : (DhcpsapiInterop.ToAddress(start), DhcpsapiInterop.ToAddress(end));
    }

    /// <summary>The lease time a scope's clients are given, from option 51 on the scope or else the server.</summary>
    private TimeSpan ReadLeaseDuration(uint subnet)
    {
        // Option 51 holds the lease time in seconds; for example, 691200 becomes 8 days.
        uint? seconds = ReadDwordOption(subnet, 51u);
        // The server-wide fallback is what a scope with nothing of its own works from.
        seconds ??= ReadDwordOption(null, 51u);
        // When neither the scope nor the server sets the option, the duration is reported as zero.
        return seconds.HasValue ? TimeSpan.FromSeconds(seconds.Value) : TimeSpan.Zero;
    }

    /// <summary>A DWORD scope-or-server option's value, or null when it is not set.</summary>
    private uint? ReadDwordOption(uint? subnet, uint optionId)
    {
        // Options are read from the scope when subnet has a value and from the server-wide set
        // when it is null; the first matching option whose text parses as a uint wins.
        foreach (var option in ReadOptions(subnet))
            if (option.OptionId == optionId && uint.TryParse(option.Value, out uint value)) return value;
        return null;
    }

    // -------- leases ------------------------------------------------------

    public List<DhcpLease> ListLeases(string scopeId)
    {
        uint subnet = DhcpsapiInterop.ToDword(scopeId);
        if (subnet == 0) return new List<DhcpLease>();

        // Reserved addresses are gathered up front into a set, so each lease can be checked for a
        // reservation without a server call.
        var reserved = new HashSet<uint>(ReadReservedAddresses(subnet));

        var leases = new List<DhcpLease>();
        uint resume = 0;
        while (true)
        {
            nint buffer = nint.Zero;
            uint read = 0, total = 0;
            // Paging works as in EnumSubnetAddresses: MORE_DATA loops with the advanced resume
            // handle, and success or "no more items" stops.
            uint rc = Run(() => DhcpsapiInterop.DhcpEnumSubnetClientsV4(_server, subnet, ref resume,
                65536u, out buffer, out read, out total));
            if (rc == DhcpsapiInterop.ERROR_NO_MORE_ITEMS || (rc == DhcpsapiInterop.ERROR_SUCCESS && read == 0))
            {
                Free(buffer);
                break;
            }
            if (rc is not DhcpsapiInterop.ERROR_SUCCESS and not DhcpsapiInterop.ERROR_MORE_DATA)
            {
                Free(buffer);
                throw Fail($"list the leases in {scopeId}", rc);
            }
            try
            {
                var array = Marshal.PtrToStructure<DhcpsapiInterop.DHCP_CLIENT_INFO_ARRAY_V4>(buffer);
                for (int i = 0; i < (long)array.NumElements; i++)
                {
                    // Clients is an array of pointers to per-client structures, so it is stepped
                    // by pointer size and null entries are skipped.
                    nint item = Marshal.ReadIntPtr(array.Clients, i * nint.Size);
                    if (item == nint.Zero) continue;
                    var client = Marshal.PtrToStructure<DhcpsapiInterop.DHCP_CLIENT_INFO_V4>(item);
                    leases.Add(ToLease(scopeId, client, reserved.Contains(client.ClientIpAddress)));
                }
            }
            finally { Free(buffer); }
            if (rc == DhcpsapiInterop.ERROR_SUCCESS) break;
        }
        leases.Sort((a, b) => DhcpsapiInterop.ToDword(a.IPAddress).CompareTo(DhcpsapiInterop.ToDword(b.IPAddress)));
        return leases;
    }

    /// <summary>
    /// A reservation counts as active only when its client record carries an expiry date; a lease
    /// that is not reserved is always reported as "Active", whatever its expiry.
    /// </summary>
    private static DhcpLease ToLease(string scopeId, DhcpsapiInterop.DHCP_CLIENT_INFO_V4 client, bool isReservation)
    {
        DateTime? expires = DhcpsapiInterop.ReadDate(client.ClientLeaseExpires);
        return new DhcpLease
        {
            ScopeId = scopeId,
            IPAddress = DhcpsapiInterop.ToAddress(client.ClientIpAddress),
            ClientId = DhcpsapiInterop.ReadMac(client.ClientHardwareAddress),
            HostName = DhcpsapiInterop.ReadString(client.ClientName) ?? string.Empty,
            Description = DhcpsapiInterop.ReadString(client.ClientComment) ?? string.Empty,
            AddressState = isReservation
                ? (expires.HasValue ? "ActiveReservation" : "InactiveReservation")
                : "Active",
            LeaseExpiryTime = expires,
            ServerIP = DhcpsapiInterop.ToAddress(client.OwnerHost.IpAddress),
        };
    }

    // -------- reservations ------------------------------------------------

    public List<DhcpReservation> ListReservations(string scopeId)
    {
        // A scope id that converts to zero gives an empty list without calling the server.
        uint subnet = DhcpsapiInterop.ToDword(scopeId);
        if (subnet == 0) return new List<DhcpReservation>();

        var reservations = new List<DhcpReservation>();
        foreach (var element in EnumElements(subnet, DhcpsapiInterop.DhcpSubnetElementType.ReservedIps))
        {
            if (element.Element == nint.Zero) continue;
            var reservation = Marshal.PtrToStructure<DhcpsapiInterop.DHCP_IP_RESERVATION_V4>(element.Element);

            // ReservedForClient points to a binary-data structure holding the client id bytes;
            // those are read as a MAC and then passed through StripReservationUid with the subnet.
            string clientId = reservation.ReservedForClient == nint.Zero
                ? string.Empty
                : DhcpsapiInterop.StripReservationUid(
                    DhcpsapiInterop.ReadMac(Marshal.PtrToStructure<DhcpsapiInterop.DHCP_BINARY_DATA>(reservation.ReservedForClient)),
                    subnet);

            // The state starts inactive and is raised to active below only if the client record
            // behind the address has an expiry date.
            var item = new DhcpReservation
            {
                ScopeId = scopeId,
                IPAddress = DhcpsapiInterop.ToAddress(reservation.ReservedIpAddress),
                ClientId = clientId,
                ReservationType = reservation.bAllowedClientTypes switch
                {
                    DhcpsapiInterop.CLIENT_TYPE_DHCP => "Dhcp",
                    DhcpsapiInterop.CLIENT_TYPE_BOOTP => "Bootp",
                    _ => "Both",
                },
                AddressState = "InactiveReservation",
            };

            // The name and comment of a reservation are kept on the client record behind its address,
            // so they are read back from there.
            if (TryGetClient(reservation.ReservedIpAddress, out var client, out nint rawClient))
            {
                try
                {
                    // The client's text fields are read while rawClient is still allocated, and
                    // the finally block frees that buffer whether or not reading succeeds.
                    item.Name = DhcpsapiInterop.ReadString(client.ClientName) ?? string.Empty;
                    item.Description = DhcpsapiInterop.ReadString(client.ClientComment) ?? string.Empty;
                    if (DhcpsapiInterop.ReadDate(client.ClientLeaseExpires).HasValue)
                        item.AddressState = "ActiveReservation";
                }
                finally { Free(rawClient); }
            }
            reservations.Add(item);
        }
        reservations.Sort((a, b) => DhcpsapiInterop.ToDword(a.IPAddress).CompareTo(DhcpsapiInterop.ToDword(b.IPAddress)));
        return reservations;
    }

    /// <summary>The addresses reserved in a scope.</summary>
    private List<uint> ReadReservedAddresses(uint subnet)
    {
        // Only the addresses are taken, with no per-reservation client lookups, which keeps this
        // lighter than ListReservations for marking leases.
        var addresses = new List<uint>();
        foreach (var element in EnumElements(subnet, DhcpsapiInterop.DhcpSubnetElementType.ReservedIps))
        {
            if (element.Element == nint.Zero) continue;
            addresses.Add(Marshal.PtrToStructure<DhcpsapiInterop.DHCP_IP_RESERVATION_V4>(element.Element).ReservedIpAddress);
        }
        return addresses;
    }

    public DhcpReservation? CreateReservation(string scopeId, string ipAddress, string? clientId, string? name, string? description)
    {
        uint subnet = DhcpsapiInterop.ToDword(scopeId);
        uint address = DhcpsapiInterop.ToDword(ipAddress);
        // A zero scope or address, or a client id that gives no bytes, returns null before
        // anything is allocated or sent.
        if (subnet == 0 || address == 0) return null;

        byte[] mac = MacBytes(clientId);
        if (mac.Length == 0) return null;

        // Three unmanaged blocks are chained: the MAC bytes, a binary-data structure pointing at
        // them, and a reservation pointing at that structure; the element passed to the server
        // points at the reservation.
        nint macPtr = Marshal.AllocHGlobal(mac.Length);
        nint clientPtr = Marshal.AllocHGlobal(Marshal.SizeOf<DhcpsapiInterop.DHCP_BINARY_DATA>());
        nint reservationPtr = Marshal.AllocHGlobal(Marshal.SizeOf<DhcpsapiInterop.DHCP_IP_RESERVATION_V4>());
        try
        {
            Marshal.Copy(mac, 0, macPtr, mac.Length);
            // The blocks were just allocated and hold no earlier structure, so StructureToPtr is
            // told not to free old contents.
            Marshal.StructureToPtr(new DhcpsapiInterop.DHCP_BINARY_DATA { DataLength = (uint)mac.Length, Data = macPtr }, clientPtr, false);
            Marshal.StructureToPtr(new DhcpsapiInterop.DHCP_IP_RESERVATION_V4
            {
                ReservedIpAddress = address,
                ReservedForClient = clientPtr,
                bAllowedClientTypes = DhcpsapiInterop.CLIENT_TYPE_BOTH,
            }, reservationPtr, false);

            var element = new DhcpsapiInterop.DHCP_SUBNET_ELEMENT_DATA_V5
            {
                ElementType = DhcpsapiInterop.DhcpSubnetElementType.ReservedIps,
                Element = reservationPtr,
            };
            // Every reservation made here allows both DHCP and BOOTP clients.
            uint rc = Run(() => DhcpsapiInterop.DhcpAddSubnetElementV5(_server, subnet, ref element));
            if (rc != DhcpsapiInterop.ERROR_SUCCESS) throw Fail($"reserve {ipAddress} in {scopeId}", rc);

            // The name and comment are written onto the client record behind the reserved address.
            if (!string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(description))
                SetClientText(address, DhcpsapiInterop.ToDword(GetScope(scopeId)?.SubnetMask ?? string.Empty), mac, name, description);
        }
        finally
        {
            // The blocks are freed in the finally block, so they are released even when the add
            // fails and an exception is thrown.
            Marshal.FreeHGlobal(reservationPtr);
            Marshal.FreeHGlobal(clientPtr);
            Marshal.FreeHGlobal(macPtr);
        }

        // The address is normalised through ToAddress before matching, so the result is the
        // reservation as the server now reports it, or null if it does not appear.
        return ListReservations(scopeId).FirstOrDefault(r => string.Equals(r.IPAddress, DhcpsapiInterop.ToAddress(address), StringComparison.OrdinalIgnoreCase));
    }

    public bool DeleteReservation(string scopeId, string ipAddress)
    {
        uint subnet = DhcpsapiInterop.ToDword(scopeId);
        uint address = DhcpsapiInterop.ToDword(ipAddress);
        // Invalid input returns false without touching the server.
        if (subnet == 0 || address == 0) return false;

        // Removal names the reservation by its client's MAC, so the existing one is read back first.
        var existing = ListReservations(scopeId).FirstOrDefault(r => string.Equals(r.IPAddress, ipAddress, StringComparison.OrdinalIgnoreCase));
        if (existing is null) return false;
        byte[] mac = MacBytes(existing.ClientId);

        // An empty MAC still gets a one-byte block so the allocation is never zero-sized, while
        // DataLength stays 0.
        nint macPtr = Marshal.AllocHGlobal(mac.Length == 0 ? 1 : mac.Length);
        nint clientPtr = Marshal.AllocHGlobal(Marshal.SizeOf<DhcpsapiInterop.DHCP_BINARY_DATA>());
        nint reservationPtr = Marshal.AllocHGlobal(Marshal.SizeOf<DhcpsapiInterop.DHCP_IP_RESERVATION_V4>());
        try
        {
            if (mac.Length > 0) Marshal.Copy(mac, 0, macPtr, mac.Length);
            Marshal.StructureToPtr(new DhcpsapiInterop.DHCP_BINARY_DATA { DataLength = (uint)mac.Length, Data = macPtr }, clientPtr, false);
            Marshal.StructureToPtr(new DhcpsapiInterop.DHCP_IP_RESERVATION_V4
            {
                ReservedIpAddress = address,
                ReservedForClient = clientPtr,
                bAllowedClientTypes = DhcpsapiInterop.CLIENT_TYPE_BOTH,
            }, reservationPtr, false);

            var element = new DhcpsapiInterop.DHCP_SUBNET_ELEMENT_DATA_V5
            {
                ElementType = DhcpsapiInterop.DhcpSubnetElementType.ReservedIps,
                Element = reservationPtr,
            };
            // A "not a reservation" reply is accepted as if the reservation were already gone;
            // every other non-success code throws.
            uint rc = Run(() => DhcpsapiInterop.DhcpRemoveSubnetElementV5(_server, subnet, ref element, DhcpsapiInterop.DhcpForceFlag.FullForce));
            if (rc is not DhcpsapiInterop.ERROR_SUCCESS and not DhcpsapiInterop.ERROR_DHCP_NOT_RESERVED_CLIENT)
                throw Fail($"remove the reservation for {ipAddress}", rc);
        }
        finally
        {
            Marshal.FreeHGlobal(reservationPtr);
            Marshal.FreeHGlobal(clientPtr);
            Marshal.FreeHGlobal(macPtr);
        }
        // The outcome is judged by listing again, so true means the address no longer appears
        // among the scope's reservations.
        return !ListReservations(scopeId).Any(r => string.Equals(r.IPAddress, ipAddress, StringComparison.OrdinalIgnoreCase));
    }

    public bool DeleteLease(string scopeId, string ipAddress)
    {
        // Only the address selects the lease to delete; scopeId is used only by the check after
        // the call.
        uint address = DhcpsapiInterop.ToDword(ipAddress);
        if (address == 0) return false;

        // The search structure comes from AllocHGlobal, so it is freed with FreeHGlobal as soon as
        // the call returns.
        nint search = DhcpsapiInterop.BuildSearchByIp(address);
        uint rc;
        try { rc = Run(() => DhcpsapiInterop.DhcpDeleteClientInfo(_server, search)); }
        finally { Marshal.FreeHGlobal(search); }

        // A lease that has already lapsed is gone all the same.
        if (rc is not DhcpsapiInterop.ERROR_SUCCESS and not DhcpsapiInterop.ERROR_DHCP_JET_ERROR and not DhcpsapiInterop.ERROR_DHCP_RESERVED_CLIENT)
            throw Fail($"release the lease on {ipAddress}", rc);
        // Because database and reserved-client errors are not thrown, the result comes from
        // re-listing; for example, a reserved address whose lease is still listed returns false.
        return !ListLeases(scopeId).Any(l => string.Equals(l.IPAddress, ipAddress, StringComparison.OrdinalIgnoreCase));
    }

    // -------- options -----------------------------------------------------

    public List<DhcpOption> ListOptions(string scopeId) =>
        ReadOptions(DhcpsapiInterop.ToDword(scopeId));

    /// <summary>
    /// A zeroed scope-info structure naming one scope, or the server-wide values when there is none.
    /// </summary>
    private static nint BuildScopeInfo(uint? subnet)
    {
        // The union after the scope type is sized by its widest arm, a pointer.
        int size = DhcpsapiInterop.ElementUnionOffset + nint.Size;
        // Every byte is zeroed first, so the unused part of the union is defined; the first Int32
        // is the scope type and the union holds the subnet for a scope. The caller frees the block
        // with FreeHGlobal.
        nint info = Marshal.AllocHGlobal(size);
        for (int i = 0; i < size; i++) Marshal.WriteByte(info, i, 0);
        Marshal.WriteInt32(info, 0, subnet is null ? (int)DhcpsapiInterop.DhcpOptionScopeType.GlobalOptions : (int)DhcpsapiInterop.DhcpOptionScopeType.SubnetOptions);
        if (subnet is not null)
            Marshal.WriteInt32(info, DhcpsapiInterop.ElementUnionOffset, (int)subnet.Value);
        return info;
    }

    /// <summary>
    /// Finds the client an address is leased or reserved to.
    /// </summary>
    private bool TryGetClient(uint address, out DhcpsapiInterop.DHCP_CLIENT_INFO_V4 client, out nint raw)
    {
        // The search block is always freed in the finally block; the client buffer is not, because
        // the caller still needs it.
        nint search = DhcpsapiInterop.BuildSearchByIp(address);
        nint unmanaged = nint.Zero;
        try
        {
            // A success that returns no buffer counts as not found as well.
            if (Run(() => DhcpsapiInterop.DhcpGetClientInfoV4(_server, search, out unmanaged)) != DhcpsapiInterop.ERROR_SUCCESS
                || unmanaged == nint.Zero)
            {
                // On failure any buffer the call did return is freed here, and the out values are
                // cleared so the caller has nothing to free.
                Free(unmanaged);
                client = default;
                raw = nint.Zero;
                return false;
            }
            client = Marshal.PtrToStructure<DhcpsapiInterop.DHCP_CLIENT_INFO_V4>(unmanaged);
            // On success the caller must free raw after reading the client's pointer fields, which
            // point to data the call returned.
            raw = unmanaged;
            return true;
        }
        finally { Marshal.FreeHGlobal(search); }
    }

    // -------- shared -----------------------------------------------------

    public void Dispose() => _token?.Dispose();

    /// <summary>
    /// The hex digits of a MAC, however it is separated, taken as the bytes they spell.
    /// An odd count of digits gives no bytes.
    /// </summary>
    private static byte[] MacBytes(string? clientId)
    {
        // Only hex digits are kept, so "00-15-5D-01-02-03", "00:15:5d:01:02:03" and "00155D010203"
        // all give the same 6 bytes, while "ABC", with 3 digits, gives none.
        string hex = new(clientId?.Where(Uri.IsHexDigit).ToArray() ?? Array.Empty<char>());
        if (hex.Length == 0 || hex.Length % 2 != 0) return Array.Empty<byte>();
        byte[] bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
    }

    /// <summary>
    /// Wraps Describe's text in an InvalidOperationException naming the action that was refused.
    /// </summary>
    private static Exception Fail(string what, uint rc) =>
        new InvalidOperationException($"The DHCP server refused to {what}: {Describe(rc)}");

    /// <summary>Names an error the service returns, falling back to the system's text for an unknown code.</summary>
    internal static string Describe(uint rc) => rc switch
    {
        DhcpsapiInterop.ERROR_SUCCESS => "no error",
        DhcpsapiInterop.ERROR_DHCP_SUBNET_NOT_PRESENT => "that scope is not on this server (20005).",
        DhcpsapiInterop.ERROR_DHCP_JET_ERROR => "the server's database has no such record, or could not read it (20013).",
        DhcpsapiInterop.ERROR_DHCP_ELEMENT_CANT_REMOVE => "the server will not remove that element - an address of it is leased out (20007).",
        DhcpsapiInterop.ERROR_DHCP_NOT_RESERVED_CLIENT => "that address is not a reservation (20018).",
        DhcpsapiInterop.ERROR_DHCP_RESERVED_CLIENT => "that address is a reservation, so its lease cannot be released (20019).",
        _ => $"{new Win32Exception((int)rc).Message} ({rc})",
    };
}
