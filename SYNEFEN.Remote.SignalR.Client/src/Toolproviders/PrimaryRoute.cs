/*
 * Works out which local IP address and network interface this machine would use to reach the host
 * of a server URL. TryGetTarget extracts host and port. Resolve turns the host into addresses
 * within a timeout. LocalAddressToward asks the OS for the source address via a connected UDP
 * socket, and InterfaceOf maps that address to an adapter name. Current keeps one shared Snapshot
 * for the most recent host and port and does a synchronous lookup only when the target changes.
 * Otherwise it returns the cached route and starts a single background refresh once the snapshot
 * is too old; Prime can start that refresh before first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    internal static class PrimaryRoute
    {
        /// <summary>
        /// This timeout bounds the DNS wait for the cached path in Take.
        /// </summary>
        internal static readonly TimeSpan ResolveTimeout = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(5);
        /// <summary>
        /// A failed lookup (null route) is retried after 30 seconds instead of waiting the full 5
        /// minutes.
        /// </summary>
        private static readonly TimeSpan RetryUnknownAfter = TimeSpan.FromSeconds(30);
        /// <summary>
        /// The snapshot is replaced whole and read and written through Volatile, so readers see
        /// either the old object or the new one.
        /// </summary>
        private static Snapshot? last;
        /// <summary>
        /// 0 means idle and 1 means a background refresh is queued or running.
        /// </summary>
        private static int refreshing;

        internal sealed class Route
        {
            internal Route(string address, string? interfaceName)
            {
                Address = address;
                InterfaceName = interfaceName;
            }

            internal string Address { get; }
            internal string? InterfaceName { get; }
        }

        /// <summary>
        /// Returns null for an unusable URL or any exception. A stale route is still returned
        /// immediately; for example, a route cached 6 minutes ago is returned and a refresh is
        /// queued, so only later calls see the new result.
        /// </summary>
        internal static Route? Current(string serverUrl)
        {
            try
            {
                if (!TryGetTarget(serverUrl, out var host, out var port))
                {
                    return null;
                }

                var cached = Volatile.Read(ref last);
                // A different host or port skips the cache and blocks on a full lookup, which
                // replaces the snapshot for every caller.
                if (cached != null && cached.Host == host && cached.Port == port)
                {
                    if (cached.Age >= (cached.Route != null ? CacheFor : RetryUnknownAfter))
                    {
                        RefreshInBackground(host, port);
                    }

                    return cached.Route;
                }

                return Take(host, port);
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static void Prime(string serverUrl)
        {
            try
            {
                if (TryGetTarget(serverUrl, out var host, out var port))
                {
                    RefreshInBackground(host, port);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This overload does an uncached lookup with the caller's timeout and never touches the
        /// snapshot.
        /// </summary>
        internal static Route? Lookup(string serverUrl, TimeSpan timeout)
        {
            return TryGetTarget(serverUrl, out var host, out var port) ? Lookup(host, port, timeout) : null;
        }

        private static Route? Lookup(string host, int port, TimeSpan timeout)
        {
            try
            {
                // When DNS fails, Resolve returns an empty list, so FirstRouteToward and Format
                // both give null and no Route is built.
                var local = FirstRouteToward(Resolve(host, timeout), port);
                var address = Format(local);
                // A Route needs an address, but its interface name may be null if no adapter
                // matched.
                return address == null ? null : new Route(address, InterfaceOf(local));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Addresses are tried in the resolver's order, and the first one the OS can route to wins.
        /// </summary>
        internal static IPAddress? FirstRouteToward(IEnumerable<IPAddress>? relays, int port)
        {
            if (relays == null)
            {
                return null;
            }

            foreach (var relay in relays)
            {
                var local = LocalAddressToward(relay, port);
                if (local != null)
                {
                    return local;
                }
            }

            return null;
        }

        private static Route? Take(string host, int port)
        {
            var route = Lookup(host, port, ResolveTimeout);
            // Null results are stored too, so a failure is cached and retried only after
            // RetryUnknownAfter.
            Volatile.Write(ref last, new Snapshot(host, port, route));
            return route;
        }

        private static void RefreshInBackground(string host, int port)
        {
            // Only the caller that changes the flag from 0 to 1 queues work; any concurrent caller
            // returns at once.
            if (Interlocked.CompareExchange(ref refreshing, 1, 0) != 0)
            {
                return;
            }

            try
            {
                // UnsafeQueueUserWorkItem does not carry the caller's execution context to the
                // worker.
                ThreadPool.UnsafeQueueUserWorkItem(_ =>
                {
                    try
                    {
                        Take(host, port);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // The flag is reset in finally, so one failed refresh does not block later
                        // ones.
                        Volatile.Write(ref refreshing, 0);
                    }
                }, null);
            }
            catch (Exception)
            {
                // If queuing itself throws, the flag is reset here because the worker will never
                // run.
                Volatile.Write(ref refreshing, 0);
            }
        }

        internal static bool TryGetTarget(string? serverUrl, out string host, out int port)
        {
            host = string.Empty;
            port = 0;
            if (string.IsNullOrWhiteSpace(serverUrl)
                || !Uri.TryCreate(serverUrl.Trim(), UriKind.Absolute, out var uri)
                || uri == null)
            {
                return false;
            }

            // IdnHost gives the ASCII form of internationalised names. Trimming the brackets lets
            // an IPv6 literal such as [::1] parse as an IPAddress in Resolve.
            var name = (uri.IdnHost ?? string.Empty).Trim('[', ']');
            if (name.Length == 0)
            {
                return false;
            }

            host = name;
            port = uri.Port > 0 && uri.Port <= 65535 ? uri.Port : 443;
            return true;
        }

        internal static IReadOnlyList<IPAddress> Resolve(string host, TimeSpan timeout)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return Array.Empty<IPAddress>();
            }

            // An IP literal skips DNS entirely.
            if (IPAddress.TryParse(host, out var literal) && literal != null)
            {
                return new[] { Unmap(literal) };
            }

            try
            {
                var lookup = Dns.GetHostAddressesAsync(host);
                // This continuation observes the exception of a lookup that faults, including one
                // that faults after the timeout has been abandoned, so it is not left unobserved.
                lookup.ContinueWith(
                    t => { var _ = t.Exception; },
                    TaskContinuationOptions.NotOnRanToCompletion
                        | TaskContinuationOptions.NotOnCanceled
                        | TaskContinuationOptions.ExecuteSynchronously);
                // On timeout the lookup keeps running in the background and its result is
                // discarded.
                if (!lookup.Wait(timeout))
                {
                    return Array.Empty<IPAddress>();
                }

                return lookup.Result
                    .Select(Unmap)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork
                             || a.AddressFamily == AddressFamily.InterNetworkV6)
                    .ToArray();
            }
            catch (Exception)
            {
                return Array.Empty<IPAddress>();
            }
        }

        /// <summary>
        /// Connecting a UDP socket sends no packet; it only makes the OS pick a route and bind a
        /// source address. A port outside 1–65535 becomes 443.
        /// </summary>
        internal static IPAddress? LocalAddressToward(IPAddress? remote, int port)
        {
            if (remote == null)
            {
                return null;
            }

            remote = Unmap(remote);
            if (port <= 0 || port > 65535)
            {
                port = 443;
            }

            try
            {
                using var socket = new Socket(remote.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                socket.Connect(new IPEndPoint(remote, port));
                // A wildcard local address means no source was chosen, so it is treated as having
                // no route.
                if (socket.LocalEndPoint is IPEndPoint endpoint
                    && !endpoint.Address.Equals(IPAddress.Any)
                    && !endpoint.Address.Equals(IPAddress.IPv6Any))
                {
                    return Unmap(endpoint.Address);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        internal static string? InterfaceOf(IPAddress? local)
        {
            if (local == null)
            {
                return null;
            }

            // Comparison uses raw address bytes within the same family, so scope IDs are ignored,
            // and the first adapter holding the address wins.
            local = Unmap(local);
            var want = local.GetAddressBytes();
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    System.Net.NetworkInformation.IPInterfaceProperties props;
                    try
                    {
                        props = nic.GetIPProperties();
                    }
                    catch (Exception)
                    {
                        // An adapter whose properties cannot be read is skipped rather than ending
                        // the search.
                        continue;
                    }

                    foreach (var unicast in props.UnicastAddresses)
                    {
                        var candidate = Unmap(unicast.Address);
                        if (candidate.AddressFamily == local.AddressFamily
                            && candidate.GetAddressBytes().SequenceEqual(want))
                        {
                            return nic.Name;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        internal static string? Format(IPAddress? address)
        {
            if (address == null)
            {
                return null;
            }

            address = Unmap(address);
            // Rebuilding from the bytes drops the scope ID, so for example fe80::1%12 prints as
            // fe80::1.
            if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.ScopeId != 0)
            {
                address = new IPAddress(address.GetAddressBytes());
            }

            return address.AddressFamily == AddressFamily.InterNetwork
                || address.AddressFamily == AddressFamily.InterNetworkV6
                ? address.ToString()
                : null;
        }

        private static IPAddress Unmap(IPAddress address)
        {
            return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        }

        /// <summary>
        /// The snapshot is immutable. Its timestamp comes from Stopwatch, which is monotonic, so a
        /// change to the wall clock does not affect its age.
        /// </summary>
        private sealed class Snapshot
        {
            internal Snapshot(string host, int port, Route? route)
            {
                Host = host;
                Port = port;
                Route = route;
                Taken = System.Diagnostics.Stopwatch.GetTimestamp();
            }

            internal string Host { get; }
            internal int Port { get; }
            internal Route? Route { get; }
            internal long Taken { get; }
            /// <summary>
            /// Age divides elapsed ticks by the tick frequency: with a frequency of 10,000,000,
            /// 3,000,000,000 elapsed ticks is 300 seconds, which equals CacheFor.
            /// </summary>
            internal TimeSpan Age => TimeSpan.FromSeconds(
                (double)(System.Diagnostics.Stopwatch.GetTimestamp() - Taken) / System.Diagnostics.Stopwatch.Frequency);
        }
    }
}
