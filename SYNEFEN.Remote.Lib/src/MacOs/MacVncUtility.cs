using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Versioning;
using log4net;

namespace SYNEFEN.Remote.Lib.MacOs
{
    /// <summary>
    /// macOS Screen Sharing (Apple Remote Desktop) as a VNC server for a session: switched on with a
    /// session password through ARD's kickstart tool, and switched back off when the session ends.
    /// A state file records that this agent switched it on, so a crashed run is undone at the next
    /// start; a heartbeat file tells whether the session is still alive.
    /// </summary>
    [SupportedOSPlatform("macos")]
    public static class MacVncUtility
    {
        private static readonly ILog log = LogManager.GetLogger(nameof(MacVncUtility));

        private const string Kickstart = "/System/Library/CoreServices/RemoteManagement/ARDAgent.app/Contents/Resources/kickstart";
        /// <summary>Screen Sharing always listens on the VNC port.</summary>
        private const int ArdPort = 5900;

        private static readonly string StateFolder = Path.Combine("/Library", "Application Support", "SYNEFEN", "Remote");
        private static string StateFile => Path.Combine(StateFolder, "vnc-state");
        private static string HeartbeatFile => Path.Combine(StateFolder, "vnc-heartbeat");

        public static void StartVncServer(string sessionId, string password, int port, bool allowRemote, bool dynamicPort, out int usedPort)
        {
            // ARD has no port setting: the requested port and dynamic assignment cannot change it.
            usedPort = ArdPort;
            if (port != ArdPort || dynamicPort)
                log.Warn($"{sessionId}: Screen Sharing listens on {ArdPort} only; requested port {port} (dynamic={dynamicPort}) is not used");

            Directory.CreateDirectory(StateFolder);
            File.WriteAllText(StateFile, sessionId);
            RunKickstart("-configure -allowAccessFor -allUsers -privs -all");
            RunKickstart("-configure -clientopts -setvnclegacy -vnclegacy yes -setvncpw -vncpw " + Quote(password));
            RunKickstart("-activate -restart -agent -console");
            if (!allowRemote)
                log.Info($"{sessionId}: Screen Sharing started; remote connections are reached through the local relay");
        }

        public static bool VerifyVncListening()
        {
            try
            {
                using var client = new TcpClient();
                return client.ConnectAsync("127.0.0.1", ArdPort).Wait(TimeSpan.FromSeconds(5)) && client.Connected;
            }
            catch (Exception e)
            {
                log.Debug("VNC port check failed", e);
                return false;
            }
        }

        public static void Heartbeat(string sessionId)
        {
            try
            {
                Directory.CreateDirectory(StateFolder);
                File.WriteAllText(HeartbeatFile, sessionId + " " + DateTime.UtcNow.ToString("o"));
            }
            catch (Exception e)
            {
                log.Warn(sessionId + ": Could not write the VNC heartbeat", e);
            }
        }

        public static void RestoreState(string sessionId)
        {
            log.Info(sessionId + ": Switching Screen Sharing off again");
            RunKickstart("-configure -clientopts -setvnclegacy -vnclegacy no");
            RunKickstart("-deactivate -configure -access -off");
            File.Delete(StateFile);
            File.Delete(HeartbeatFile);
        }

        /// <summary>Undoes what a run that ended without Cleanup left switched on.</summary>
        public static void CleanupLeftovers()
        {
            if (File.Exists(StateFile))
                RestoreState(File.ReadAllText(StateFile).Trim());
        }

        private static string Quote(string value) => "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";

        private static void RunKickstart(string arguments)
        {
            var start = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add(Kickstart + " " + arguments);
            using var process = Process.Start(start);
            string err = process.StandardError.ReadToEnd();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                log.Warn($"kickstart exited with {process.ExitCode}: {err}");
        }
    }
}
