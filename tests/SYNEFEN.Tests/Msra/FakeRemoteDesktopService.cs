using SYNEFEN.Remote.MSRA.Services;

namespace SYNEFEN.Tests.Msra;

/// <summary>Records what the screens ask of the service; the test sets its state.</summary>
internal sealed class FakeRemoteDesktopService : IRemoteDesktopService
{
    public List<string> Calls { get; } = new();
    public RemoteDesktopStatus Status { get; set; }
    public bool IsPaused { get; set; }
    public string IpAddress => "";
    public int Port => 0;
    public event EventHandler<RemoteDesktopStatus> StatusChanged;
    public event EventHandler NewConnection;

    public void SetStatus(RemoteDesktopStatus status)
    {
        Status = status;
        StatusChanged?.Invoke(this, status);
    }

    public void RaiseNewConnection() => NewConnection?.Invoke(this, EventArgs.Empty);

    public void Open() => Calls.Add("open");
    public void Close() => Calls.Add("close");
    public void MakeReadonly() => Calls.Add("readonly");
    public void MakeInteractive() => Calls.Add("interactive");
    public void TerminateConnection() => Calls.Add("terminate");
    public void Pause() => Calls.Add("pause");
    public void Resume() => Calls.Add("resume");
}
