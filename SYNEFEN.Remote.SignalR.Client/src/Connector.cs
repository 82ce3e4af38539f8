namespace SYNEFEN.Remote.SignalR.Client
{
    /// <summary>
    /// The agent's connection to the server. Here: the ids of the events it writes to the
    /// Windows Application log.
    /// </summary>
    internal static partial class Connector
    {
        internal enum EventLogEntryCode
        {
            /// <summary>A change log line could not be written (ChangeLogPolicy.EventUnavailable).</summary>
            ChangeLogAppendFailed = 1900,
        }
    }
}
