using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using SYNEFEN.Remote.Lib.Windows.Interop;

namespace SYNEFEN.Remote.Lib.Windows;

/// <summary>
/// Run a single command under a user token, on a specific desktop, with the command's
/// stdout captured over an anonymous pipe and its stdin fed from another.
/// The command is a single argument string (already quoted as needed).
/// </summary>
[SupportedOSPlatform("windows")]
public static class UserProcess
{
    private const int STARTF_USESHOWWINDOW = 0x00000001;
    private const int STARTF_USESTDHANDLES = 0x00000100;
    private const uint CREATE_NO_WINDOW = 0x08000000;
    private const uint HANDLE_FLAG_INHERIT = 0x00000001;
    private const uint WAIT_OBJECT_0 = 0;
    private static readonly IntPtr PROC_THREAD_ATTRIBUTE_HANDLE_LIST = (IntPtr) 0x00020002; // ProcThreadAttributeHandleList

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(SafeFileHandle hObject, uint dwMask, uint dwFlags);

    /// <param name="input">Written to the command's stdin, which is then closed (empty works).</param>
    /// <param name="timeout">The command is terminated if it runs longer than this.</param>
    public static UserProcessResult Run(string commandLine, SafeAccessTokenHandle userToken, string desktop,
                                        byte[] input, TimeSpan timeout)
    {
        SafeFileHandle? stdInRead = null, stdInWrite = null, stdOutRead = null, stdOutWrite = null;
        IntPtr inherited = IntPtr.Zero, attributeList = IntPtr.Zero, environment = IntPtr.Zero;
        ConPtyInterop.PROCESS_INFORMATION pi = default;

        try
        {
            // The child gets the read end of its stdin pipe, and we keep the write end. Only the
            // child's end is marked inheritable.
            CreateChildPipe(childReads: true, out stdInRead, out stdInWrite);
            CreateChildPipe(childReads: false, out stdOutRead, out stdOutWrite);

            // The stdio handles are the only ones inherited.
            inherited = Marshal.AllocHGlobal(2 * IntPtr.Size);
            // The attribute list points into this buffer, so it must stay allocated until
            // CreateProcessAsUser returns. It is freed only in the finally block.
            Marshal.WriteIntPtr(inherited, 0, stdInRead.DangerousGetHandle());
            Marshal.WriteIntPtr(inherited, IntPtr.Size, stdOutWrite.DangerousGetHandle());

            var attributeListSize = IntPtr.Zero;
            // This sizing call is expected to fail. It only reports the buffer size the real call
            // needs.
            ConPtyInterop.InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref attributeListSize);
            attributeList = Marshal.AllocHGlobal(attributeListSize);
            if (!ConPtyInterop.InitializeProcThreadAttributeList(attributeList, 1, 0, ref attributeListSize))
            {
                // The list is freed here and the field reset, so the finally block never calls
                // DeleteProcThreadAttributeList on a list that was never initialized.
                Marshal.FreeHGlobal(attributeList);
                attributeList = IntPtr.Zero;
                throw new Win32Exception();
            }
            if (!ConPtyInterop.UpdateProcThreadAttribute(attributeList, 0, PROC_THREAD_ATTRIBUTE_HANDLE_LIST,
                                                         inherited, (IntPtr) (2 * IntPtr.Size), IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception();

            var startupInfo = new ConPtyInterop.STARTUPINFOEX();
            startupInfo.StartupInfo.cb = Marshal.SizeOf<ConPtyInterop.STARTUPINFOEX>();
            // The desktop is always taken from window station winsta0, e.g. "Default" becomes
            // "winsta0\Default".
            startupInfo.StartupInfo.lpDesktop = @"winsta0\" + desktop;
            startupInfo.StartupInfo.dwFlags = STARTF_USESTDHANDLES | STARTF_USESHOWWINDOW;
            startupInfo.StartupInfo.wShowWindow = 0; // SW_HIDE
            startupInfo.StartupInfo.hStdInput = stdInRead.DangerousGetHandle();
            startupInfo.StartupInfo.hStdOutput = stdOutWrite.DangerousGetHandle();
            // Stderr is not captured.
            startupInfo.StartupInfo.hStdError = IntPtr.Zero;
            startupInfo.lpAttributeList = attributeList;

            // The block holds the user's environment in Unicode, which is why
            // CREATE_UNICODE_ENVIRONMENT is passed below.
            if (!ConPtyInterop.CreateEnvironmentBlock(ref environment, userToken, false))
                throw new Win32Exception();

            // bInheritHandles must be true for any inheritance, but the handle list limits it to
            // the two stdio handles.
            if (!ConPtyInterop.CreateProcessAsUser(userToken, null, commandLine,
                                                   IntPtr.Zero, IntPtr.Zero, true, // bInheritHandles
                                                   CREATE_NO_WINDOW | 0x00000400 /* CREATE_UNICODE_ENVIRONMENT */ | 0x00080000 /* EXTENDED_STARTUPINFO_PRESENT */,
                                                   environment, Environment.SystemDirectory, ref startupInfo, out pi))
                throw new Win32Exception();

            // Close the child-side handles in the parent so reads/writes see EOF/broken-pipe correctly.
            stdInRead.Dispose();
            // If the parent kept its copy of the write end, the output pipe would never reach EOF
            // and CopyTo would not return.
            stdOutWrite.Dispose();
            stdInRead = stdOutWrite = null;

            // Ownership moves to the stream. The field is nulled so the finally block does not
            // close the handle a second time.
            var standardInput = new FileStream(stdInWrite!, FileAccess.Write, 4096, isAsync: false);
            stdInWrite = null; // now standardInput owns it

            var standardOutput = new FileStream(stdOutRead!, FileAccess.Read, 4096, isAsync: false);
            stdOutRead = null;

            // Writing and reading run in parallel, so a child that fills the output pipe before
            // draining its input cannot deadlock against us.
            var writeInput = Task.Run(() =>
            {
                using (standardInput)
                    standardInput.Write(input, 0, input.Length);
            });
            var readOutput = Task.Run(() =>
            {
                using (standardOutput)
                using (var buffer = new MemoryStream())
                {
                    standardOutput.CopyTo(buffer);
                    return buffer.ToArray();
                }
            });

            // A negative timeout is clamped to 0 and polls once, while 30 s becomes 30000 ms.
            var waitResult = ConPtyInterop.WaitForSingleObject(pi.hProcess, (uint) Math.Max(0, timeout.TotalMilliseconds));
            var timedOut = waitResult != WAIT_OBJECT_0;
            if (timedOut)
            {
                ConPtyInterop.TerminateProcess(pi.hProcess, 1);
                // This gives the terminated process up to 5 s to exit, so the exit code reflects
                // the termination.
                ConPtyInterop.WaitForSingleObject(pi.hProcess, 5000);
            }

            // If the exit code cannot be read, 1 is reported.
            if (!ConPtyInterop.GetExitCodeProcess(pi.hProcess, out uint exitCode))
                exitCode = 1;

            // If the reader has not finished within 5 s, the output is dropped and an empty array
            // is returned.
            var output = readOutput.Wait(TimeSpan.FromSeconds(5)) ? readOutput.Result : Array.Empty<byte>();
            try { writeInput.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { /* child died before reading - fine */ }

            return new UserProcessResult((int) exitCode, output, timedOut);
        }
        finally
        {
            // Any handle still non-null here was not handed over, which only happens on an early
            // throw.
            stdInRead?.Dispose();
            stdOutWrite?.Dispose();
            if (pi.hProcess != IntPtr.Zero) ConPtyInterop.CloseHandle(pi.hProcess);
            if (pi.hThread != IntPtr.Zero) ConPtyInterop.CloseHandle(pi.hThread);
            if (attributeList != IntPtr.Zero)
            {
                ConPtyInterop.DeleteProcThreadAttributeList(attributeList);
                Marshal.FreeHGlobal(attributeList);
            }
            if (inherited != IntPtr.Zero) Marshal.FreeHGlobal(inherited);
            if (environment != IntPtr.Zero) ConPtyInterop.DestroyEnvironmentBlock(environment);
            stdInWrite?.Dispose();
            stdOutRead?.Dispose();
        }
    }

    /// <summary>
    /// An anonymous pipe, one end of which is to be inherited by the child. The other end (and then
    /// the child end, once CreateProcess has a copy) is closed by its owner. Returns the ends as
    /// (childEnd, ourEnd).
    /// </summary>
    private static void CreateChildPipe(bool childReads, out SafeFileHandle childEnd, out SafeFileHandle ourEnd)
    {
        if (!ConPtyInterop.CreatePipe(out var readEnd, out var writeEnd, IntPtr.Zero, 0))
            throw new Win32Exception();

        childEnd = childReads ? readEnd : writeEnd;
        ourEnd = childReads ? writeEnd : readEnd;

        // Only the child end gets inherited, and only via the attribute list (no blanket inheritance).
        if (!SetHandleInformation(childEnd, HANDLE_FLAG_INHERIT, HANDLE_FLAG_INHERIT))
        {
            var error = Marshal.GetLastWin32Error();
            readEnd.Dispose();
            writeEnd.Dispose();
            throw new Win32Exception(error);
        }
    }
}
