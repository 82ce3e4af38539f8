using SYNEFEN.Remote.SignalR.Client.Toolproviders.DhcpServer;
using SYNEFEN.Remote.SignalR.Client.Toolproviders.DnsServer;
using SYNEFEN.Remote.SignalR.Client.Toolproviders.WsusServer;
using Xunit;

namespace SYNEFEN.Tests.Roles;

/// <summary>
/// The role backends are Windows-only. Built here, each fails at construction, before any
/// server is asked, and the error says why.
/// </summary>
public class RoleBackendTests
{
    [Fact]
    public void Wsus_FailsWithItsOwnUnavailableError_NamingWhatWasTried()
    {
        var ex = Assert.Throws<WsusUnavailableException>(() => new WsusApiBackend("wsus01.corp.example"));
        Assert.StartsWith("The WSUS administration API is not available on this host.", ex.Message);
        Assert.Contains("GAC: Microsoft.UpdateServices.Administration, Version=4.0.0.0", ex.Message);
        Assert.NotNull(ex.InnerException);
    }

    [Fact]
    public void DhcpAndDns_AreRefusedByThePlatformBeforeTheirOwnMapping()
    {
        // CIM (System.Management) is refused as a platform, dhcpsapi.dll is absent; on Windows
        // these reach the backends' own Connect/DhcpGetVersion checks instead.
        Assert.Throws<PlatformNotSupportedException>(() => new CimDhcpBackend("dhcp01", "CORP\\admin", null));
        Assert.Throws<PlatformNotSupportedException>(() => new MicrosoftDnsBackend("dns01", null, null));
        Assert.Throws<DllNotFoundException>(() => new DhcpsapiBackend("dhcp01", null, null));
    }

    [Fact]
    public void Wsus_TargetsThisMachine_ByNameQualifiedNameOrLoopback()
    {
        Assert.True(WsusApiBackend.TargetsThisMachine(null!));
        Assert.True(WsusApiBackend.TargetsThisMachine(Environment.MachineName.ToUpperInvariant() + ".corp.example"));
        Assert.True(WsusApiBackend.TargetsThisMachine("::1"));
        Assert.False(WsusApiBackend.TargetsThisMachine("wsus01"));
        Assert.False(WsusApiBackend.TargetsThisMachine("192.0.2.1"));   // TEST-NET, never this host's
    }
}
