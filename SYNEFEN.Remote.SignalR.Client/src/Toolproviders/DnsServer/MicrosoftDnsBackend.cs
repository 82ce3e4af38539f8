using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Security;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.DnsServer;

/// <summary>
/// Talks to the Microsoft DNS Server management objects
/// (<c>root\MicrosoftDNS</c>).
///
/// Those objects are the documented, supported management interface for the DNS
/// Server role on Windows. They exist on the DNS Server itself.
///
/// Remote access is classic WMI over DCOM — TCP/135 plus the dynamic RPC range.
/// That is why the module says so up front instead of discovering it later: when
/// the firewall is in the way the failure is a WMI one, and naming DCOM as the
/// thing to check is far more use than a bare RPC message.
///
/// Creating or replacing records goes through each record class's
/// <c>CreateInstanceFromPropertyData</c> / <c>Modify</c> methods, so A, CNAME,
/// TXT, MX and NS all go through one path. Only the payload property differs
/// per type, and <see cref="DnsRecordTypes"/> owns that mapping.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class MicrosoftDnsBackend : IDnsBackend, IDisposable
{
    private readonly ManagementScope _scope;
    private string? _serverName;

    /// <summary>Modify method name per WMI class, as the class itself spells
    /// it; raw WMI method names are case-sensitive.</summary>
    private readonly Dictionary<string, string> _modifyNames =
        new(StringComparer.OrdinalIgnoreCase);

    internal MicrosoftDnsBackend(string server, string? user, SecureString? password)
    {
        bool remote = !TargetsThisMachine(server);
        IsLocal = !remote;

        string path = remote
            ? $@"\\{server.Trim()}\root\MicrosoftDNS"
            : @"\\.\root\MicrosoftDNS";

        ConnectionOptions? options = null;
        // Credentials are attached only for a remote target, and only when both a user and a
        // password are given. Otherwise the current identity is used.
        if (remote && !string.IsNullOrWhiteSpace(user) && password is not null)
        {
            options = new ConnectionOptions
            {
                Username = user,
                SecurePassword = password,
                Impersonation = ImpersonationLevel.Impersonate,
                Authentication = AuthenticationLevel.PacketPrivacy
            };
        }

        // No connection is made until Connect below is called.
        _scope = options is null ? new ManagementScope(path) : new ManagementScope(path, options);

        try
        {
            _scope.Connect();
        }
        catch (Exception ex)
        {
            // Any connection failure is rewrapped so the message names the role and DCOM as the
            // things to check.
            throw new DnsUnavailableException(
                "Cannot reach the DNS management interface on " +
                (remote ? server : "this machine") +
                ". The DNS Server role must be installed and running, and DCOM " +
                "(TCP/135 plus the dynamic RPC range) must be reachable. " + ex.Message,
                ex);
        }
    }

    internal bool IsLocal { get; }

    internal static bool TargetsThisMachine(string? server)
    {
        if (string.IsNullOrWhiteSpace(server)) return true;
        // Leading backslashes are stripped, so "\\host" and "host" are treated alike. This
        // machine's FQDN also counts through the MachineName prefix check.
        var s = server.Trim().TrimStart('\\');
        return s.Length == 0 ||
               s == "." ||
               s.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               s == "127.0.0.1" ||
               s == "::1" ||
               s.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
               s.StartsWith(Environment.MachineName + ".", StringComparison.OrdinalIgnoreCase);
    }

    public string ServerName
    {
        get
        {
            if (_serverName is not null) return _serverName;
            // Only the first server instance is read.
            foreach (ManagementObject o in Query("SELECT Name FROM MicrosoftDNS_Server"))
                using (o)
                {
                    _serverName = o["Name"] as string;
                    break;
                }

            if (string.IsNullOrEmpty(_serverName))
                throw new DnsUnavailableException(
                    "The DNS server did not report its own name; the DNS Server service may not be running.",
                    null);
            return _serverName;
        }
    }

    public DnsServerInfo GetServerInfo()
    {
        var info = new DnsServerInfo();

        foreach (ManagementObject o in Query("SELECT * FROM MicrosoftDNS_Server"))
            using (o)
            {
                info.Name = o["Name"] as string ?? string.Empty;
                info.Version = FormatVersion(o["Version"]);
                break;
            }

        if (string.IsNullOrEmpty(info.Name))
            throw new DnsUnavailableException(
                "The DNS Server role does not appear to be installed on this host.", null);

        info.ZoneCount = ListZones().Count;
        return info;
    }

    /// <summary>The DNS server packs its version into one word: the low byte,
    /// the next byte and the high sixteen bits are printed in that order.</summary>
    private static string FormatVersion(object? raw)
    {
        if (raw is null) return string.Empty;
        try
        {
            uint v = Convert.ToUInt32(raw, CultureInfo.InvariantCulture);
            // Example: a raw value of 0x23F00A06 prints as "6.10.9200", because the low byte is 6,
            // the next byte is 0x0A (10) and the high sixteen bits are 0x23F0 (9200).
            return $"{v & 0xFF}.{(v >> 8) & 0xFF}.{(v >> 16) & 0xFFFF}";
        }
        catch
        {
            return raw.ToString() ?? string.Empty;
        }
    }

    public List<DnsZone> ListZones()
    {
        var result = new List<DnsZone>();
        foreach (ManagementObject o in Query("SELECT * FROM MicrosoftDNS_Zone"))
            using (o)
                result.Add(ToZone(o));

        // Zones are sorted ordinal and case-insensitive, so the order does not depend on the
        // culture.
        result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return result;
    }

    public DnsZone? GetZone(string zoneName)
    {
        foreach (ManagementObject o in Query(
                     "SELECT * FROM MicrosoftDNS_Zone WHERE Name=" + Wql(zoneName)))
            using (o)
            {
                var zone = ToZone(o);
                // The default TTL needs a second query against the SOA class.
                zone.DefaultTtl = ReadZoneDefaultTtl(zoneName);
                return zone;
            }
        return null;
    }

    /// <summary>The zone-wide default TTL lives on the zone's SOA record, in the
    /// SOA record class.</summary>
    private uint ReadZoneDefaultTtl(string zoneName)
    {
        foreach (ManagementObject o in Query(
                     "SELECT MinimumTTL FROM MicrosoftDNS_SOAType WHERE ContainerName=" + Wql(zoneName)))
            using (o)
                return ToUInt(o["MinimumTTL"]);
        // A zone without an SOA instance reports a default TTL of 0.
        return 0;
    }

    private static DnsZone ToZone(ManagementObject o) => new()
    {
        Name = o["Name"] as string ?? string.Empty,
        ZoneType = ZoneTypeName(o["ZoneType"]),
        DsIntegrated = ToBool(o["DsIntegrated"]),
        Reverse = ToBool(o["Reverse"]),
        AllowUpdate = ToUInt(o["AllowUpdate"]),
        Aging = ToBool(o["Aging"]),
        Paused = ToBool(o["Paused"]),
        DataFile = o["DataFile"] as string ?? string.Empty
    };

    /// <summary>
    /// Codes outside 0–4 map to "unknown" instead of throwing.
    /// </summary>
    private static string ZoneTypeName(object? raw) => ToUInt(raw) switch
    {
        0 => "cache",
        1 => "primary",
        2 => "secondary",
        3 => "stub",
        4 => "forwarder",
        _ => "unknown"
    };

    public List<DnsRecord> ListRecords(string zoneName)
    {
        var records = new List<DnsRecord>();
        foreach (ManagementObject o in Query(
                     "SELECT * FROM MicrosoftDNS_ResourceRecord WHERE ContainerName=" + Wql(zoneName)))
            using (o)
                records.Add(ToRecord(o));
        return records;
    }

    public List<DnsRecord> ListPointers()
    {
        var records = new List<DnsRecord>();
        foreach (ManagementObject o in Query("SELECT * FROM MicrosoftDNS_PTRType"))
            using (o)
                records.Add(ToRecord(o));
        return records;
    }

    private static DnsRecord ToRecord(ManagementObject o)
    {
        string wmiClass = o["__CLASS"] as string ?? string.Empty;
        return new DnsRecord
        {
            Zone = o["ContainerName"] as string ?? string.Empty,
            OwnerName = o["OwnerName"] as string ?? string.Empty,
            Type = RecordTypeName(wmiClass),
            Ttl = ToUInt(o["TTL"]),
            Timestamp = ToUInt(o["Timestamp"]),
            Data = CleanData(wmiClass, o["RecordData"] as string),
            BackendClass = wmiClass
        };
    }

    /// <summary>
    /// The canonical record type behind a WMI class, taken from the class name.
    /// </summary>
    private static string RecordTypeName(string wmiClass)
    {
        if (string.IsNullOrEmpty(wmiClass)) return string.Empty;
        string t = wmiClass;
        if (t.StartsWith("MicrosoftDNS_", StringComparison.Ordinal))
            t = t.Substring("MicrosoftDNS_".Length);
        // The length check keeps a bare "Type" from becoming empty. Example: MicrosoftDNS_AAAAType
        // becomes "AAAA".
        if (t.EndsWith("Type", StringComparison.Ordinal) && t.Length > 4)
            t = t.Substring(0, t.Length - 4);
        return t.ToUpperInvariant();
    }

    /// <summary>
    /// WMI's <c>MicrosoftDNS_MXType.RecordData</c> carries a leading blank —
    /// <c>" 5 contoso.com"</c>. <c>TXTType.RecordData</c> wraps the string in
    /// quotation marks. Both are cleaned here, so everything downstream sees
    /// the same shape regardless of which record it came from.
    /// </summary>
    private static string CleanData(string wmiClass, string? raw)
    {
        string d = raw ?? string.Empty;

        if (wmiClass == "MicrosoftDNS_MXType")
            d = d.TrimStart();

        // A string of at least two characters is required, so a lone quote character is left as it
        // is.
        if (wmiClass == "MicrosoftDNS_TXTType" &&
            d.Length >= 2 && d[0] == '"' && d[d.Length - 1] == '"')
            d = d.Substring(1, d.Length - 2);

        return d;
    }

    public DnsRecord? FindRecord(string zone, string ownerName, string type, string data)
    {
        // Both sides are trimmed and lose any trailing dot before comparing, so "host.example."
        // matches "host.example".
        string wanted = ReverseName.Normalise(data);
        return FindByOwner(zone, ownerName).Find(r =>
            string.Equals(r.Type, type, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(ReverseName.Normalise(r.Data), wanted, StringComparison.OrdinalIgnoreCase));
    }

    public List<DnsRecord> FindByOwner(string zone, string ownerName)
    {
        var found = new List<DnsRecord>();
        foreach (ManagementObject o in Query(
                     "SELECT * FROM MicrosoftDNS_ResourceRecord WHERE ContainerName=" + Wql(zone) +
                     " AND OwnerName=" + Wql(ownerName)))
            using (o)
                found.Add(ToRecord(o));
        return found;
    }

    public DnsRecord CreateRecord(string zone, string ownerName, string type, uint? ttl, string data)
    {
        using var cls = ClassFor(DnsRecordTypes.WmiClassFor(type));
        using var inParams = cls.GetMethodParameters("CreateInstanceFromPropertyData");

        inParams["DnsServerName"] = ServerName;
        inParams["ContainerName"] = zone;
        inParams["OwnerName"] = ownerName;
        // 1 is the DNS IN class.
        inParams["RecordClass"] = 1u;

        // An unset TTL is simply not sent.
        if (ttl.HasValue) inParams["TTL"] = ttl.Value;

        // Only the type-specific payload properties differ between record classes. DnsRecordTypes
        // decides their names and values.
        foreach (var kv in DnsRecordTypes.PayloadFor(type, data))
            inParams[kv.Key] = kv.Value;

        // A failed invocation is tolerated; the record is re-read by name and
        // that result is what the caller gets.
        InvokeAndTolerate(() => cls.InvokeMethod("CreateInstanceFromPropertyData", inParams, null));

        // The caller gets whatever the re-read finds under the canonical form of the data, not the
        // method's output.
        return FindRecord(zone, ownerName, type, DnsRecordTypes.Canonical(type, data));
    }

    /// <summary>
    /// Replace a record's payload and TTL in place. The existing instance is
    /// located and modified rather than deleted and recreated.
    /// </summary>
    public DnsRecord ReplaceRecord(DnsRecord existing, uint ttl, string data)
    {
        using ManagementObject instance = Locate(existing)
            ?? throw new InvalidOperationException(
                "The record is no longer there; somebody else changed it. Refresh and try again.");

        // The method name must match the class's own spelling, because WMI method names are
        // case-sensitive.
        string method = ModifyMethodName(existing.BackendClass);
        using var inParams = instance.GetMethodParameters(method);
        inParams["TTL"] = ttl;

        foreach (var kv in DnsRecordTypes.PayloadFor(existing.Type, data))
            inParams[kv.Key] = kv.Value;

        // The outcome is judged only by the re-read below, because a throw here is swallowed.
        InvokeAndTolerate(() => instance.InvokeMethod(method, inParams, null));

        return FindRecord(existing.Zone, existing.OwnerName, existing.Type,
                          DnsRecordTypes.Canonical(existing.Type, data));
    }

    public bool DeleteRecord(DnsRecord existing)
    {
        using ManagementObject? instance = Locate(existing);
        // A record that can no longer be found counts as already deleted.
        if (instance is null) return true;

        // Trust the re-read over the result of the call.
        InvokeAndTolerate(() => { instance.Delete(); return null; });

        // Success means the re-read no longer finds the record, whatever the Delete call reported.
        return FindRecord(existing.Zone, existing.OwnerName, existing.Type, existing.Data) is null;
    }

    /// <summary>
    /// Locate the one record a description refers to, or null when it no longer
    /// matches anything — somebody else changed it after the caller looked at it.
    /// Matching compares the cleaned, normalised payload, so trailing-dot and
    /// TXT-quoting differences do not cause a miss.
    /// </summary>
    private ManagementObject? Locate(DnsRecord record)
    {
        // BackendClass is pasted into the FROM clause unquoted, so only letters, digits and
        // underscores are accepted. Anything else is treated as no match.
        if (!IsClassName(record.BackendClass)) return null;

        string wanted = ReverseName.Normalise(record.Data);
        foreach (ManagementObject o in Query(
                     $"SELECT * FROM {record.BackendClass} " +
                     $"WHERE ContainerName={Wql(record.Zone)} AND OwnerName={Wql(record.OwnerName)}"))
        {
            // The stored payload gets the same cleaning and normalising as record.Data. Without
            // it, MX blanks, TXT quotes and trailing dots would cause misses.
            string data = CleanData(record.BackendClass, o["RecordData"] as string);
            if (string.Equals(ReverseName.Normalise(data), wanted, StringComparison.OrdinalIgnoreCase))
                return o;
            // Non-matching instances are released here. The matching one is returned undisposed,
            // and the caller owns it.
            o.Dispose();
        }
        return null;
    }

    private static bool IsClassName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (char c in name)
            if (!char.IsLetterOrDigit(c) && c != '_') return false;
        return true;
    }

    /// <summary>
    /// Invoke a record-class method and treat a throw as non-fatal.
    /// </summary>
    private static void InvokeAndTolerate(Func<ManagementBaseObject?> call)
    {
        try
        {
            using ManagementBaseObject? result = call();
            // Any returned out-parameters are only disposed, never inspected.
            _ = result;
        }
        catch (ManagementException) { }
        catch (COMException) { }
    }

    private string ModifyMethodName(string wmiClass)
    {
        // The name is looked up once per class and then cached. Keys compare case-insensitively.
        if (_modifyNames.TryGetValue(wmiClass, out string? cached)) return cached;

        using ManagementClass cls = ClassFor(wmiClass);
        string name = "Modify";
        foreach (System.Management.MethodData m in cls.Methods)
        {
            // The method is found case-insensitively, but its exact spelling is kept. If none is
            // found, "Modify" is used.
            if (string.Equals(m.Name, "modify", StringComparison.OrdinalIgnoreCase))
            {
                name = m.Name;
                break;
            }
        }
        _modifyNames[wmiClass] = name;
        return name;
    }

    private ManagementClass ClassFor(string wmiClass)
    {
        var cls = new ManagementClass(_scope, new ManagementPath(wmiClass), null);
        cls.Get();
        return cls;
    }

    /// <summary>
    /// Run a query, turning the two failures that actually happen in the field
    /// into an exception that names what is wrong: the role not being there, or
    /// the management interface not being reachable.
    /// </summary>
    private ManagementObjectCollection Query(string wql)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                _scope,
                new ObjectQuery(wql),
                new EnumerationOptions { ReturnImmediately = true, Rewindable = false });
            // ReturnImmediately with Rewindable off yields a forward-only collection. Each caller
            // enumerates it exactly once.
            return searcher.Get();
        }
        catch (ManagementException ex) when (
            ex.ErrorCode == ManagementStatus.InvalidNamespace ||
            ex.ErrorCode == ManagementStatus.InvalidClass)
        {
            throw new DnsUnavailableException("The DNS Server role is not installed on this host.", ex);
        }
        catch (COMException ex)
        {
            throw new DnsUnavailableException(
                "The DNS management interface is not reachable: " + ex.Message, ex);
        }
    }

    /// <summary>WQL string literal, with backslashes and single quotes escaped
    /// by a backslash.</summary>
    private static string Wql(string value) =>
        "'" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'") + "'";

    private static uint ToUInt(object? v)
    {
        if (v is null) return 0;
        // Missing or unconvertible values read as 0, so a bad property never aborts a listing.
        try { return Convert.ToUInt32(v, CultureInfo.InvariantCulture); } catch { return 0; }
    }

    private static bool ToBool(object? v)
    {
        if (v is null) return false;
        // Missing or unconvertible values read as false.
        try { return Convert.ToBoolean(v, CultureInfo.InvariantCulture); } catch { return false; }
    }

    /// <summary>
    /// No unmanaged state is held, so there is nothing to release.
    /// </summary>
    public void Dispose() { }
}

/// <summary>
/// Reverse-name handling. The PTR name for an address is: the octets reversed,
/// each part a single decimal for IPv4, and each hex nibble its own label for
/// IPv6 — RFC 1035 section 3.5 and RFC 3596.
/// </summary>
internal static class ReverseName
{
    /// <summary>The reverse name for an address, without the trailing dot, or
    /// null when the text is not an IP address at all.</summary>
    internal static string? ForAddress(string address)
    {
        // Input is trimmed before parsing. Anything that is not an IP address gives null, and so
        // does a short or zero-padded IPv4 form, which the parser reads as another address.
        if (string.IsNullOrWhiteSpace(address) ||
            !System.Net.IPAddress.TryParse(address.Trim(), out System.Net.IPAddress? ip))
            return null;

        byte[] b = ip.GetAddressBytes();
        if (b.Length == 4)
            return ip.ToString() == address.Trim() ? $"{b[3]}.{b[2]}.{b[1]}.{b[0]}.in-addr.arpa" : null;

        if (b.Length == 16)
        {
            // Capacity is 16 bytes times four characters ("x.y.") plus the "ip6.arpa" suffix,
            // which gives 72 characters.
            var sb = new System.Text.StringBuilder(b.Length * 4 + "ip6.arpa".Length);
            for (int i = b.Length - 1; i >= 0; i--)
            {
                // Nibbles are reversed along with the bytes, so the low nibble of each byte comes
                // first. Example: the byte 0xAB contributes "b.a." to the name.
                sb.Append(HexDigit(b[i] & 0x0F)).Append('.');
                sb.Append(HexDigit((b[i] >> 4) & 0x0F)).Append('.');
            }
            sb.Append("ip6.arpa");
            return sb.ToString();
        }

        // Addresses of any other length give null.
        return null;
    }

    private static char HexDigit(int nibble) =>
        (char)(nibble < 10 ? '0' + nibble : 'a' + (nibble - 10));

    /// <summary>Whether a reverse name lands inside a zone. The zone's own apex
    /// counts, as does every name under it.</summary>
    internal static bool ZoneCovers(string? zoneName, string reverseName)
    {
        if (string.IsNullOrEmpty(zoneName) || string.IsNullOrEmpty(reverseName)) return false;
        // The zone's own apex counts as covered.
        if (reverseName.Equals(zoneName, StringComparison.OrdinalIgnoreCase)) return true;
        // The leading dot makes the match end on a label boundary. Zone "0.in-addr.arpa" must not
        // cover "10.in-addr.arpa", which ends with the same characters.
        return reverseName.EndsWith("." + zoneName, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool SameName(string? a, string b) =>
        string.Equals(Normalise(a), Normalise(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: " host.example. " becomes "host.example". Null becomes empty.
    /// </summary>
    internal static string Normalise(string? name) =>
        (name ?? string.Empty).Trim().TrimEnd('.');
}
