using System;
using System.Runtime.InteropServices;

namespace SYNEFEN.Remote.Lib.Windows.Interop
{
    /// <summary>
    /// kernel32.dll: the console session and resuming a process started suspended.
    /// </summary>
    public static class KERNEL32
    {
        /// <returns>The console session's id; 0xFFFFFFFF when no session is attached to the console.</returns>
        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint ResumeThread(IntPtr hThread);
    }
}
