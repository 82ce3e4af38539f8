using log4net;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Threading;
using SYNEFEN.Remote.Lib;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.Lib.FileSharing;
using SYNEFEN.Remote.Lib.Windows;
using SYNEFEN.Remote.SignalR.Client;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Xml.Linq;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    public partial class WindowsToolProvider : ToolProvider
    {
        // SMBIOS/DMTF memory type code (MemoryDevice.SMBIOSMemoryType) to spec-named speed class.
        private static string SmbiosMemoryTypeName(int code)
        {
            switch (code)
            {
                case 18: return "DDR";
                case 19: return "DDR2";
                case 20: return "DDR2 FB-DIMM";
                case 24: return "DDR3";
                case 26: return "DDR4";
                case 27: return "LPDDR";
                case 28: return "LPDDR2";
                case 29: return "LPDDR3";
                case 30: return "LPDDR4";
                case 34: return "DDR5";
                case 35: return "LPDDR5";
                default: return "";
            }
        }

        // Legacy Win32_PhysicalMemory.MemoryType code to spec-named speed class.
        private static string LegacyMemoryTypeName(int code)
        {
            switch (code)
            {
                case 20: return "DDR";
                case 21: return "DDR2";
                case 22: return "DDR2 FB-DIMM";
                case 24: return "DDR3";
                default: return "";
            }
        }

        // True when the value is a bare hex identifier of at least eight digits.
        private static bool IsJedecId(string value)
        {
            // Shorter values, including "", never count as an ID, whatever digits they hold.
            if (value.Length < 8)
            {
                return false;
            }

            foreach (var c in value)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return false;
                }
            }

            return true;
        }

        // Returns "" for placeholder stand-in strings boards emit instead of truly-empty values (they
        // read as if populated but print nothing useful).
        private static string MeaningfulOrEmpty(object value)
        {
            // Non-string values, null included, are treated as "" before the placeholder check.
            var text = (value as string ?? "").Trim();
            return MemoryPlaceholders.Contains(text) ? "" : text;
        }

        // ManagementObject's indexer throws ManagementException for a property the object lacks;
        // return null instead.
        private static object? WmiProperty(ManagementBaseObject mo, string name)
        {
            try
            {
                return mo[name];
            }
            catch (ManagementException)
            {
                return null;
            }
        }

        private void AppendDynamicInventory(Action<String, String> add)
        {
            // Memory, uptime and boot time live in one WMI class: a single query covers all three.
            TryWmi("SELECT TotalVisibleMemorySize, FreePhysicalMemory, LastBootUpTime FROM Win32_OperatingSystem", mo =>
            {
                if (mo["TotalVisibleMemorySize"] != null)
                {
                    // TotalVisibleMemorySize is reported in kilobytes, so dividing by 1048576
                    // gives GB. For example, 16777216 KB shows as "16.0 GB".
                    add("RAM Total",
                        $"{Convert.ToDouble(mo["TotalVisibleMemorySize"]) / 1048576.0:0.0} GB");
                }

                if (mo["FreePhysicalMemory"] != null)
                {
                    add("RAM Free",
                        $"{Convert.ToDouble(mo["FreePhysicalMemory"]) / 1048576.0:0.0} GB");
                }

                var bootRaw = mo["LastBootUpTime"] as string;
                if (bootRaw != null)
                {
                    // LastBootUpTime is a DMTF datetime string, which needs the WMI converter
                    // rather than DateTime.Parse.
                    add("Last Boot", ManagementDateTimeConverter.ToDateTime(bootRaw).ToString("yyyy-MM-dd HH:mm:ss"));
                }
            });

            AppendLiveMetrics(add);

            AppendDiskInventory(add);

            add("Pending Reboot", IsRebootPending() ? "Yes" : "No");
        }

        // Current CPU / disk / network rates, served from a snapshot that is refreshed in the
        // background (see TriggerLiveMetricsRefresh). Values missing from the snapshot are skipped.
        private void AppendLiveMetrics(Action<String, String> add)
        {
            // Copied to a local so all three entries come from the same array even if the
            // background sampler swaps in a new one mid-read.
            var snapshot = liveMetricsSnapshot;
            if (snapshot != null)
            {
                if (!string.IsNullOrEmpty(snapshot[0])) add("CPU Usage", snapshot[0]);
                if (!string.IsNullOrEmpty(snapshot[1])) add("Disk Activity", snapshot[1]);
                if (!string.IsNullOrEmpty(snapshot[2])) add("Network", snapshot[2]);
            }

            // With a fresh snapshot in hand this costs nothing; otherwise the sampler is started
            // and a later call finds it warm.
            TriggerLiveMetricsRefresh(snapshot);
        }

        // Kicks off one background sample when the snapshot is missing or stale. At most one
        // sampler runs at a time.
        private void TriggerLiveMetricsRefresh(string[] current = null)
        {
            var snapshot = current ?? liveMetricsSnapshot;
            // TickCount64 is a monotonic millisecond counter, so the age stays valid across
            // wall-clock changes. Before the first sample the stored ticks are zero, which makes
            // the age huge and forces a refresh.
            var age = Compat.TickCount64 - Volatile.Read(ref liveMetricsSampledTicks);
            // A missing snapshot always triggers a sample. A present one triggers a sample only
            // once it is older than LiveMetricsMaxAgeMs.
            if (snapshot != null && age <= LiveMetricsMaxAgeMs)
            {
                return;
            }

            // The 0→1 swap lets only one caller start a sampler. Callers that lose the race return
            // and keep whatever snapshot they already had.
            if (Interlocked.CompareExchange(ref liveMetricsSampling, 1, 0) != 0)
            {
                return;
            }

            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // The snapshot is published before its timestamp. A reader between the two
                    // writes sees new data with an old age, which at worst starts one extra
                    // sample.
                    liveMetricsSnapshot = SampleLiveMetrics();
                    Volatile.Write(ref liveMetricsSampledTicks, Compat.TickCount64);
                }
                catch (Exception ex)
                {
                    log.Warn(sessionId + ": live-metrics sample failed", ex);
                }
                finally
                {
                    // The flag is released in finally so a failed or throwing sample cannot block
                    // all later refreshes.
                    Interlocked.Exchange(ref liveMetricsSampling, 0);
                }
            });
        }

        // Formatted CPU % / disk throughput / network Mbps from perf-counter WMI. Loopback/tunnel
        // interfaces are excluded from the network total.
        private string[] SampleLiveMetrics()
        {
            // Each metric stays null when its query yields nothing. AppendLiveMetrics then skips
            // that entry.
            string cpu = null, disk = null, network = null;

            try
            {
                TryWmi("SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'", mo =>
                {
                    if (mo["PercentProcessorTime"] != null)
                    {
                        var pct = Convert.ToUInt64(mo["PercentProcessorTime"], System.Globalization.CultureInfo.InvariantCulture);
                        cpu = pct.ToString(System.Globalization.CultureInfo.InvariantCulture) + " %";
                    }
                });
            }
            catch { /* counter class unavailable */ }

            try
            {
                TryWmi("SELECT DiskBytesPersec FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk WHERE Name='_Total'", mo =>
                {
                    if (mo["DiskBytesPersec"] != null)
                    {
                        var bytesPerSec = Convert.ToUInt64(mo["DiskBytesPersec"], System.Globalization.CultureInfo.InvariantCulture);
                        // At 1048576 bytes/s and above the value is shown in MB/s, otherwise in
                        // KB/s. For example, 3145728 gives "3.0 MB/s" and 512000 gives "500 KB/s".
                        disk = bytesPerSec >= 1048576UL
                            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0} MB/s", bytesPerSec / 1048576.0)
                            : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0} KB/s", bytesPerSec / 1024.0);
                    }
                });
            }
            catch { }

            try
            {
                ulong rxBytes = 0, txBytes = 0;
                // Per-interface rates are summed across all remaining adapters, so two NICs each
                // receiving 1 MB/s count as 2 MB/s.
                TryWmi("SELECT Name, BytesReceivedPersec, BytesSentPersec FROM Win32_PerfFormattedData_Tcpip_NetworkInterface", mo =>
                {
                    var name = mo["Name"] as string ?? "";
                    if (name.IndexOf("Loopback", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("isatap", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Teredo", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return;
                    }

                    if (mo["BytesReceivedPersec"] != null) rxBytes += Convert.ToUInt64(mo["BytesReceivedPersec"], System.Globalization.CultureInfo.InvariantCulture);
                    if (mo["BytesSentPersec"] != null) txBytes += Convert.ToUInt64(mo["BytesSentPersec"], System.Globalization.CultureInfo.InvariantCulture);
                });

                // Bytes per second become decimal megabits. For example, 1250000 B/s × 8 / 1000000
                // = 10.0 Mbps.
                var rxMbps = (rxBytes * 8.0) / 1000000.0;
                var txMbps = (txBytes * 8.0) / 1000000.0;
                // This line is still produced when no interface matched, and then reads "↓ 0.0 / ↑
                // 0.0 Mbps".
                network = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "↓ {0:0.0} / ↑ {1:0.0} Mbps", rxMbps, txMbps);
            }
            catch { }

            return new[] { cpu, disk, network };
        }

        // Windows install date from the registry (stored as Unix seconds).
        private void AppendInstallDate(Action<String, String> add)
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var current = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var raw = current?.GetValue("InstallDate");
                // A missing or non-numeric value adds nothing rather than a bogus date.
                if (raw != null && long.TryParse(raw.ToString(), out var epoch))
                {
                    // InstallDate is seconds since 1970 UTC. It is shown in local time, so 0 would
                    // appear as the epoch shifted by the local offset.
                    var install = DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime;
                    add("Windows install date", install.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }
            catch (Exception ex)
            {
                log.Warn(sessionId + ": Could not read the Windows install date", ex);
            }
        }

        // Runs a WMI query and hands each row to the caller; a failed class or a syntax glitch must
        // never take the whole inventory down with it.
        private void TryWmi(string query, Action<ManagementBaseObject> handle)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(query);
                foreach (ManagementBaseObject mo in searcher.Get())
                {
                    // Each row is disposed as soon as its handler returns, so handlers must not
                    // keep the object.
                    using (mo)
                    {
                        // An exception from the handler aborts the remaining rows of this query
                        // too, but only this query.
                        handle(mo);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn(sessionId + ": WMI inventory query failed: " + query, ex);
            }
        }

        // Win32_ComputerSystem.DomainRole enum.
        private static string DomainRoleName(object? value)
        {
            if (value is null)
            {
                return "";
            }

            try
            {
                // Convert.ToInt32 throws for non-numeric values. The catch maps those, like
                // unknown codes, to "".
                return Convert.ToInt32(value) switch
                {
                    0 => "Standalone Workstation",
                    1 => "Member Workstation",
                    2 => "Standalone Server",
                    3 => "Member Server",
                    4 => "Backup Domain Controller",
                    5 => "Primary Domain Controller",
                    _ => "",
                };
            }
            catch
            {
                return "";
            }
        }

        // The usual CBS / Windows Update / session-manager markers for a pending reboot.
        private static bool IsRebootPending()
        {
            return RegistryKeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")
                || RegistryKeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")
                || RegistryValueExists(@"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations");
        }

        private static bool RegistryKeyExists(string subKey)
        {
            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process does not read the
                // redirected WOW6432Node keys.
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = hklm.OpenSubKey(subKey);
                return key is not null;
            }
            catch
            {
                return false;
            }
        }

        private static bool RegistryValueExists(string subKey, string valueName)
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = hklm.OpenSubKey(subKey);
                return key?.GetValue(valueName) is not null;
            }
            catch
            {
                return false;
            }
        }

        // Monitor topology for the "remote monitors" tool. A process outside session 0 enumerates
        // in-process; the session-0 agent asks an in-session helper in the desktop session.
        public override List<MonitorInfo> GetMonitors()
        {
            try
            {
                // Only session 0 has no desktop to enumerate. Any interactive session can read
                // monitors directly.
                if (System.Diagnostics.Process.GetCurrentProcess().SessionId != 0)
                {
                    return MonitorEnumerator.EnumerateLocal();
                }

                return EnumerateInSharedSession();
            }
            catch (Exception ex)
            {
                ToolProvider.log.Warn(sessionId + ": Could not enumerate host monitors", ex);
                return new List<MonitorInfo>();
            }
        }

        // Monitor list read by the in-session helper; falls back to in-process enumeration.
        private List<SYNEFEN.Remote.Lib.AgentTools.MonitorInfo> EnumerateInSharedSession()
        {
            return RunInSessionJson("enum-monitors", "mon", MonitorEnumerator.EnumerateLocal);
        }

        // Monitor details with EDID: in-process first, then (from session 0) via the in-session
        // helper, and finally the basic Win32_DesktopMonitor list.
        public List<MonitorDetail> GetMonitorDetails()
        {
            var details = new List<MonitorDetail>();
            try
            {
                details = MonitorDetailsUtility.EnumerateLocal();
            }
            catch (Exception ex)
            {
                log.Warn(sessionId + ": In-process monitor-detail enumeration failed", ex);
            }

            // An empty in-process result, not just an exception, moves on to the next source.
            if (details.Count > 0)
            {
                log.Debug($"{sessionId}: {details.Count} monitor(s) with EDID (in-process)");
                return details;
            }

            try
            {
                // The helper is tried only from session 0. Elsewhere in-process already ran, so
                // the code falls straight to the basic list.
                if (System.Diagnostics.Process.GetCurrentProcess().SessionId == 0)
                {
                    var sessionDetails = EnumerateDetailsInSharedSession();
                    if (sessionDetails.Count > 0)
                    {
                        log.Debug($"{sessionId}: {sessionDetails.Count} monitor(s) with EDID (in-session helper)");
                        return sessionDetails;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn(sessionId + ": In-session monitor-detail enumeration failed", ex);
            }

            try
            {
                var basic = MonitorDetailsUtility.EnumerateBasic();
                log.Debug($"{sessionId}: {basic.Count} monitor(s) from Win32_DesktopMonitor fallback");
                return basic;
            }
            catch (Exception ex)
            {
                log.Warn(sessionId + ": Basic monitor enumeration failed", ex);
                return new List<MonitorDetail>();
            }
        }

        // Monitor details read by the in-session helper; an empty list when it cannot run.
        private List<SYNEFEN.Remote.Lib.AgentTools.MonitorDetail> EnumerateDetailsInSharedSession()
        {
            return RunInSessionJson("enum-monitor-details", "mondet", () => new List<SYNEFEN.Remote.Lib.AgentTools.MonitorDetail>());
        }

        // The desktop user's clipboard: a process outside session 0 reads its own; the session-0
        // agent reads it in the desktop user's session, where the monitor helpers run.
        protected override string ReadClipboard()
        {
            if (System.Diagnostics.Process.GetCurrentProcess().SessionId != 0)
                return base.ReadClipboard();
            var sessionUser = GetResolvedDesktopUser()
                ?? throw new ClipboardUnavailableException("No user is signed in at the console, so there is no clipboard to read.");
            using var token = ImpersonationHelper.GetUserAccessToken(sessionUser);
            var result = UserProcess.Run("powershell -NoProfile -Command \"[Console]::OutputEncoding = [Text.Encoding]::UTF8; Get-Clipboard -Raw\"",
                token, "Default", Array.Empty<byte>(), TimeSpan.FromSeconds(10));
            using var reader = new StreamReader(new MemoryStream(result.Output));
            return reader.ReadToEnd();
        }

        // Runs "<appexe> <subcommand> --out <file>" in the interactive desktop session and
        // deserializes the JSON it writes into a list of T. A failed launch or an error falls back
        // to onSoftFailure; a timeout or a missing output file yields an empty list.
        private List<T> RunInSessionJson<T>(string subcommand, string filePrefix, Func<List<T>> onSoftFailure)
        {
            var drop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SYNEFEN", "Remote", "monitors");
            // A fresh GUID per call keeps concurrent helpers from writing to or deleting each
            // other's output.
            var outFile = Path.Combine(drop, filePrefix + "-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                Directory.CreateDirectory(drop);
                if (File.Exists(outFile))
                {
                    File.Delete(outFile);
                }

                var processPath = Compat.ProcessPath;
                var commandLine = $"\"{processPath}\" {subcommand} --out \"{outFile}\"";
                var sessionUser = GetResolvedDesktopUser();

                log.Debug(sessionId + ": Enumerating via in-session helper '" + subcommand + "' (user '" + sessionUser + "')");
                // The working directory is the drop folder, and the last argument is passed as
                // true.
                var sessionProcess = ImpersonationHelper.CreateNewProcess(commandLine, sessionUser, "Default", drop, true);
                if (sessionProcess is null)
                {
                    log.Warn(sessionId + ": Could not launch in-session helper '" + subcommand + "'; using fallback");
                    return onSoftFailure();
                }

                // The helper gets 10 seconds. On timeout it is killed and an empty list is
                // returned, not the fallback.
                if (!sessionProcess.WaitForExit(10 * 1000))
                {
                    log.Warn(sessionId + ": In-session helper '" + subcommand + "' timed out");
                    try { sessionProcess.Kill(); } catch { }
                    return new List<T>();
                }

                if (!File.Exists(outFile))
                {
                    log.Warn(sessionId + ": In-session helper '" + subcommand + "' produced no output");
                    return new List<T>();
                }

                // The attribute check runs before reading, so a reparse point throws and lands in
                // the catch, which returns the fallback.
                EnsureNotReparsePoint(outFile);
                var items = System.Text.Json.JsonSerializer.Deserialize<List<T>>(File.ReadAllText(outFile));
                log.Debug(sessionId + ": In-session helper '" + subcommand + "' reported " + (items?.Count ?? 0) + " item(s)");
                // JSON "null" deserializes to null and is turned into an empty list.
                return items ?? new List<T>();
            }
            catch (Exception ex)
            {
                log.Warn(sessionId + ": In-session helper '" + subcommand + "' failed; using fallback", ex);
                return onSoftFailure();
            }
            finally
            {
                // Cleanup of the temp file (own GUID-named path, best effort).
                try
                {
                    // This runs on every path, including timeout and fallback, so the drop folder
                    // does not accumulate files.
                    if (File.Exists(outFile))
                    {
                        File.Delete(outFile);
                    }
                }
                catch { }
            }
        }

        // Defense in depth for a temp file another process wrote under ProgramData; a reparse
        // point there is surprising and treated as tampering.
        private void EnsureNotReparsePoint(string outPath)
        {
            var attrs = File.GetAttributes(outPath);
            if (attrs.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException(sessionId + ": in-session helper output '" + outPath + "' is a reparse point; refusing to read it");
            }
        }

        // Windows IPv4 routing table in the shared route row shape; the interface column carries
        // the adapter name where one is known, else the interface index.
        protected override List<AgentToolResultChunk> BuildRoutes()
        {
            var names = InterfaceIndexNames();
            var routeRows = new List<List<string>>();
            try
            {
                foreach (var route in RouteTableUtility.GetIpv4Routes())
                {
                    // Interfaces missing from the name map show their numeric index instead.
                    var ifName = names.TryGetValue(route.InterfaceIndex, out var n)
                        ? n
                        : route.InterfaceIndex.ToString();

                    routeRows.Add(new List<string>
                    {
                        route.Destination,
                        route.Mask,
                        route.Gateway,
                        ifName,
                        route.Metric.ToString(),
                    });
                }
            }
            catch (Exception ex)
            {
                log.Warn(sessionId + ": Could not read the routing table", ex);
            }

            // A failure part-way still returns the rows gathered before it, possibly none.
            return ChunkTable("routes", RouteColumns(), routeRows);
        }

        // Name per IPv4 interface index from the adapter enumeration.
        private static Dictionary<int, string> InterfaceIndexNames()
        {
            var names = new Dictionary<int, string>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        var v4 = nic.GetIPProperties().GetIPv4Properties();
                        // When two adapters report the same IPv4 index, the first one enumerated
                        // keeps the name.
                        if (v4 is not null && !names.ContainsKey(v4.Index))
                        {
                            names[v4.Index] = nic.Name;
                        }
                    }
                    catch { /* not all adapters expose IPv4 properties */ }
                }
            }
            catch { /* adapter enumeration unavailable - indexes stand in */ }

            return names;
        }

        // "action" selects the HTML report; anything else yields the table view.
        private List<AgentToolResultChunk> BuildGroupPolicyResult(Dictionary<string, string> parameters)
        {
            // A missing action becomes "". Matching ignores case and surrounding spaces, so " HTML
            // " selects the report.
            var action = (parameters.GetValueOrDefault("action") ?? string.Empty).Trim().ToLowerInvariant();
            if (action == "report" || action == "html" || action == "fullreport" || action == "full-report")
            {
                return BuildGroupPolicyHtmlReport();
            }

            return BuildGroupPolicyTable();
        }

        private static string GroupPolicyTempDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SYNEFEN", "Remote", "gpresult");
            }
        }

        // Account whose user scope gpresult reports: the current user when not running as SYSTEM,
        // else the interactive desktop user; null when there is none.
        private string ResolveGpresultUser()
        {
            try
            {
                var identity = WindowsIdentity.GetCurrent();
                // A non-SYSTEM process reports on its own account, because it has no other user to
                // switch to.
                if (!identity.IsSystem)
                {
                    return string.IsNullOrWhiteSpace(identity.Name) ? null : identity.Name;
                }

                var desktopUser = GetResolvedDesktopUser();
                // Without an impersonable desktop user, the user scope is reported as nobody
                // logged on.
                if (!ImpersonationHelper.CanImpersonate(desktopUser))
                {
                    return null;
                }

                var sid = ImpersonationHelper.ResolveSessionUserSid(desktopUser);
                if (sid != null)
                {
                    try
                    {
                        // An account name is preferred. When translation fails, the session
                        // username is used instead.
                        var account = sid.Translate(typeof(NTAccount)).Value;
                        if (!string.IsNullOrWhiteSpace(account))
                        {
                            return account;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Warn(sessionId + ": could not translate desktop user SID " + sid.Value + " to an account name", ex);
                    }
                }

                var userName = ImpersonationHelper.ResolveSessionUsername(desktopUser);
                return string.IsNullOrWhiteSpace(userName) ? null : userName;
            }
            catch (Exception ex)
            {
                log.Warn(sessionId + ": could not resolve the desktop user for gpresult", ex);
                return null;
            }
        }

        // Resultant Set of Policy as a Scope/Category/Name/Details table. When no real policy row
        // could be read, the raw gpresult text is returned instead.
        private List<AgentToolResultChunk> BuildGroupPolicyTable()
        {
            var dir = GroupPolicyTempDir;
            var combinedXml = Path.Combine(dir, $"gp-{Guid.NewGuid():N}.xml");
            var computerXml = Path.Combine(dir, $"gp-c-{Guid.NewGuid():N}.xml");
            var rows = new List<GroupPolicyUtility.GpRow>();
            string user = null;

            try
            {
                Directory.CreateDirectory(dir);
                user = ResolveGpresultUser();

                XDocument combined = null;
                // The combined run needs a user. Without one, only the computer-scope run below is
                // attempted.
                if (user != null && GroupPolicyUtility.RunCombined(combinedXml, user))
                {
                    combined = GroupPolicyUtility.Load(combinedXml);
                }

                var hasComputer = combined != null && GroupPolicyUtility.HasScope(combined, "ComputerResults");
                var hasUser = combined != null && GroupPolicyUtility.HasScope(combined, "UserResults");

                // Computer results are taken from the combined document when present, to avoid a
                // second gpresult run.
                if (hasComputer)
                {
                    rows.AddRange(GroupPolicyUtility.ParseScope(combined, "Computer", "ComputerResults"));
                }
                else
                {
                    // This separate computer-only run covers both a missing user and a combined
                    // run that lacked the computer scope.
                    var computerDoc = GroupPolicyUtility.RunComputerScope(computerXml) ? GroupPolicyUtility.Load(computerXml) : null;
                    if (computerDoc != null && GroupPolicyUtility.HasScope(computerDoc, "ComputerResults"))
                    {
                        rows.AddRange(GroupPolicyUtility.ParseScope(computerDoc, "Computer", "ComputerResults"));
                    }
                    else
                    {
                        rows.Add(new GroupPolicyUtility.GpRow { Scope = "Computer", Category = "Summary", Name = "Status", Details = "Could not read computer RSoP (gpresult failed or timed out)." });
                    }
                }

                // A missing user and a failed user scope are reported as different status rows.
                if (user == null)
                {
                    rows.Add(new GroupPolicyUtility.GpRow { Scope = "User", Category = "Summary", Name = "Status", Details = "No interactive user logged on." });
                }
                else if (hasUser)
                {
                    rows.AddRange(GroupPolicyUtility.ParseScope(combined, "User", "UserResults"));
                }
                else
                {
                    rows.Add(new GroupPolicyUtility.GpRow { Scope = "User", Category = "Summary", Name = "Status", Details = "Could not read RSoP for user '" + user + "'." });
                }
            }
            catch (Exception ex)
            {
                log.Warn(sessionId + ": Group Policy Result enumeration failed", ex);
            }
            finally
            {
                try
                {
                    if (File.Exists(combinedXml))
                    {
                        File.Delete(combinedXml);
                    }
                }
                catch { }

                try
                {
                    if (File.Exists(computerXml))
                    {
                        File.Delete(computerXml);
                    }
                }
                catch { }
            }

            // The raw text replaces the table only when every row is a Summary status. If gpresult
            // returns no text either, the status table is still sent.
            if (!rows.Any(r => r.Category != "Summary"))
            {
                var rawText = GroupPolicyUtility.RunRawText();
                if (!string.IsNullOrWhiteSpace(rawText))
                {
                    var chunk = new AgentToolResultChunk { ToolId = "group-policy-result", Kind = AgentToolResultKind.Text, IsLast = true };
                    // CR is removed before splitting on LF, so "a\r\nb" becomes ["a", "b"] on
                    // either line ending.
                    chunk.Lines.AddRange(rawText.Replace("\r", "").Split('\n'));
                    return new List<AgentToolResultChunk> { chunk };
                }
            }

            var table = rows.Select(r => new List<string> { r.Scope, r.Category, r.Name, r.Details }).ToList();
            log.Info($"{sessionId}: Group Policy Result produced {table.Count} row(s) " + $"(user scope: {user ?? "nobody logged on"})");
            return ChunkTable("group-policy-result", new List<string> { "Scope", "Category", "Name", "Details" }, table);
        }

        // Full gpresult HTML report, uploaded to file sharing; the chunk carries its public URL.
        private List<AgentToolResultChunk> BuildGroupPolicyHtmlReport()
        {
            var root = GroupPolicyTempDir;
            // The first eight hex characters of a GUID give each report its own folder, so the
            // fixed timestamped file name cannot collide across runs.
            var workDir = Path.Combine(root, Guid.NewGuid().ToString("N").Substring(0, 8));
            var fileName = $"GPResult-{SanitizeFileName(Environment.MachineName)}-{DateTime.Now:yyyyMMdd-HHmmss}.html";
            var reportPath = Path.Combine(workDir, fileName);

            try
            {
                Directory.CreateDirectory(workDir);
                var user = ResolveGpresultUser();
                var produced = user != null && GroupPolicyUtility.RunHtmlReport(reportPath, user);
                if (!produced)
                {
                    // A failed user-scoped run is retried with no user, so a computer-only report
                    // is still produced.
                    produced = GroupPolicyUtility.RunHtmlReport(reportPath, null);
                }

                if (!produced || !File.Exists(reportPath))
                {
                    return new List<AgentToolResultChunk>
                    {
                        new AgentToolResultChunk
                        {
                            ToolId = "group-policy-result",
                            Kind = AgentToolResultKind.KeyValue,
                            IsLast = true,
                            Error = "Could not produce the Group Policy report (gpresult failed or timed out).",
                        },
                    };
                }

                var bytes = new FileInfo(reportPath).Length;
                // The upload blocks this thread until it completes. An upload exception propagates
                // to the caller, and finally still removes the local copy.
                var url = FileSharingEndpoints.PublicUrl(
                    spacesService.UploadFile(new FileInfo(reportPath), sessionId, null, CancellationToken.None).GetAwaiter().GetResult());
                log.Info($"{sessionId}: Group Policy report '{fileName}' ({bytes} bytes) uploaded " + $"(user scope: {user ?? "nobody logged on"})");

                return new List<AgentToolResultChunk>
                {
                    new AgentToolResultChunk
                    {
                        ToolId = "group-policy-result",
                        Kind = AgentToolResultKind.KeyValue,
                        Pairs = new List<AgentToolPair>
                        {
                            new AgentToolPair("url", url),
                            new AgentToolPair("fileName", fileName),
                            new AgentToolPair("bytes", bytes.ToString()),
                        },
                        IsLast = true,
                    },
                };
            }
            finally
            {
                try
                {
                    if (File.Exists(reportPath))
                    {
                        File.Delete(reportPath);
                    }
                }
                catch { }

                try
                {
                    if (Directory.Exists(workDir))
                    {
                        // The work folder is removed recursively, including any extra files
                        // gpresult left behind.
                        Directory.Delete(workDir, true);
                    }
                }
                catch { }
            }
        }
    }
}
