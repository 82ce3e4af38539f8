/*
 * Supplies the Unix (Linux and macOS) side of the tool provider: it sets up requested
 * remote-access types during client setup, opens pseudo-terminal shells and answers agent tool
 * requests by reading system files or running system commands. During setup only VNC on macOS does
 * real work. It starts the screen-sharing server through MacVncUtility, records that it did so,
 * and keeps a repeating heartbeat going until Cleanup stops it and restores the earlier state.
 * RunTool dispatches agent tools to builders that run commands through RunProcess or
 * RunProcessFull, parse the text into string rows and return them through ChunkTable. Service
 * start, stop and restart are the tools here that change the machine, and they are refused under
 * read-only access.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using SYNEFEN.Remote.Lib;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.Lib.DataClasses;
using SYNEFEN.Remote.Lib.MacOs;
using SYNEFEN.Remote.Lib.Pty;
using SYNEFEN.Remote.SignalR.Client.Audit;

using Timer = System.Timers.Timer;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Platform checks are made per call with RuntimeInformation or OperatingSystem, so one
    /// instance serves both Linux and macOS and picks its behaviour at each request.
    /// </summary>
    class UnixToolProvider : ToolProvider
    {
        /// <summary>
        /// How often the open macOS VNC session proves to the helper that the
        /// technician is still connected.
        /// </summary>
        private const int VNC_HEARTBEAT_INTERVAL_SECONDS = 30;

        /// <summary>
        /// Set only after MacVncUtility.StartVncServer returns, and cleared by Cleanup; it decides
        /// whether Cleanup has any VNC state to restore.
        /// </summary>
        private bool vncStarted;
        /// <summary>
        /// Null whenever no heartbeat is running. StartVncHeartbeat creates it and StopVncHeartbeat
        /// disposes it and sets it back to null.
        /// </summary>
        private Timer vncHeartbeatTimer;

        public UnixToolProvider(String sessionId) : base(sessionId)
        {
        }

        /// <summary>
        /// Does nothing unless StartVNC got past starting the server, so calling it on a provider
        /// that never ran VNC, or calling it twice, is harmless.
        /// </summary>
        public override void Cleanup()
        {
            if (vncStarted)
            {
                log.Info(sessionId + ": VNC was started, restoring macOS VNC/ARD state");
                // The heartbeat is stopped before the macOS state is restored, and the flag is
                // then cleared so a later Cleanup skips this block.
                StopVncHeartbeat();
                MacVncUtility.RestoreState(sessionId);
                vncStarted = false;
            }
        }

        public override void ClientSetup(Microsoft.AspNetCore.SignalR.Client.HubConnection connection, SetupData data)
        {
            log.Debug($"{sessionId}: ClientSetup in UnixToolprovider called with SetupData={data}");

            // The base setup runs first, for every host and type, before any Unix-specific work.
            base.ClientSetup(connection, data);

            // Local setup happens only when the target host is the loopback address; for any other
            // host this method does nothing beyond the base call and logging.
            if (data.Host == "127.0.0.1")
            {
                // A type that matches no case falls through silently, while vnc-rs, rdp and msra
                // end in NotSupportedException (rdp and msra through their helper methods).
                switch (data.Type)
                {
                    case "ssh":
                        StartSSH();
                        break;
                    case "vnc":
                        StartVNC(data.VncConfig);
                        break;
                    case "vnc-rs":
                        throw new NotSupportedException("Using vnc-rs on Unix is not supported (Windows only)");
                    case "rdp":
                        SetupRDP(data.Port);
                        break;
                    case "msra":
                        StartMSRA(data.MsraConfig);
                        break;
                }
            }

            log.Debug(sessionId + ": ClientSetup end");
        }

        public override void CreateLocalTempUser(string username, string password, bool admin)
        {
            throw new NotImplementedException("Creating a local user account is not yet supported on Unix systems");
        }

        public override Task<bool> Execute(string command)
        {
            throw new NotImplementedException("Execute on Unix is not yet supported");
        }

        /// <summary>
        /// Throws UnauthorizedAccessException under read-only access before any process is started,
        /// so callers must be ready for that exception rather than a null session.
        /// </summary>
        public override SYNEFEN.Remote.Lib.Pty.IPtySession CreatePtySession(string shell, string runAs, int cols, int rows)
        {
            if (ReadOnlyAccess())
                throw new UnauthorizedAccessException(NO_ACCESS_ERROR);
            // The shell is always taken from ResolveLoginShell, whatever value the shell argument
            // carries.
            var command = ResolveLoginShell();
            log.Info($"{sessionId}: Opening Unix shell '{command}' ({cols}x{rows})");
            var session = new UnixPtySession();
            // An empty argument string starts the shell with no arguments, at the requested
            // terminal size in columns and rows.
            session.Start(command, string.Empty, cols, rows);
            return session;
        }

        /// <summary>
        /// Picks the shell in fallback order. For example, SHELL=/bin/zsh, if that file exists, is
        /// returned as is. With SHELL unset, macOS yields /bin/zsh if present, else /bin/bash, and
        /// Linux yields /bin/bash if present, else /bin/sh.
        /// </summary>
        private static string ResolveLoginShell()
        {
            // A SHELL value that names a missing file is ignored, so a stale variable still leads
            // to a working shell.
            var shell = Environment.GetEnvironmentVariable("SHELL");
            if (!string.IsNullOrWhiteSpace(shell) && File.Exists(shell))
                return shell;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return File.Exists("/bin/zsh") ? "/bin/zsh" : "/bin/bash";
            return File.Exists("/bin/bash") ? "/bin/bash" : "/bin/sh";
        }

        /// <summary>
        /// Meant to run at process start. On macOS it clears VNC/ARD state left behind when an
        /// earlier session ended without Cleanup; on other Unix systems it only logs a warning.
        /// </summary>
        public override void StartupCleanup()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                log.Debug(sessionId + ": StartupCleanup on macOS, recovering any leftover VNC state from a previous crash");
                MacVncUtility.CleanupLeftovers();
            }
            else
                log.Warn("StartupCleanup called for UnixToolProvider not doing anything!");
        }

        public void SetupRDP(int port)
        {
            throw new NotSupportedException("Using RDP on Unix is not supported");
        }

        public void StartMSRA(MsraConfig config)
        {
            throw new NotSupportedException("Using MSRA on Unix is not supported");
        }

        /// <summary>
        /// Only writes two debug lines; no process, file or setting is touched for an ssh session.
        /// </summary>
        public void StartSSH()
        {
            log.Debug(sessionId + ": StartSSH on Linux");

            log.Debug(sessionId + ": StartSSH end on Linux, doing nothing");
        }

        /// <summary>
        /// Throws NotSupportedException off macOS. On macOS it enables the server, then checks
        /// whether it is listening, and warns the technician on failure without throwing.
        /// </summary>
        public void StartVNC(VncConfig config)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                throw new NotSupportedException("Using VNC on this Unix platform is not supported (macOS only)");

            log.Debug($"{sessionId}: StartVNC on macOS with config={config}");

            // usedPort receives the port the server actually uses, which can differ from
            // config.Port when DynamicallyAssignPort is set; it is only used in the log lines
            // below.
            MacVncUtility.StartVncServer(sessionId,
                config.Password,
                config.Port,
                config.AllowRemoteConnections,
                config.DynamicallyAssignPort,
                out var usedPort);
            // The flag and heartbeat are set before the listening check, so even a server that
            // failed to listen still has its state restored by Cleanup.
            vncStarted = true;
            StartVncHeartbeat();

            // A failed check does not undo the start or abort setup; it logs a warning and shows a
            // message to the technician, and the method then returns normally.
            if (!MacVncUtility.VerifyVncListening())
            {
                log.Warn($"{sessionId}: VNC does not appear to be listening on port {usedPort} " +
                         "after enabling ARD");
                SignalRClient.GetInstance.ShowErrorMessageWebsupporter(
                    "The Mac's screen sharing (VNC) server could not be started. This usually means " +
                    "Remote Management lacks the required Screen Recording / Accessibility permission. " +
                    "An administrator must grant it (e.g. via an MDM PPPC profile). " +
                    "See: https://help.synefen.com/synefen-remote/troubleshooting");
            }

            log.Debug($"{sessionId}: StartVNC on macOS end (port {usedPort})");
        }

        /// <summary>
        /// Safe to call repeatedly: any existing timer is torn down first, so at most one heartbeat
        /// timer is alive per provider.
        /// </summary>
        private void StartVncHeartbeat()
        {
            StopVncHeartbeat();
            // The interval is given in milliseconds: 30 seconds times 1000 gives 30000 ms.
            // AutoReset keeps the timer firing until it is stopped.
            vncHeartbeatTimer = new Timer(VNC_HEARTBEAT_INTERVAL_SECONDS * 1000.0);
            vncHeartbeatTimer.Elapsed += OnVncHeartbeat;
            vncHeartbeatTimer.AutoReset = true;
            vncHeartbeatTimer.Start();
            // One heartbeat is sent at once, because the timer's first Elapsed event only comes
            // after a full interval.
            MacVncUtility.Heartbeat(sessionId);
        }

        /// <summary>
        /// Runs on a thread-pool thread each time the System.Timers.Timer elapses, and only
        /// forwards the session id to MacVncUtility.
        /// </summary>
        private void OnVncHeartbeat(object sender, System.Timers.ElapsedEventArgs e)
        {
            MacVncUtility.Heartbeat(sessionId);
        }

        /// <summary>
        /// Stops, unsubscribes and disposes in that order, then sets the field to null so a second
        /// call does nothing.
        /// </summary>
        private void StopVncHeartbeat()
        {
            if (vncHeartbeatTimer != null)
            {
                vncHeartbeatTimer.Stop();
                vncHeartbeatTimer.Elapsed -= OnVncHeartbeat;
                vncHeartbeatTimer.Dispose();
                vncHeartbeatTimer = null;
            }
        }


        internal override void OpenFileLocation(string fileLocation)
        {
            throw new NotImplementedException("Opening a file location on Unix is not supported");
        }

        // ---- Agent tools --------------------------------------------------

        /// <summary>
        /// Read-only agent tools on Unix, adapted to each OS: Linux reads the
        /// kernel routing table and the package database; macOS uses netstat,
        /// /Applications and launchctl.
        /// </summary>
        public override List<AgentToolResultChunk> RunTool(string toolId, Dictionary<string, string> parameters)
        {
            log.Debug(sessionId + ": RunTool '" + toolId + "' (unix)");
            switch (toolId)
            {
                case "installed-software":
                    return BuildInstalledSoftware();
                case "services":
                    return BuildServices();
                case "users":
                    return BuildUsers();
                case "scheduled-tasks":
                {
                    // A missing action parameter becomes an empty string, which leads to the cron
                    // table listing; only the action "detail", in any letter case, gets the single
                    // not-supported message chunk.
                    var action = parameters.GetValueOrDefault("action") ?? "";
                    if (action.Equals("detail", StringComparison.OrdinalIgnoreCase))
                    {
                        return new List<AgentToolResultChunk>
                        {
                            ActionResult("scheduled-tasks", null,
                                "Task details are not supported on Linux."),
                        };
                    }
                    return BuildCronTable();
                }
                // The three service actions share ControlService, which maps the tool id to a
                // systemctl verb and returns one chunk, so each call yields a one-element list.
                case "service-restart":
                case "service-start":
                case "service-stop":
                    return new List<AgentToolResultChunk>
                    {
                        ControlService(toolId, parameters),
                    };
                case "change-log":
                    return UnixChangeLog(parameters);
                default:
                    return base.RunTool(toolId, parameters);
            }
        }

        /// <summary>
        /// Wraps ChangeLogTool.Unix in one chunk marked as the last. A non-null Error makes it an
        /// Error chunk; otherwise its key-value pairs become an Info chunk.
        /// </summary>
        private static List<AgentToolResultChunk> UnixChangeLog(Dictionary<string, string> parameters)
        {
            var result = ChangeLogTool.Unix(parameters);
            var chunk = new AgentToolResultChunk { ToolId = "change-log", IsLast = true };
            if (result.Error != null)
            {
                chunk.Kind = AgentToolResultKind.Error;
                chunk.Error = result.Error;
            }
            else
            {
                chunk.Kind = AgentToolResultKind.Info;
                // A null Pairs list is turned into an empty list, so the chunk has no pairs rather
                // than a null collection.
                chunk.Pairs = (result.Pairs ?? new List<System.Collections.Generic.KeyValuePair<string, string>>())
                    .Select(kv => new AgentToolPair(kv.Key, kv.Value))
                    .ToList();
            }
            return new List<AgentToolResultChunk> { chunk };
        }

        /// <summary>
        /// Linux reads the kernel routing table directly, macOS parses netstat, and any other OS
        /// falls back to the base implementation.
        /// </summary>
        protected override List<AgentToolResultChunk> BuildRoutes()
        {
            if (OperatingSystem.IsLinux())
                return BuildLinuxRoutes();
            if (OperatingSystem.IsMacOS())
                return BuildMacRoutes();
            return base.BuildRoutes();
        }

        /// <summary>
        /// Builds rows in the order destination, mask, gateway, interface, metric, the same order
        /// BuildMacRoutes uses for ChunkTable. A read failure is logged and an empty table is
        /// returned instead of an error.
        /// </summary>
        private List<AgentToolResultChunk> BuildLinuxRoutes()
        {
            var rows = new List<List<string>>();
            try
            {
                // /proc/net/route: Iface Destination Gateway Flags RefCnt
                // Use Mask Metric ... all values little-endian hex.
                var lines = File.ReadAllLines("/proc/net/route");
                // Starting at 1 skips the header; an empty file, or one with only a header, gives
                // an empty table.
                for (int i = 1; i < lines.Length; i++) // skip the header row
                {
                    var f = lines[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // The table has 11 columns (Iface, Destination, Gateway, Flags, RefCnt, Use,
                    // Metric, Mask, MTU, Window, IRTT), so shorter lines are skipped rather than
                    // indexed out of range.
                    if (f.Length < 11)
                        continue;
                    var iface = f[0];
                    var dest = HexLeToIp(f[1]);
                    var gateway = HexLeToIp(f[2]);
                    // Index 7 is the Mask column and index 6, used below, is Metric; both come
                    // from the column order above.
                    var mask = HexLeToIp(f[7]);
                    // Metric is decimal in this file. Parsing and printing it again trims padding
                    // such as leading zeros, and the raw text is kept if it does not parse.
                    var metric = int.TryParse(f[6], out var m) ? m.ToString() : f[6];
                    rows.Add(new List<string> { dest, mask, gateway, iface, metric });
                }
            }
            catch (Exception e)
            {
                log.Warn(sessionId + ": Could not read /proc/net/route", e);
            }
            return ChunkTable("routes", ToolProvider.RouteColumns(), rows);
        }

        /// <summary>
        /// Takes the IPv4 routing table from netstat. Lines before the header that starts with
        /// Destination are ignored, and every line after it with at least four tokens becomes a
        /// row.
        /// </summary>
        private List<AgentToolResultChunk> BuildMacRoutes()
        {
            var rows = new List<List<string>>();
            try
            {
                var output = RunProcess("/usr/sbin/netstat", new[] { "-rn", "-f", "inet" });
                // Stays false until the column header is seen, so the title lines netstat prints
                // above the table never become rows.
                var started = false;
                foreach (var raw in output.Split('\n'))
                {
                    var line = raw.TrimEnd();
                    if (line.Length == 0)
                        continue;
                    if (!started)
                    {
                        if (line.StartsWith("Destination"))
                            started = true;
                        continue;
                    }
                    // Destination Gateway Flags ... Netif
                    var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // The first token is the destination, the second the gateway and the fourth
                    // the interface. Mask and metric are left empty because this output has no
                    // such columns.
                    if (p.Length >= 4)
                        rows.Add(new List<string> { p[0], "", p[1], p[3], "" });
                }
            }
            catch (Exception e)
            {
                log.Warn(sessionId + ": Could not read macOS routes via netstat", e);
            }
            // netstat does not print the metric.
            return ChunkTable("routes", ToolProvider.RouteColumns(), rows);
        }

        /// <summary>
        /// Turns the hex text of /proc/net/route into dotted form. BitConverter.GetBytes emits
        /// bytes in host order, so on a little-endian machine "0100A8C0" (0x0100A8C0) gives bytes
        /// C0 A8 00 01 and prints as 192.168.0.1.
        /// </summary>
        private static string HexLeToIp(string hexLe)
        {
            try
            {
                var bytes = BitConverter.GetBytes(Convert.ToUInt32(hexLe, 16));
                return new IPAddress(bytes).ToString();
            }
            catch
            {
                // Text that is not valid hex, or is too long for a 32-bit value, is returned
                // unchanged rather than failing the whole table.
                return hexLe;
            }
        }

        /// <summary>
        /// Tries macOS applications, then dpkg-query, then rpm, and uses only the first source that
        /// applies. Rows are (Name, Version) sorted case-insensitively by name. Any exception
        /// throws away partial rows and returns a single not-supported chunk.
        /// </summary>
        private List<AgentToolResultChunk> BuildInstalledSoftware()
        {
            var rows = new List<List<string>>();
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // One row per installed .app bundle -- macOS has no central
                    // uninstall registry, but /Applications is the closest
                    // analogue to Windows' "Installed Software".
                    foreach (var line in RunProcess("/bin/ls", new[] { "-1", "/Applications" })
                                 .Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var name = line.Trim();
                        // Strips the four-character bundle suffix, so "Calculator.app" is listed
                        // as "Calculator"; entries without it are kept as named. The version is
                        // left empty because ls gives none.
                        if (name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                            name = name.Substring(0, name.Length - 4);
                        if (!string.IsNullOrWhiteSpace(name))
                            rows.Add(new List<string> { name, "" });
                    }
                }
                else if (CommandExists("dpkg-query"))
                {
                    // The format string makes dpkg-query print one "name<TAB>version" line per
                    // package, which the split below relies on.
                    foreach (var line in RunProcess("dpkg-query",
                                          new[] { "-W", "-f=${Package}\t${Version}\n" })
                                 .Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var p = line.Split('\t');
                        rows.Add(new List<string> { p[0], p.Length > 1 ? p[1] : "" });
                    }
                }
                else if (CommandExists("rpm"))
                {
                    // The rpm query format gives the same "name<TAB>version" lines as the dpkg
                    // branch, so both share one parsing rule.
                    foreach (var line in RunProcess("rpm",
                                          new[] { "-qa", "--qf", "%{NAME}\t%{VERSION}\n" })
                                 .Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var p = line.Split('\t');
                        rows.Add(new List<string> { p[0], p.Length > 1 ? p[1] : "" });
                    }
                }
                else
                {
                    // Reached only on a non-macOS system where neither package tool is found by
                    // CommandExists.
                    return new List<AgentToolResultChunk> { NotSupported("installed-software") };
                }
            }
            catch (Exception e)
            {
                log.Warn(sessionId + ": Could not list installed software", e);
                return new List<AgentToolResultChunk> { NotSupported("installed-software") };
            }
            // Sorting uses ordinal case-insensitive order, so "zlib" and "Zlib" sort together and
            // no culture rules apply.
            rows = rows.OrderBy(r => r[0], StringComparer.OrdinalIgnoreCase).ToList();
            return ChunkTable("installed-software", new List<string> { "Name", "Version" }, rows);
        }

        /// <summary>
        /// Lists current login sessions from who as (User, Terminal, Login Time) rows sorted by
        /// user. If who is missing, or running it throws, the result is a single not-supported
        /// chunk.
        /// </summary>
        private List<AgentToolResultChunk> BuildUsers()
        {
            var rows = new List<List<string>>();
            try
            {
                // Presence is checked by name through which, but the command is then run from the
                // fixed path /usr/bin/who.
                if (!CommandExists("who"))
                    return new List<AgentToolResultChunk> { NotSupported("users") };
                foreach (var line in RunProcess("/usr/bin/who", Array.Empty<string>())
                             .Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    var cols = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (cols.Length >= 2)
                    {
                        var user = cols[0];
                        var tty = cols[1];
                        // Every token after the terminal is joined with single spaces, so the time
                        // and any further fields who prints end up together in Login Time.
                        var login = string.Join(' ', cols.Skip(2));
                        rows.Add(new List<string> { user, tty, login });
                    }
                }
            }
            catch (Exception e)
            {
                log.Warn(sessionId + ": Could not list logged-in users", e);
                return new List<AgentToolResultChunk> { NotSupported("users") };
            }
            rows = rows.OrderBy(r => r[0], StringComparer.OrdinalIgnoreCase).ToList();
            return ChunkTable("users", new List<string> { "User", "Terminal", "Login Time" }, rows);
        }

        /// <summary>
        /// Runs an executable with the given arguments and returns its
        /// standard output. Exit code is not checked -- callers treat empty
        /// output as "nothing found". Arguments are passed via the argument
        /// list, never through a shell, so no quoting issues or injection.
        /// </summary>
        private static string RunProcess(string fileName, string[] arguments)
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var a in arguments)
                psi.ArgumentList.Add(a);
            using (var process = new Process { StartInfo = psi })
            {
                // Start throws if the executable cannot be launched; every caller wraps this in a
                // try block that logs or reports not supported.
                process.Start();
                // ReadToEnd blocks until the child closes standard output, so output is complete
                // before the timed wait below.
                var output = process.StandardOutput.ReadToEnd();
                // The wait is capped at 15 seconds and its result is ignored; the output already
                // read is returned either way.
                process.WaitForExit(15000);
                return output;
            }
        }

        // ---- Cron table ---------------------------------------------------

        /// <summary>
        /// Lists scheduled jobs from the crontab sources most Linux systems
        /// use: /etc/crontab, /etc/cron.d/* and the current user's crontab via
        /// <c>crontab -l</c>. Each source is parsed independently and a missing
        /// one is simply skipped. Output columns: Schedule (the cron expression
        /// or @reboot/@daily/...), User, Command, Source.
        /// </summary>
        private List<AgentToolResultChunk> BuildCronTable()
        {
            // Rows are added in source order, /etc/crontab, then each /etc/cron.d file, then the
            // user's crontab, and are not sorted, so the Source column shows where each job came
            // from.
            var rows = new List<List<string>>();

            // /etc/crontab and /etc/cron.d/* have an extra "user" column.
            try
            {
                if (File.Exists("/etc/crontab"))
                    ParseCronLines(File.ReadAllLines("/etc/crontab"), hasUserColumn: true,
                        source: "/etc/crontab", rows: rows);
            }
            catch (Exception e)
            {
                log.Warn(sessionId + ": Could not read /etc/crontab", e);
            }

            // Failing to enumerate /etc/cron.d skips only that source. An unreadable single file
            // is logged at debug level and the other files are still read.
            try
            {
                foreach (var file in Directory.EnumerateFiles("/etc/cron.d"))
                {
                    try { ParseCronLines(File.ReadAllLines(file), hasUserColumn: true, source: file, rows: rows); }
                    catch (Exception e) { log.Debug($"{sessionId}: Skipping unreadable cron file '{file}': {e.Message}"); }
                }
            }
            catch { /* no cron.d -- fine */ }

            // Current user's crontab.
            try
            {
                // RunProcessFull is used here because the exit code matters: crontab -l exits with
                // a non-zero code when the user has no crontab, and that output must not be parsed
                // as jobs.
                var (exit, output, _) = RunProcessFull("crontab", new[] { "-l" });
                if (exit == 0)
                {
                    // The user is the account this process runs as, since crontab -l lists that
                    // account's table; it fills the User column because user crontab lines have
                    // none.
                    var user = Environment.UserName;
                    ParseCronLines(output.Split('\n'), hasUserColumn: false,
                        source: "crontab (" + user + ")", rows: rows, user: user);
                }
            }
            catch { /* crontab not present or not permitted -- fine */ }

            return ChunkTable("scheduled-tasks",
                new List<string> { "Schedule", "User", "Command", "Source" }, rows);
        }

        /// <summary>
        /// Parses crontab lines. <paramref name="hasUserColumn"/> distinguishes
        /// system crontab files (5-field schedule + user + command) from user
        /// crontabs (5-field schedule + command). Blank lines, comments and
        /// environment assignments (<c>NAME=value</c>) are skipped.
        /// </summary>
        private static void ParseCronLines(IEnumerable<string> lines, bool hasUserColumn,
            string source, List<List<string>> rows, string user = "")
        {
            // Appends at most one row per line to rows, which the caller owns and shares across
            // all cron sources.
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // Lines are trimmed first, so indented comments are skipped too.
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;

                // Splitting on spaces and tabs with empty entries removed collapses runs of
                // whitespace. A non-empty trimmed line always gives at least one token, so cols[0]
                // is safe to read.
                var cols = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Environment assignment: NAME=value  (no spaces in the first token).
                if (cols[0].Contains('='))
                    continue;

                string schedule;
                int next;
                // A shortcut such as @daily takes one token instead of five. For example, "@daily
                // root /usr/local/bin/job" gives schedule "@daily", user "root" and command
                // "/usr/local/bin/job".
                if (cols[0].StartsWith("@"))
                {
                    schedule = cols[0];   // @reboot, @daily, @hourly, ...
                    next = 1;
                }
                else
                {
                    if (cols.Length < 6)
                        continue;
                    schedule = string.Join(' ', cols.Take(5));
                    next = 5;
                }

                var commandUser = user;
                if (hasUserColumn)
                {
                    // A system line that ends right after its schedule has no user token and is
                    // skipped.
                    if (cols.Length <= next) continue;
                    commandUser = cols[next];
                    next++;
                }
                // The command's tokens are joined with single spaces, so its original spacing and
                // tabs are not kept.
                var command = string.Join(' ', cols.Skip(next));
                // A line with a schedule, and user where needed, but no command adds no row.
                if (command.Length == 0)
                    continue;

                rows.Add(new List<string> { schedule, commandUser, command, source });
            }
        }

        // ---- Inventory extras ---------------------------------------------

        /// <summary>
        /// Adds the Linux distribution, RAM and disks to the baseline
        /// inventory, reading /etc/os-release and /proc/meminfo where present.
        /// </summary>
        protected override void AppendInventoryExtras(Action<string, string> add)
        {
            // Distribution (Linux only)
            try
            {
                // Each source has its own try block, so a failure reading os-release still lets
                // memory and disk details be added.
                if (File.Exists("/etc/os-release"))
                {
                    foreach (var line in File.ReadAllLines("/etc/os-release"))
                    {
                        // Only the first PRETTY_NAME line is used, and the loop breaks after it
                        // even when its value is empty.
                        if (!line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal)) continue;
                        // Surrounding whitespace and double quotes are removed, so
                        // PRETTY_NAME="Example Linux" is added as Example Linux.
                        var pretty = line.Substring("PRETTY_NAME=".Length).Trim().Trim('"');
                        if (pretty.Length > 0) add("Distribution", pretty);
                        break;
                    }
                }
            }
            catch (Exception e) { log.Debug(sessionId + ": Could not read /etc/os-release: " + e.Message); }

            try
            {
                // MemTotal becomes RAM Total and MemAvailable becomes RAM Free; a line whose
                // number does not parse adds nothing.
                if (File.Exists("/proc/meminfo"))
                {
                    foreach (var line in File.ReadAllLines("/proc/meminfo"))
                    {
                        if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
                        {
                            var val = MeminfoGb(line);
                            if (val.Length > 0) add("RAM Total", val);
                        }
                        else if (line.StartsWith("MemAvailable:", StringComparison.Ordinal))
                        {
                            var val = MeminfoGb(line);
                            if (val.Length > 0) add("RAM Free", val);
                        }
                    }
                }
            }
            catch (Exception e) { log.Debug(sessionId + ": Could not read /proc/meminfo: " + e.Message); }

            // Disk inventory is appended on every platform, after the Linux-only file reads,
            // whatever they found.
            AppendDiskInventory(add);
        }

        /// <summary>
        /// Converts a meminfo line given in kB to gigabytes with one decimal. For example,
        /// "MemTotal: 16318384 kB" gives 16318384 / 1024 / 1024 ≈ 15.56, shown as "15.6 GB". A
        /// missing or non-numeric value returns an empty string.
        /// </summary>
        private static string MeminfoGb(string line)
        {
            var cols = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (cols.Length < 2 || !long.TryParse(cols[1], out var kb)) return "";
            return $"{kb / 1024.0 / 1024.0:0.0} GB";
        }

        /// <summary>
        /// Runs an executable and returns (exit code, stdout, stderr). Unlike
        /// <see cref="RunProcess"/>, the exit code is not ignored.
        /// </summary>
        private static (int exitCode, string stdout, string stderr) RunProcessFull(
            string fileName, string[] arguments)
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var a in arguments)
                psi.ArgumentList.Add(a);
            using (var process = new Process { StartInfo = psi })
            {
                process.Start();
                // Standard output is read fully before standard error, and only then is the exit
                // waited for.
                var stdout = process.StandardOutput.ReadToEnd();
                var stderr = process.StandardError.ReadToEnd();
                // The wait is capped at 30 seconds before ExitCode is read for the returned tuple.
                process.WaitForExit(30000);
                return (process.ExitCode, stdout, stderr);
            }
        }

        /// <summary>
        /// Manually starts, stops, or restarts a systemd service via
        /// <see cref="RunProcessFull"/>; this does not modify installed service
        /// startup/enablement configuration. Permission errors surface from
        /// systemctl's own output.
        /// </summary>
        private AgentToolResultChunk ControlService(string toolId,
            Dictionary<string, string> parameters)
        {
            // Read-only access throws rather than returning an error chunk, so the exception
            // leaves RunTool and reaches its caller.
            if (ReadOnlyAccess())
                throw new UnauthorizedAccessException(NO_ACCESS_ERROR);

            // A missing, empty or whitespace-only name returns an error chunk without running
            // anything.
            if (!parameters.TryGetValue("name", out var name) || string.IsNullOrWhiteSpace(name))
                return ActionResult(toolId, null, "A service name is required.");
            // The name must be one argument for systemctl, so any whitespace or control character,
            // such as a newline, rejects it.
            if (name.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
                return ActionResult(toolId, null, $"Invalid service name '{name}'.");

            // macOS is refused outright; on Linux, systemctl must be found by which.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || !CommandExists("systemctl"))
                return ActionResult(toolId, null, "Service control is only supported on systemd-based Linux.");
            // Maps the three tool ids RunTool sends here to systemctl verbs; any other id maps to
            // an empty string and is rejected just below.
            var systemctlVerb = toolId switch
            {
                "service-start" => "start",
                "service-stop" => "stop",
                "service-restart" => "restart",
                _ => "",
            };
            if (systemctlVerb.Length == 0)
                return ActionResult(toolId, null, $"Unsupported service action '{toolId}'.");

            try
            {
                // Only the exit code and standard error are used; standard output is discarded.
                var (exit, _, stderr) = RunProcessFull("systemctl", new[] { systemctlVerb, name });
                if (exit == 0)
                {
                    log.Info($"{sessionId}: systemctl {systemctlVerb} '{name}' succeeded");
                    // Builds the reply wording: "start" and "restart" get "ed" added ("started",
                    // "restarted"), while "stop" is special-cased to "stopped".
                    var pastTense = systemctlVerb == "stop" ? "stopped" : systemctlVerb + "ed";
                    return ActionResult(toolId, $"Service '{name}' was {pastTense}.", null);
                }
                // On failure the trimmed systemctl error text is reported, or "exit code N" when
                // standard error is empty.
                var err = string.IsNullOrWhiteSpace(stderr)
                    ? $"exit code {exit}"
                    : stderr.Trim();
                return ActionResult(toolId, null, $"Failed to {systemctlVerb} service '{name}': {err}");
            }
            catch (Exception e)
            {
                return ActionResult(toolId, null, $"Failed to {systemctlVerb} service '{name}': {e.Message}");
            }
        }

        /// <summary>
        /// Runs which for the name and treats any non-empty output as found. Each check starts a
        /// process, and a failure to run which counts as not found.
        /// </summary>
        private static bool CommandExists(string command)
        {
            try { return !string.IsNullOrWhiteSpace(RunProcess("/usr/bin/which", new[] { command })); }
            catch { return false; }
        }

        /// <summary>
        /// macOS lists launchd jobs with launchctl; Linux uses systemctl when it is present.
        /// Otherwise, or on any exception, the result is a single not-supported chunk.
        /// </summary>
        private List<AgentToolResultChunk> BuildServices()
        {
            var rows = new List<List<string>>();
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // launchctl list:  PID \t Status \t Label
                    var output = RunProcess("/bin/launchctl", new[] { "list" });
                    // Set so the first line, the column header launchctl prints, is dropped.
                    var first = true;
                    foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (first) { first = false; continue; } // skip header
                        var cols = line.Split('\t');
                        // Tab-separated fields are reordered to Label, PID, Status; lines with
                        // fewer than three fields are dropped, and these rows are not sorted.
                        if (cols.Length >= 3)
                            rows.Add(new List<string> { cols[2].Trim(), cols[0].Trim(), cols[1].Trim() });
                    }
                    return ChunkTable("services", new List<string> { "Label", "PID", "Status" }, rows);
                }
                // The listing flags give one plain line per unit with no header, legend or pager,
                // so every line is data.
                if (CommandExists("systemctl"))
                {
                    var output = RunProcess("systemctl",
                        new[] { "list-units", "--type=service", "--all",
                                "--no-legend", "--no-pager", "--plain" });
                    foreach (var raw in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // A limit of five parts keeps the description whole. For example,
                        // "demo.service loaded active running Demo daemon" gives demo.service,
                        // loaded, active, running and "Demo daemon".
                        var cols = raw.Trim().Split(new[] { ' ' }, 5,
                            StringSplitOptions.RemoveEmptyEntries);
                        if (cols.Length >= 4)
                        {
                            var description = cols.Length >= 5 ? cols[4] : "";
                            // The load state in index 1 is dropped; the row keeps unit, active
                            // state, sub state and description.
                            rows.Add(new List<string> { cols[0], cols[2], cols[3], description });
                        }
                    }
                    rows = rows.OrderBy(r => r[0], StringComparer.OrdinalIgnoreCase).ToList();
                    return ChunkTable("services",
                        new List<string> { "Unit", "Active", "Sub", "Description" }, rows);
                }
                // Reached on a non-macOS system where systemctl is not found.
                return new List<AgentToolResultChunk> { NotSupported("services") };
            }
            catch (Exception e)
            {
                log.Warn(sessionId + ": Could not list services", e);
                return new List<AgentToolResultChunk> { NotSupported("services") };
            }
        }
    }
}
