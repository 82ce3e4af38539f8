/*
 * Polls the system's active TCP listener table until a given port shows up or a timeout passes.
 * WaitForPortListening calls IsPortListening over and over and sleeps between the checks.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using log4net;

namespace SYNEFEN.Remote.Lib.Windows
{
    public static class PortUtility
    {
        private static readonly ILog log = LogManager.GetLogger("PortUtility");

        private const int DEFAULT_POLL_INTERVAL_MS = 200;

        public static bool WaitForPortListening(int port, int timeoutSeconds, int pollIntervalMs = DEFAULT_POLL_INTERVAL_MS)
        {
            log.Debug($"WaitForPortListening start for port {port}, timeout {timeoutSeconds}s, interval {pollIntervalMs}ms");
            var sw = Stopwatch.StartNew();
            // Multiplying by a long avoids int overflow for large timeouts.
            long timeoutMs = timeoutSeconds * 1000L;

            while (true)
            {
                // The port is checked before the timeout, so a timeout of 0 still makes one check
                // before returning false.
                if (IsPortListening(port))
                {
                    log.Debug($"Port {port} is listening after {sw.ElapsedMilliseconds}ms");
                    return true;
                }

                if (sw.ElapsedMilliseconds >= timeoutMs)
                {
                    log.Warn($"Port {port} was not listening after {timeoutSeconds}s timeout");
                    return false;
                }

                // Because of this sleep, the wait can run past the timeout by up to one interval
                // plus the time a check takes.
                Thread.Sleep(pollIntervalMs);
            }
        }

        public static bool IsPortListening(int port)
        {
            try
            {
                IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
                IPEndPoint[] listeners = properties.GetActiveTcpListeners();
                foreach (var endpoint in listeners)
                {
                    // Only the port is compared, so a listener on any local address counts.
                    if (endpoint.Port == port)
                        return true;
                }
            }
            catch (Exception e)
            {
                // A failed query is logged and reported as not listening, so WaitForPortListening
                // keeps polling.
                log.Warn($"Could not query active TCP listeners for port {port}: {e.Message}");
            }
            return false;
        }
    }
}
