using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SYNEFEN.Remote.Lib.Windows;

/// <summary>
/// Keeps the display and the system awake while the requesting thread lives.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DisplayRequest
{
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SetThreadExecutionState(uint esFlags);

    public void RequestActive() => SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
}
