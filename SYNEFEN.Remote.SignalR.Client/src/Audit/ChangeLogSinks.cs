using System;
using System.Collections.Generic;

namespace SYNEFEN.Remote.SignalR.Client.Audit;

/// <summary>Where the writer copies its events: the Windows Application log.</summary>
internal interface IChangeLogEventSink
{
    /// <summary>Writes one event. Null when written, else the problem.</summary>
    string Write(int eventId, ChangeLogEventLevel level, string message);

    /// <summary>Null when events can be written, else the reason they cannot.</summary>
    string Probe();
}

/// <summary>Records channel calls (commands, file puts, terminals, MCP shares) in the change log.</summary>
internal interface IChannelAudit
{
    /// <summary>Writes the begin line; the returned write ends the call.</summary>
    IChannelAuditWrite Begin(ChannelAuditCall call);

    /// <summary>Writes one result line for a call that has no begin. Null when recorded, else the reason.</summary>
    string Record(ChannelAuditCall call, Exception failure = null);
}

/// <summary>A begun channel call.</summary>
internal interface IChannelAuditWrite
{
    /// <summary>Writes the result line. Null when recorded, else the reason it was not.</summary>
    string End(Exception failure = null, IEnumerable<ChangeLogChange> changes = null, string note = null,
        ChangeLogSubject target = null, string failedCode = null);
}
