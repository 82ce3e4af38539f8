using SYNEFEN.Remote.SignalR.Client.Toolproviders.WsusServer;
using Xunit;

namespace SYNEFEN.Tests.Roles;

/// <summary>
/// The WSUS backend's choice of where its server is.
/// </summary>
public class RoleBackendTests
{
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
