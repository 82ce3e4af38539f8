using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace SYNEFEN.Remote.Lib.Pty
{
    /// <summary>
    /// A pseudo-terminal through libc (Linux and macOS): openpty, then posix_spawn of the program in a
    /// new session whose controlling terminal and stdio are the slave side.
    /// </summary>
    public sealed class UnixPtySession : IPtySession
    {
        private const int O_RDWR = 2;
        private const int SIGHUP = 1;
        private const int SIGKILL = 9;

        [StructLayout(LayoutKind.Sequential)]
        private struct WinSize
        {
            public ushort Rows;
            public ushort Cols;
            public ushort XPixel;
            public ushort YPixel;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, ref WinSize size);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int ioctl(int fd, ulong request, ref WinSize size);

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        [DllImport("libc", SetLastError = true)]
        private static extern int waitpid(int pid, out int status, int options);

        [DllImport("libc")]
        private static extern int posix_spawn_file_actions_init(IntPtr actions);

        [DllImport("libc")]
        private static extern int posix_spawn_file_actions_destroy(IntPtr actions);

        [DllImport("libc")]
        private static extern int posix_spawn_file_actions_addopen(IntPtr actions, int fd, string path, int flags, int mode);

        [DllImport("libc")]
        private static extern int posix_spawn_file_actions_adddup2(IntPtr actions, int fd, int newFd);

        [DllImport("libc")]
        private static extern int posix_spawn_file_actions_addclose(IntPtr actions, int fd);

        [DllImport("libc")]
        private static extern int posix_spawnattr_init(IntPtr attr);

        [DllImport("libc")]
        private static extern int posix_spawnattr_destroy(IntPtr attr);

        [DllImport("libc")]
        private static extern int posix_spawnattr_setflags(IntPtr attr, short flags);

        [DllImport("libc")]
        private static extern int posix_spawnp(out int pid, string file, IntPtr actions, IntPtr attr, string[] argv, string[] envp);

        private int master = -1;
        private int pid;
        private FileStream stream;
        private readonly TaskCompletionSource<int> exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<int> Exited => exited.Task;

        /// <summary>Starts <paramref name="file"/> (found on PATH) with space-separated arguments.</summary>
        public void Start(string file, string args, int cols, int rows)
        {
            var size = new WinSize { Cols = (ushort) Math.Max(1, cols), Rows = (ushort) Math.Max(1, rows) };
            if (openpty(out master, out int slave, IntPtr.Zero, IntPtr.Zero, ref size) != 0)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "openpty failed");
            string slaveName = Marshal.PtrToStringAnsi(ptsname(master));

            var argv = new List<string> { file };
            argv.AddRange((args ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries));
            argv.Add(null);

            IntPtr actions = Marshal.AllocHGlobal(1024), attr = Marshal.AllocHGlobal(1024);
            try
            {
                posix_spawn_file_actions_init(actions);
                posix_spawnattr_init(attr);
                // A new session, so opening the slave by name makes it the controlling terminal.
                posix_spawnattr_setflags(attr, (short) (OperatingSystem.IsMacOS() ? 0x400 : 0x80));
                posix_spawn_file_actions_addopen(actions, 0, slaveName, O_RDWR, 0);
                posix_spawn_file_actions_adddup2(actions, 0, 1);
                posix_spawn_file_actions_adddup2(actions, 0, 2);
                posix_spawn_file_actions_addclose(actions, master);
                posix_spawn_file_actions_addclose(actions, slave);
                int error = posix_spawnp(out pid, file, actions, attr, argv.ToArray(), Environment());
                if (error != 0)
                    throw new Win32Exception(error, $"Could not start '{file}'");
            }
            finally
            {
                posix_spawn_file_actions_destroy(actions);
                posix_spawnattr_destroy(attr);
                Marshal.FreeHGlobal(actions);
                Marshal.FreeHGlobal(attr);
                close(slave);
            }

            stream = new FileStream(new SafeFileHandle((IntPtr) master, ownsHandle: true), FileAccess.ReadWrite, 1, false);
            var reaper = new Thread(() =>
            {
                waitpid(pid, out int status, 0);
                exited.TrySetResult((status >> 8) & 0xff);
            }) { IsBackground = true, Name = "pty-wait" };
            reaper.Start();
        }

        private static string[] Environment()
        {
            var env = new List<string>();
            foreach (DictionaryEntry entry in System.Environment.GetEnvironmentVariables())
                if (!"TERM".Equals(entry.Key)) env.Add(entry.Key + "=" + entry.Value);
            env.Add("TERM=xterm-256color");
            env.Add(null);
            return env.ToArray();
        }

        public async Task<int> ReadAsync(byte[] buffer, CancellationToken cancellationToken)
        {
            try
            {
                return await Task.Run(() => stream.Read(buffer, 0, buffer.Length), cancellationToken).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // Linux answers EIO on the master once the last slave descriptor is closed.
                return 0;
            }
        }

        public void Write(byte[] input)
        {
            stream.Write(input, 0, input.Length);
            stream.Flush();
        }

        public void Resize(int cols, int rows)
        {
            var size = new WinSize { Cols = (ushort) Math.Max(1, cols), Rows = (ushort) Math.Max(1, rows) };
            ioctl(master, OperatingSystem.IsMacOS() ? 0x80087467UL : 0x5414UL, ref size);
        }

        public void Dispose()
        {
            if (pid > 0 && !exited.Task.IsCompleted)
            {
                kill(pid, SIGHUP);
                if (!exited.Task.Wait(1000)) kill(pid, SIGKILL);
            }
            stream?.Dispose();
            stream = null;
        }
    }
}
