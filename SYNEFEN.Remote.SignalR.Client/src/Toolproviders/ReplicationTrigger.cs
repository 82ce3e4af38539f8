using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Asks a domain controller to replicate one naming context from one of its sources
    /// (ntdsapi DsReplicaSync), as "repadmin /replicate" does.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static class ReplicationTrigger
    {
        // DS_REPSYNC_ASYNCHRONOUS_OPERATION: the controller accepts the request and replicates in
        // the background.
        private const uint DsRepsyncAsynchronousOperation = 0x1;

        /// <summary>0 when the controller accepted the request; otherwise the Win32 error code.</summary>
        internal static uint Sync(string server, string namingContext, Guid sourceDsa)
        {
            var rc = DsBindW(server, null, out var handle);
            if (rc != 0) return rc;
            try
            {
                return DsReplicaSyncW(handle, namingContext, ref sourceDsa, DsRepsyncAsynchronousOperation);
            }
            finally
            {
                DsUnBindW(ref handle);
            }
        }

        [DllImport("ntdsapi.dll", CharSet = CharSet.Unicode)]
        private static extern uint DsBindW(string domainControllerName, string dnsDomainName, out IntPtr phDS);

        [DllImport("ntdsapi.dll", CharSet = CharSet.Unicode)]
        private static extern uint DsReplicaSyncW(IntPtr hDS, string nameContext, ref Guid pUuidDsaSrc, uint options);

        [DllImport("ntdsapi.dll")]
        private static extern uint DsUnBindW(ref IntPtr phDS);
    }
}
