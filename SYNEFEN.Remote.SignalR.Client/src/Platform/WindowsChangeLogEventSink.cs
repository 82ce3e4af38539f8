using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using SYNEFEN.Remote.SignalR.Client.Audit;

namespace SYNEFEN.Remote.SignalR.Client.Platform
{
    /// <summary>Copies the change log's events to the Windows Application log.</summary>
    [SupportedOSPlatform("windows")]
    internal sealed class WindowsChangeLogEventSink : IChangeLogEventSink
    {
        internal const string Source = "SYNEFEN Remote";

        public string Write(int eventId, ChangeLogEventLevel level, string message)
        {
            try
            {
                var type = level switch
                {
                    ChangeLogEventLevel.Error => EventLogEntryType.Error,
                    ChangeLogEventLevel.Warning => EventLogEntryType.Warning,
                    _ => EventLogEntryType.Information,
                };
                EventLog.WriteEntry(Source, message, type, eventId);
                return null;
            }
            catch (Exception e)
            {
                return $"{e.GetType().Name}: {e.Message}";
            }
        }

        public string Probe()
        {
            try
            {
                // Writing registers the source on first use; the probe does the same ahead of it.
                if (!EventLog.SourceExists(Source)) EventLog.CreateEventSource(Source, "Application");
                return null;
            }
            catch (Exception e)
            {
                return $"the Application log cannot be reached ({e.GetType().Name})";
            }
        }
    }
}
