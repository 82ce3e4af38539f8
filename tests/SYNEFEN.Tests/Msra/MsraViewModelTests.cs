using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.Lib.Windows;
using SYNEFEN.Remote.MSRA.Services;
using SYNEFEN.Remote.MSRA.ViewModels;
using Xunit;

namespace SYNEFEN.Tests.Msra;

/// <summary>
/// The consent and sharing rules of the assistance window, against the service interface.
/// </summary>
public class MsraViewModelTests
{
    [Theory]
    [InlineData(AccessLevel.ask, "open", 2)]
    [InlineData(AccessLevel.readOnly, "open readonly readonly", 0)]
    [InlineData(AccessLevel.fullAccess, "open interactive interactive", 0)]
    public void EveryNewConnectionAsksOrAppliesTheAccessLevel(AccessLevel level, string calls, int prompts)
    {
        var service = new FakeRemoteDesktopService();
        int asked = 0;
        _ = new MsraViewModel(service, level, () => asked++);
        service.RaiseNewConnection();

        Assert.Equal(calls, string.Join(" ", service.Calls));
        Assert.Equal(prompts, asked);
    }

    [Fact]
    public void PauseAndResumeFollowTheServiceAndControlTogglesBetweenViewAndControl()
    {
        var service = new FakeRemoteDesktopService { Status = RemoteDesktopStatus.waiting };
        bool shutDown = false;
        var vm = new MsraViewModel(service, AccessLevel.ask, shutdownApp: () => shutDown = true);
        var raised = new List<string>();
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        service.Calls.Clear();

        Assert.Equal(("Waiting for the supporter…", "Share Screen", false), (vm.StatusMessage, vm.ControlButtonText, vm.PauseButtonEnabled));
        vm.ToggleControl();
        service.SetStatus(RemoteDesktopStatus.viewing);
        Assert.Contains(nameof(vm.PauseButtonEnabled), raised);
        Assert.Equal(("Give Control", true, "Pause Sharing", "#E18400"), (vm.ControlButtonText, vm.PauseButtonEnabled, vm.PauseButtonText, vm.StatusColor));
        vm.ToggleControl();
        service.SetStatus(RemoteDesktopStatus.interactive);
        Assert.Equal("Revoke Control", vm.ControlButtonText);
        vm.ToggleControl();

        vm.PauseResume();
        service.IsPaused = true;
        service.SetStatus(RemoteDesktopStatus.noConnection);
        Assert.Equal(("Resume Sharing", true, "#9CA3AF", false), (vm.PauseButtonText, vm.PauseButtonEnabled, vm.StatusColor, vm.ControlButtonEnabled));
        Assert.StartsWith("Sharing paused", vm.StatusMessage);
        vm.PauseResume();
        vm.Close();

        Assert.Equal("readonly interactive readonly pause resume close", string.Join(" ", service.Calls));
        Assert.True(shutDown);
    }

    [Theory]
    [InlineData("<E><A KH=\"k\"/><C><T ID=\"1\"><L P=\"3390\" N=\"fe80::1%6\"/><L P=\"49723\" N=\"192.168.1.5\"/></T></C></E>", "192.168.1.5", 49723)]
    [InlineData("<E><C><T><L N=\"fe80::1%6\" P=\"3390\"/></T></C></E>", "fe80::1%6", 3390)]
    [InlineData("no invitation yet", "", 0)]
    public void ConnectionStringGivesTheListenerPreferringIpv4(string text, string addr, int port)
    {
        Assert.Equal((addr, port), MsraUtils.ParseConnectionString(text));
    }
}
