using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SYNEFEN.Remote.Desktop;

/// <summary>
/// Lets a windowed program write to the console it was started from.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ConsoleUtility
{
    private const int ATTACH_PARENT_PROCESS = -1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);

    public static void AttachConsole() => AttachConsole(ATTACH_PARENT_PROCESS);
}
