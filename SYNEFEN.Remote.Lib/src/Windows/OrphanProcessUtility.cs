/*
 * Finds running processes with the given names whose executable lies under a given directory, and
 * kills those whose parent is gone. KillOrphansRunningFrom builds the directory prefix, filters
 * processes by path and asks IsOrphaned about each one. IsOrphaned reads the parent pid through
 * NtQueryInformationProcess. It then compares start times to tell a live parent from a later
 * process that reuses that pid. The result is the number of processes killed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using log4net;

namespace SYNEFEN.Remote.Lib.Windows
{
    [SupportedOSPlatform("windows")]
    public static class OrphanProcessUtility
    {
        private static readonly ILog log = LogManager.GetLogger("OrphanProcessUtility");

        /// <summary>
        /// Matches the layout returned for information class 0, in which
        /// InheritedFromUniqueProcessId holds the parent pid.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr Reserved1;
            public IntPtr PebBaseAddress;
            public IntPtr Reserved2_0;
            public IntPtr Reserved2_1;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(
            IntPtr processHandle,
            int processInformationClass,
            ref PROCESS_BASIC_INFORMATION processInformation,
            int processInformationLength,
            out int returnLength);

        public static int KillOrphansRunningFrom(string dir, params string[] processNames)
        {
            string root;
            try
            {
                // The trailing separator stops a directory such as C:\app from matching
                // C:\app2\x.exe as a prefix.
                root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
            catch (Exception e)
            {
                log.Debug($"Could not resolve '{dir}': {e.Message}");
                return 0;
            }

            int killed = 0;
            foreach (string name in processNames)
            {
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    try
                    {
                        // Reading MainModule can throw for a process that cannot be opened; the
                        // catch below logs it and moves on.
                        string? path = p.MainModule?.FileName;
                        if (string.IsNullOrEmpty(path) || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                            continue;

                        if (!IsOrphaned(p))
                        {
                            log.Info($"'{name}' pid {p.Id} at '{path}' still has a live parent (concurrent session?) - leaving it alone");
                            continue;
                        }

                        log.Info($"Killing orphaned '{name}' pid {p.Id} at '{path}'");
                        p.Kill();
                        // The process is counted after the wait of up to three seconds, whether or
                        // not it has exited by then.
                        p.WaitForExit(3000);
                        killed++;
                    }
                    catch (Exception e)
                    {
                        log.Debug($"Could not inspect/kill process {p.Id}: {e.Message}");
                    }
                    finally
                    {
                        // Every Process returned by the lookup is disposed here, including the
                        // ones that were skipped.
                        p.Dispose();
                    }
                }
            }
            return killed;
        }

        public static bool IsOrphaned(Process p)
        {
            try
            {
                var pbi = new PROCESS_BASIC_INFORMATION();
                int hr = NtQueryInformationProcess(p.Handle, 0, ref pbi, Marshal.SizeOf<PROCESS_BASIC_INFORMATION>(), out _);
                // A nonzero status counts as not orphaned, so the process is left running.
                if (hr != 0)
                    return false;

                int ppid = pbi.InheritedFromUniqueProcessId.ToInt32();
                if (ppid <= 0)
                    return true;

                using Process parent = Process.GetProcessById(ppid);
                // A parent that started after the child is a different process reusing the pid, so
                // the real parent has exited.
                return parent.StartTime > p.StartTime;
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has that pid, which
                // means the parent has exited.
                return true;
            }
            catch (Exception e)
            {
                log.Debug($"Could not determine parent liveness of process {p.Id}: {e.Message}");
                // Any other failure, such as being unable to read a start time, leaves the process
                // running.
                return false;
            }
        }
    }
}
