/*
 * Reads and changes a DHCP server's IPv4 scopes, leases, reservations and option values through
 * its WMI provider namespace, connecting once in the constructor and reusing that connection for
 * every call. Each public operation goes through Invoke. Invoke binds the provider class with
 * ClassFor, fills the method's input parameters with SetParameter and lazily yields the rows of
 * cmdletOutput. The ToScope, ToLease and ToReservation mappers and the To* converters turn those
 * rows into plain objects, using blank or zero defaults for missing values. Writes are forced to
 * run by Consume and then reread the list to report the outcome, while missing namespaces, classes
 * or methods and COM failures surface as DhcpUnavailableException.
 */
using System.Globalization;
using System.Management;
using System.Runtime.Versioning;
using System.Security;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.DhcpServer;

/// <summary>
/// Talks to the DHCP service through its CIM provider (<c>root\Microsoft\Windows\DHCP</c>) over
/// WMI — DCOM, RPC endpoint mapper on TCP/135, no WinRM.
///
/// We drive the provider through <c>ManagementClass.InvokeMethod</c> and read the rows from the
/// <c>cmdletOutput</c> property of the object the method returns.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class CimDhcpBackend : IDhcpBackend, IDisposable
{
    private const string Namespace = @"root\Microsoft\Windows\DHCP";

    /// <summary>
    /// Connected once in the constructor; every ClassFor binds against it, so one connection serves
    /// all later calls.
    /// </summary>
    private readonly ManagementScope _scope;
    /// <summary>
    /// Null when the target is this machine; otherwise the trimmed name, which both the connection
    /// path and GetServerInfo use.
    /// </summary>
    private readonly string? _server;

    internal CimDhcpBackend(string? server, string? user, SecureString? password)
    {
        // TargetsThisMachine returns true for null or blank input, so the null-forgiving Trim only
        // runs on a non-empty name.
        _server = TargetsThisMachine(server) ? null : server!.Trim();
        IsLocal = _server is null;

        var path = _server is null
            ? $@"\\.\{Namespace}"
            : $@"\\{_server}\{Namespace}";

        ConnectionOptions? options = null;
        // Explicit credentials apply only to a remote host and only when both a non-blank user and
        // a password are given; otherwise the connection uses the current process identity.
        if (_server is not null && !string.IsNullOrWhiteSpace(user) && password is not null)
        {
            options = new ConnectionOptions
            {
                Username = user,
                SecurePassword = password,
                Impersonation = ImpersonationLevel.Impersonate,
                Authentication = AuthenticationLevel.PacketPrivacy
            };
        }

        _scope = options is null ? new ManagementScope(path) : new ManagementScope(path, options);

        try
        {
            // Connecting here makes an unreachable host or missing namespace fail at construction
            // rather than at the first query.
            _scope.Connect();
        }
        catch (Exception ex)
        {
            throw new DhcpUnavailableException(
                "Cannot reach the DHCP management interface on " + (IsLocal ? "this machine" : server) +
                ". The DHCP Server role must be installed and running, and DCOM (TCP/135 plus the " +
                "dynamic RPC range) must be reachable. " + ex.Message, ex);
        }
    }

    public bool IsLocal { get; }

    /// <summary>
    /// Empty, ".", localhost, the loopback addresses and this machine's own name (bare or
    /// qualified) all mean the local host.
    /// </summary>
    internal static bool TargetsThisMachine(string? server)
    {
        if (string.IsNullOrWhiteSpace(server)) return true;

        // Leading backslashes are stripped, so a UNC-style \\NAME compares equal to NAME.
        var name = server.Trim().TrimStart('\\');
        // A qualified name counts as local when it is the machine name followed by a dot: a
        // machine named PC01 matches PC01.ad.local but not PC012.
        return name.Length == 0
            || name == "."
            || name.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || name == "127.0.0.1"
            || name == "::1"
            || name.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(Environment.MachineName + ".", StringComparison.OrdinalIgnoreCase);
    }

    public DhcpServerInfo GetServerInfo()
    {
        // Counting scopes runs the full ListScopes, including one statistics call per scope.
        var scopes = ListScopes();
        return new DhcpServerInfo
        {
            Name = _server ?? Environment.MachineName,
            Version = string.Empty,
            ScopeCount = scopes.Count
        };
    }

    public List<DhcpScope> ListScopes()
    {
        var result = new List<DhcpScope>();
        foreach (var row in Invoke("PS_DhcpServerv4Scope", "Get"))
        {
            // Each row is mapped and disposed at once; statistics are fetched only after the scope
            // enumeration has finished.
            using (row) result.Add(ToScope(row));
        }

        foreach (var scope in result) FillStatistics(scope);

        // Scopes are ordered by DhcpsapiInterop.ToDword of their ScopeId rather than by comparing
        // the ScopeId text.
        result.Sort((a, b) => DhcpsapiInterop.ToDword(a.ScopeId).CompareTo(DhcpsapiInterop.ToDword(b.ScopeId)));
        return result;
    }

    /// <summary>
    /// Builds the whole list, statistics included, and matches ScopeId ignoring case; null when no
    /// scope matches.
    /// </summary>
    public DhcpScope? GetScope(string scopeId)
        => ListScopes().FirstOrDefault(s => string.Equals(s.ScopeId, scopeId, StringComparison.OrdinalIgnoreCase));

    private void FillStatistics(DhcpScope scope)
    {
        // Any failure, including a DhcpUnavailableException thrown while Invoke is enumerated,
        // leaves the scope listed with HasStatistics false instead of failing the whole listing.
        try
        {
            foreach (var row in Invoke("PS_DhcpServerv4ScopeStatistics", "Get", p => SetParameter(p, "ScopeId", scope.ScopeId)))
            {
                using (row)
                {
                    // Counts come back unsigned and are narrowed to int; missing or unreadable
                    // values become 0 through ToUInt.
                    scope.AddressesInUse = (int)ToUInt(row["AddressesInUse"]);
                    scope.AddressesFree = (int)ToUInt(row["AddressesFree"]);
                    scope.Reserved = (int)ToUInt(row["ReservedAddress"]);
                    scope.PercentageInUse = ToDouble(row["PercentageInUse"]);
                    scope.HasStatistics = true;
                    // Only the first row is used; leaving the loop disposes that row and also the
                    // iterator, which disposes the provider's result object.
                    break;
                }
            }
        }
        catch (Exception)
        {
            scope.HasStatistics = false;
        }
    }

    public List<DhcpLease> ListLeases(string scopeId)
    {
        var result = new List<DhcpLease>();
        foreach (var row in Invoke("PS_DhcpServerv4Lease", "GetByScopeId", p =>
        {
            SetParameter(p, "ScopeId", scopeId);
            // SetParameter silently skips AllLeases if the provider's method has no such
            // parameter.
            SetParameter(p, "AllLeases", true);
        }))
        {
            using (row) result.Add(ToLease(row));
        }
        return result;
    }

    public List<DhcpReservation> ListReservations(string scopeId)
    {
        var result = new List<DhcpReservation>();
        foreach (var row in Invoke("PS_DhcpServerv4Reservation", "GetByScopeId", p => SetParameter(p, "ScopeId", scopeId)))
        {
            using (row) result.Add(ToReservation(row));
        }
        return result;
    }

    public List<DhcpOption> ListOptions(string scopeId)
    {
        var result = new List<DhcpOption>();
        foreach (var row in Invoke("PS_DhcpServerv4OptionValue", "Get", p => SetParameter(p, "ScopeId", scopeId)))
        {
            using (row)
            {
                result.Add(new DhcpOption
                {
                    OptionId = (int)ToUInt(row["OptionId"]),
                    Name = row["Name"] as string ?? string.Empty,
                    Value = FormatValue(row["Value"])
                });
            }
        }
        // Option values are ordered by numeric OptionId.
        result.Sort((a, b) => a.OptionId.CompareTo(b.OptionId));
        return result;
    }

    public DhcpReservation? CreateReservation(string scopeId, string ipAddress, string clientId,
        string name, string description)
    {
        // The client id is passed through DhcpWritePolicy.NormaliseClientId before it reaches the
        // provider.
        var mac = DhcpWritePolicy.NormaliseClientId(clientId);

        Consume(Invoke("PS_DhcpServerv4Reservation", "Add", p =>
        {
            SetParameter(p, "ScopeId", scopeId);
            SetParameter(p, "IPAddress", ipAddress);
            SetParameter(p, "ClientId", mac);
            // Name and Description are only sent when non-blank; otherwise the parameter is left
            // unset.
            if (!string.IsNullOrWhiteSpace(name)) SetParameter(p, "Name", name);
            if (!string.IsNullOrWhiteSpace(description)) SetParameter(p, "Description", description);
        }));

        // The provider's Add output is discarded and the reservation is reread by IP address, so
        // the result is null if it cannot be found afterwards.
        return ListReservations(scopeId).FirstOrDefault(r => string.Equals(r.IPAddress, ipAddress, StringComparison.OrdinalIgnoreCase));
    }

    public bool DeleteReservation(string scopeId, string ipAddress)
    {
        Consume(Invoke("PS_DhcpServerv4Reservation", "RemoveByIPAddress",
            p => SetParameter(p, "IPAddress", ipAddress)));
        // Success is judged by rereading the scope: true whenever no reservation with that IP
        // address remains, which includes one that never existed.
        return !ListReservations(scopeId).Any(r => string.Equals(r.IPAddress, ipAddress, StringComparison.OrdinalIgnoreCase));
    }

    public bool DeleteLease(string scopeId, string ipAddress)
    {
        Consume(Invoke("PS_DhcpServerv4Lease", "RemoveByIPAddress",
            p => SetParameter(p, "IPAddress", ipAddress)));
        // As with reservations, true means no lease with that IP address is listed in the scope
        // after the call.
        return !ListLeases(scopeId).Any(l => string.Equals(l.IPAddress, ipAddress, StringComparison.OrdinalIgnoreCase));
    }

    private static void Consume(IEnumerable<ManagementBaseObject> call)
    {
        // Invoke is a lazy iterator, so a write only reaches the provider when something
        // enumerates it; this forces that and disposes every returned row.
        foreach (var o in call) o.Dispose();
    }

    private static DhcpScope ToScope(ManagementBaseObject o) => new()
    {
        ScopeId = o["ScopeId"] as string ?? string.Empty,
        Name = o["Name"] as string ?? string.Empty,
        Description = o["Description"] as string ?? string.Empty,
        StartRange = o["StartRange"] as string ?? string.Empty,
        EndRange = o["EndRange"] as string ?? string.Empty,
        SubnetMask = o["SubnetMask"] as string ?? string.Empty,
        State = o["State"] as string ?? string.Empty,
        ScopeType = o["Type"] as string ?? string.Empty,
        LeaseDuration = ToInterval(o["LeaseDuration"])
    };

    private static DhcpReservation ToReservation(ManagementBaseObject o) => new()
    {
        ScopeId = o["ScopeId"] as string ?? string.Empty,
        IPAddress = o["IPAddress"] as string ?? string.Empty,
        ClientId = o["ClientId"] as string ?? string.Empty,
        Name = o["Name"] as string ?? string.Empty,
        Description = o["Description"] as string ?? string.Empty,
        ReservationType = o["Type"] as string ?? string.Empty,
        AddressState = o["AddressState"] as string ?? string.Empty
    };

    private static DhcpLease ToLease(ManagementBaseObject o) => new()
    {
        ScopeId = o["ScopeId"] as string ?? string.Empty,
        IPAddress = o["IPAddress"] as string ?? string.Empty,
        ClientId = o["ClientId"] as string ?? string.Empty,
        HostName = o["HostName"] as string ?? string.Empty,
        Description = o["Description"] as string ?? string.Empty,
        AddressState = o["AddressState"] as string ?? string.Empty,
        LeaseExpiryTime = ToDateTime(o["LeaseExpiryTime"]),
        ServerIP = o["ServerIP"] as string ?? string.Empty
    };

    /// <summary>
    /// Calls a provider method and yields the rows in its <c>cmdletOutput</c>, which arrives
    /// either as an array or as a single <see cref="ManagementBaseObject"/>; we handle both.
    /// </summary>
    private IEnumerable<ManagementBaseObject> Invoke(string className, string method,
        Action<ManagementBaseObject>? fill = null)
    {
        ManagementBaseObject? result;
        // The class and its parameter object are disposed once the method has returned; only the
        // result outlives them.
        using (var cls = ClassFor(className))
        {
            using var inParams = cls.GetMethodParameters(method)
                ?? throw new DhcpUnavailableException($"The DHCP provider on this host has no '{method}' on {className}.");

            // fill runs against the method's input parameters before the call, which is how
            // callers pass ScopeId, IPAddress and similar values.
            fill?.Invoke(inParams);

            result = cls.InvokeMethod(method, inParams, null);
        }

        // A null result yields no rows.
        if (result is null) yield break;

        using (result)
        {
            object? output;
            // A result without cmdletOutput is treated as producing no rows rather than as an
            // error.
            try { output = result["cmdletOutput"]; } catch (ManagementException) { output = null; }

            if (output is ManagementBaseObject[] many)
            {
                // Null array entries are skipped. Yielded rows belong to the caller, who disposes
                // them; result is disposed when enumeration ends or is abandoned.
                foreach (var o in many)
                    if (o is not null) yield return o;
            }
            else if (output is ManagementBaseObject single)
            {
                yield return single;
            }
        }
    }

    /// <summary>
    /// Parameters the method does not have are skipped. An array parameter given a lone value
    /// gets it wrapped in a one-element array rather than a scalar the method rejects.
    /// </summary>
    private static void SetParameter(ManagementBaseObject inParams, string name, object value)
    {
        PropertyData p;
        // Indexing a property the method lacks throws ManagementException, so that parameter is
        // simply not set.
        try { p = inParams.Properties[name]; } catch (ManagementException) { return; }

        // For an array parameter, a string becomes a one-element string[] and any other single
        // value becomes a one-element object[].
        if (p.IsArray && value is not Array)
            inParams[name] = value is string s ? new[] { s } : new[] { value };
        else
            inParams[name] = value;
    }

    /// <summary>
    /// Errors are localised in .NET but <see cref="ManagementException.ErrorCode"/> is stable:
    /// <c>InvalidNamespace</c> means the DHCP role is missing, which we surface as such rather
    /// than as a bare WMI failure.
    /// </summary>
    private ManagementClass ClassFor(string className)
    {
        try
        {
            // Get() fetches the class definition now, so a missing namespace or class is caught
            // here; the caller disposes the returned class.
            var cls = new ManagementClass(_scope, new ManagementPath(className), null);
            cls.Get();
            return cls;
        }
        catch (ManagementException ex) when (
            ex.ErrorCode == ManagementStatus.InvalidNamespace ||
            ex.ErrorCode == ManagementStatus.InvalidClass ||
            ex.ErrorCode == ManagementStatus.NotFound)
        {
            throw new DhcpUnavailableException("The DHCP Server role is not installed on this host.", ex);
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            throw new DhcpUnavailableException("The DHCP management interface is not reachable: " + ex.Message, ex);
        }
    }

    private static TimeSpan ToInterval(object? v)
    {
        if (v is null) return TimeSpan.Zero;
        // The value is parsed as a DMTF interval; anything unparseable gives TimeSpan.Zero.
        try { return ManagementDateTimeConverter.ToTimeSpan(v.ToString()!); } catch { return TimeSpan.Zero; }
    }

    private static DateTime? ToDateTime(object? v)
    {
        var s = v?.ToString() ?? string.Empty;
        if (s.Length == 0) return null;
        // Blank or unparseable DMTF datetimes give null, so a lease can carry no expiry time.
        try { return ManagementDateTimeConverter.ToDateTime(s); } catch { return null; }
    }

    private static uint ToUInt(object? v)
    {
        if (v is null) return 0;
        // Null or anything that does not convert, such as a negative or non-numeric value, yields
        // 0.
        try { return Convert.ToUInt32(v, CultureInfo.InvariantCulture); } catch { return 0; }
    }

    private static double ToDouble(object? v)
    {
        if (v is null) return 0;
        try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return 0; }
    }

    private static string FormatValue(object? v)
    {
        if (v is null) return string.Empty;
        // Array values are joined with comma and space, with null entries dropped, so elements a,
        // null, b give "a, b".
        if (v is Array a) return string.Join(", ", a.Cast<object?>().Where(x => x is not null).Select(x => x!.ToString()));
        return v.ToString() ?? string.Empty;
    }

    public void Dispose() { }
}
