/*
 * Implements the Windows event viewer tool, along with small DNS result helpers and the entry
 * point for the group-policy tool. BuildEventViewer dispatches on the "action" parameter to a log
 * listing, a filtered event list or a single-event detail, and turns any exception into one error
 * chunk. Event queries use EventLogReader with XPath filters built from level and record-id
 * parameters and read newest first. Display names, messages, user, keywords and XML are read
 * through Safe* helpers that swallow provider failures. Valid log names and administrative
 * channels are each built lazily once per process under their own lock and then reused.
 * BuildGroupPolicy requires domain membership or a targeted server, then runs the dispatch inside
 * WithDirectory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.DirectoryServices.Protocols;
using System.Security.Principal;
using SYNEFEN.Remote.Lib;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Audit;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    public partial class WindowsToolProvider : ToolProvider
    {
        // ---------------- DNS tool helpers ----------------
        // Results flow back to the server through the shared agent-tools
        // result model: one final text chunk for DNS.

        private static List<AgentToolResultChunk> DnsText(string line)
            => new() { new AgentToolResultChunk
            {
                // IsLast is true, so the whole DNS answer is this single chunk.
                ToolId = "dns", Kind = AgentToolResultKind.Text, Lines = new List<string> { line }, IsLast = true
            } };

        /// <summary>
        /// Same single-chunk shape as DnsText, but the text goes in Error and no Lines are set.
        /// </summary>
        private static List<AgentToolResultChunk> DnsErr(string message)
            => new() { new AgentToolResultChunk
            {
                ToolId = "dns", Kind = AgentToolResultKind.Text, Error = message, IsLast = true
            } };

        // ---------------- event viewer helpers ----------------

        // Every registered log name plus the five Windows logs, cached once.
        private static HashSet<string> ValidLogs()
        {
            // Double-checked locking: the fast path skips the lock, and the set is filled
            // completely before it is assigned, so a reader never sees a half-built set.
            if (validLogsCache != null) return validLogsCache;
            lock (validLogsLock)
            {
                if (validLogsCache == null)
                {
                    // Case-insensitive, so a request for "application" matches the registered
                    // "Application" log.
                    var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // If enumeration fails, the set still gets the Windows logs below; because the
                    // result is cached, the failure is not retried.
                    try { foreach (string n in EventLogSession.GlobalSession.GetLogNames()) set.Add(n); }
                    catch { }
                    // Added after enumeration so these names are present even when GetLogNames
                    // throws.
                    foreach (string w in WindowsLogs) set.Add(w);
                    validLogsCache = set;
                }
            }
            return validLogsCache;
        }

        /// <summary>
        /// Gate applied before a caller-supplied name reaches EventLogReader; since the cache is
        /// built once, a log registered later is rejected until the process restarts.
        /// </summary>
        private static bool IsAllowedLog(string name) => ValidLogs().Contains(name);

        // Every log that is not one of the five windows-set logs.
        private static List<string> AppServiceLogs()
        {
            // Not cached: logs are enumerated again on every call, and a failed enumeration yields
            // an empty list.
            var list = new List<string>();
            try
            {
                foreach (string n in EventLogSession.GlobalSession.GetLogNames())
                    if (!WindowsLogs.Contains(n, StringComparer.OrdinalIgnoreCase)) list.Add(n);
            }
            catch { }
            // Sorted case-insensitively so the listing order does not depend on enumeration order.
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        private static List<AgentToolResultChunk> EvError(string message)
            => new() { new AgentToolResultChunk
            {
                ToolId = "event-viewer", Kind = AgentToolResultKind.Text, Error = message, IsLast = true
            } };

        private List<AgentToolResultChunk> BuildEventViewer(Dictionary<string, string> p)
        {
            // A missing action defaults to "events", and any unrecognised action also falls
            // through to EventList.
            string action = (p.GetValueOrDefault("action") ?? "events").ToLowerInvariant();
            try
            {
                switch (action)
                {
                    case "logs":   return EventLogList();
                    case "detail": return EventDetail(p);
                    default:       return EventList(p);
                }
            }
            catch (Exception ex)
            {
                // Logged as a warning; the caller still gets the exception message as an error
                // chunk.
                log.Warn(sessionId + ": Event Viewer action '" + action + "' failed", ex);
                return new() { new AgentToolResultChunk
                {
                    ToolId = "event-viewer", Kind = AgentToolResultKind.Text, Error = ex.Message, IsLast = true
                } };
            }
        }

        private List<AgentToolResultChunk> EventLogList()
        {
            var session = EventLogSession.GlobalSession;
            var rows = new List<List<string>>();

            // The five canonical Windows logs.
            foreach (string name in WindowsLogs) AddLogRow(name, "windows", rows);
            // Every other log: application/service logs.
            foreach (string name in AppServiceLogs())
                rows.Add(new List<string> { name, string.Empty, "appservice" });

            return new() { new AgentToolResultChunk
            {
                ToolId = "event-viewer", Kind = AgentToolResultKind.Table,
                Columns = new List<string> { "Log", "Records", "Group" }, Rows = rows, IsLast = true
            } };
        }

        private List<AgentToolResultChunk> EventList(Dictionary<string, string> p)
        {
            // This local shadows the logger field for the rest of the method.
            string log = p.GetValueOrDefault("log") ?? "Application";
            // The admin marker is checked before validation because it is not a real log name and
            // would fail IsAllowedLog.
            if (log == AdminLogMarker) return AdminEvents(p);
            if (!IsAllowedLog(log)) return EvError("Unknown log");

            // Positive values are capped at 1000 and anything else gives 200: "5000" becomes 1000,
            // while "0" or "abc" become 200.
            int max = int.TryParse(p.GetValueOrDefault("max"), out int m) && m > 0 ? Math.Min(m, 1000) : 200;
            string search = (p.GetValueOrDefault("search") ?? string.Empty).Trim();
            var levels = ParseLevels(p.GetValueOrDefault("levels"));
            // Record-id paging bound; 0 means no bound and adds no clause to the XPath.
            long before = long.TryParse(p.GetValueOrDefault("before"), out long b) && b > 0 ? b : 0;

            string xpath = BuildEventXPath(levels, before);
            var query = new EventLogQuery(log, PathType.LogName, xpath);
            // Read newest first, so a "before" bound of EventRecordID < n returns the next older
            // page.
            query.ReverseDirection = true;   // newest first

            var rows = new List<List<string>>();
            int scanned = 0;
            bool truncated = false;
            using (var reader = new EventLogReader(query))
            {
                EventRecord rec;
                // Stops once max rows are kept or SafeRead returns null, which happens both at the
                // end of the log and on a read error.
                while (rows.Count < max && (rec = SafeRead(reader)) != null)
                {
                    // Counts every record read, including ones the search rejects, so a rare
                    // search term stops after 20000 reads and sets the truncated flag; the 20001st
                    // record is discarded unread.
                    if (++scanned > 20000) { truncated = true; break; }
                    // Disposing inside the loop also covers the continue path taken by rejected
                    // records.
                    using (rec)
                    {
                        string source = rec.ProviderName ?? string.Empty;
                        string eventId = rec.Id.ToString(CultureInfo.InvariantCulture);
                        string task = SafeTaskName(rec);
                        // Substring match over source, id, task and formatted message; because &&
                        // short-circuits, the message is formatted only when a search is given.
                        if (search.Length > 0 &&
                            (source + " " + eventId + " " + task + " " + SafeMessage(rec)).IndexOf(
                                search, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        string level = SafeLevelName(rec);
                        string time = (rec.TimeCreated ?? DateTime.MinValue).ToLocalTime()
                            .ToString("yyyy-MM-dd HH:mm:ss");
                        // -1 stands in when the record has no RecordId.
                        long recordId = rec.RecordId ?? -1;
                        rows.Add(new List<string>
                        {
                            level, time, source, eventId, task,
                            recordId.ToString(CultureInfo.InvariantCulture),
                        });
                    }
                }
            }
            return new() { new AgentToolResultChunk
            {
                ToolId = "event-viewer", Kind = AgentToolResultKind.Table,
                Columns = new List<string> { "Level", "Date and Time", "Source", "Event ID", "Task Category", "RecordId" },
                Rows = rows, Cursor = truncated ? "truncated" : null, IsLast = true
            } };
        }

        // Every channel to scan for administrative events: the five primary
        // logs, then every other registered channel whose configured type is
        // <c>admin</c>. The catalog is computed once per process and reused.
        private static List<string> AdministrativeChannels()
        {
            // Same double-checked pattern as ValidLogs, under a separate lock.
            if (adminChannelsCache != null) return adminChannelsCache;
            lock (adminChannelsLock)
            {
                if (adminChannelsCache == null)
                {
                    var list = new List<string>();
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The primary logs come first, and seen keeps them from being added twice.
                    foreach (string w in WindowsLogs)
                        if (seen.Add(w)) list.Add(w);
                    try
                    {
                        foreach (string name in EventLogSession.GlobalSession.GetLogNames())
                        {
                            if (seen.Contains(name)) continue;
                            try
                            {
                                // If one channel's configuration cannot be opened, the inner catch
                                // skips only that channel.
                                using (var cfg = new EventLogConfiguration(name))
                                {
                                    if (cfg.LogType == EventLogType.Administrative)
                                    {
                                        seen.Add(name);
                                        list.Add(name);
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                    // Whatever was gathered before an enumeration failure is cached and reused.
                    adminChannelsCache = list;
                }
            }
            return adminChannelsCache;
        }

        // Administrative events across every administrative channel, ordered by
        // date and time descending; each row carries its source log as a trailing
        // column.
        private List<AgentToolResultChunk> AdminEvents(Dictionary<string, string> p)
        {
            // Same max rule as EventList: positive values are capped at 1000, otherwise 200.
            int max = int.TryParse(p.GetValueOrDefault("max"), out int m) && m > 0 ? Math.Min(m, 1000) : 200;
            string search = (p.GetValueOrDefault("search") ?? string.Empty).Trim();
            // Critical, Error and Warning only; before is 0, so there is no record-id paging in
            // this view.
            string xpath = BuildEventXPath(new HashSet<int> { 1, 2, 3 }, 0);
            // Per-channel read budget, e.g. max 500 reads up to 200 per channel; the results are
            // then merged and cut to 500.
            int perChannel = Math.Min(max, 200);

            var collected = new List<KeyValuePair<DateTime, List<string>>>();
            foreach (string channel in AdministrativeChannels())
            {
                try
                {
                    var query = new EventLogQuery(channel, PathType.LogName, xpath);
                    query.ReverseDirection = true;
                    using (var reader = new EventLogReader(query))
                    {
                        int taken = 0;
                        EventRecord rec;
                        while (taken < perChannel && (rec = SafeRead(reader)) != null)
                        {
                            // Incremented before the search test, so records rejected by search
                            // still use up the channel's budget.
                            taken++;
                            using (rec)
                            {
                                string source = rec.ProviderName ?? string.Empty;
                                string eventId = rec.Id.ToString(CultureInfo.InvariantCulture);
                                string task = SafeTaskName(rec);
                                if (search.Length > 0 &&
                                    (source + " " + eventId + " " + task + " " +
                                     SafeMessage(rec)).IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                                    continue;
                                // Local creation time, kept separately as the sort key for merging
                                // across channels.
                                DateTime when = (rec.TimeCreated ?? DateTime.MinValue).ToLocalTime();
                                collected.Add(new KeyValuePair<DateTime, List<string>>(when, new List<string>
                                {
                                    SafeLevelName(rec), when.ToString("yyyy-MM-dd HH:mm:ss"), source, eventId,
                                    task, (rec.RecordId ?? -1).ToString(CultureInfo.InvariantCulture), channel,
                                }));
                            }
                        }
                    }
                }
                catch { }
            }
            // OrderByDescending is stable, so events with equal timestamps keep the channel order
            // in which they were collected.
            var rows = collected.OrderByDescending(c => c.Key).Take(max).Select(c => c.Value).ToList();
            // No Cursor is set, so this view never reports truncation.
            return new() { new AgentToolResultChunk
            {
                ToolId = "event-viewer", Kind = AgentToolResultKind.Table,
                Columns = new List<string>
                    { "Level", "Date and Time", "Source", "Event ID", "Task Category", "RecordId", "Log" },
                Rows = rows, IsLast = true
            } };
        }

        private List<AgentToolResultChunk> EventDetail(Dictionary<string, string> p)
        {
            string log = p.GetValueOrDefault("log") ?? "Application";
            // There is no admin-marker branch here, so detail requires a real log name, such as
            // the Log column of an admin row.
            if (!IsAllowedLog(log)) return EvError("Unknown log");
            // A missing or non-numeric recordId becomes a "No event selected" error rather than an
            // exception.
            if (!long.TryParse(p.GetValueOrDefault("recordId") ?? string.Empty, out long recordId))
                return new() { new AgentToolResultChunk
                {
                    ToolId = "event-viewer", Kind = AgentToolResultKind.Text, Error = "No event selected",
                    IsLast = true
                } };

            // recordId is a parsed long, so only its numeric text enters the XPath.
            string xpath = $"*[System[(EventRecordID={recordId})]]";
            using (var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, xpath)))
            using (var rec = SafeRead(reader))
            {
                if (rec == null)
                    return new() { new AgentToolResultChunk
                    {
                        ToolId = "event-viewer", Kind = AgentToolResultKind.Text, Error = "Event not found",
                        IsLast = true
                    } };
                var pairs = new List<AgentToolPair>
                {
                    new AgentToolPair("Log Name", log),
                    new AgentToolPair("Source", rec.ProviderName ?? string.Empty),
                    new AgentToolPair("Event ID", rec.Id.ToString(CultureInfo.InvariantCulture)),
                    new AgentToolPair("Level", SafeLevelName(rec)),
                    new AgentToolPair("Task Category", SafeTaskName(rec)),
                    new AgentToolPair("Keywords", SafeKeywords(rec)),
                    new AgentToolPair("Date and Time",
                        (rec.TimeCreated ?? DateTime.MinValue).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")),
                    new AgentToolPair("User", SafeUser(rec)),
                    new AgentToolPair("Computer", rec.MachineName ?? string.Empty),
                    new AgentToolPair("Message", SafeMessage(rec)),
                    new AgentToolPair("Xml", SafeXml(rec)),
                };
                return new() { new AgentToolResultChunk
                {
                    ToolId = "event-viewer", Kind = AgentToolResultKind.Pairs, Pairs = pairs, IsLast = true
                } };
            }
        }

        // Comma-separated display names / numeric levels -> numeric level filter.
        private static HashSet<int> ParseLevels(string raw)
        {
            // An empty set means no level filter is applied.
            var set = new HashSet<int>();
            if (string.IsNullOrWhiteSpace(raw)) return set;
            // Parts that match no case are ignored, so input made only of unknown names yields an
            // empty set, which means no filter.
            foreach (string part in Compat.SplitTrimmedNonEmpty(raw, ','))
            {
                switch (part.ToLowerInvariant())
                {
                    case "critical": case "1": set.Add(1); break;
                    case "error": case "2": set.Add(2); break;
                    case "warning": case "3": set.Add(3); break;
                    // Selecting Information also selects level 0, matching SafeLevelName, which
                    // displays level-0 records as Information.
                    case "information": case "0": case "4": set.Add(4); set.Add(0); break;  // 0 == LogAlways
                    case "verbose": case "5": set.Add(5); break;
                }
            }
            return set;
        }

        /// <summary>
        /// For example, levels {2,3} with before 500 give "*[System[(Level=2 or Level=3) and
        /// EventRecordID &lt; 500]]"; the level order follows set enumeration.
        /// </summary>
        private static string BuildEventXPath(HashSet<int> levels, long before)
        {
            var clauses = new List<string>();
            if (levels.Count > 0)
                clauses.Add("(" + string.Join(" or ", levels.Select(l => $"Level={l}")) + ")");
            if (before > 0)
                clauses.Add($"EventRecordID < {before}");
            // With no clauses, "*" selects every event.
            if (clauses.Count == 0) return "*";
            return "*[System[" + string.Join(" and ", clauses) + "]]";
        }

        private static EventRecord SafeRead(EventLogReader reader)
        {
            // Any read exception ends iteration exactly as the end of the log would.
            try { return reader.ReadEvent(); }
            catch { return null; }
        }

        // Falls back to the numeric level when the display name is unavailable.
        private static string SafeLevelName(EventRecord rec)
        {
            // LevelDisplayName can throw or be empty when provider metadata is unavailable, so the
            // numeric level is used instead.
            try { if (!string.IsNullOrEmpty(rec.LevelDisplayName)) return rec.LevelDisplayName; }
            catch { }
            // A null level counts as 0; it falls to the default along with 4 and any other value,
            // giving "Information".
            switch (rec.Level ?? 0)
            {
                case 1: return "Critical";
                case 2: return "Error";
                case 3: return "Warning";
                case 5: return "Verbose";
                default: return "Information";
            }
        }

        private static string SafeTaskName(EventRecord rec)
        {
            try { if (!string.IsNullOrEmpty(rec.TaskDisplayName)) return rec.TaskDisplayName; }
            catch { }
            // A task of null or 0 shows "None"; any other value shows its number, e.g. 12 gives
            // "12".
            return rec.Task is null or 0 ? "None" : rec.Task.Value.ToString(CultureInfo.InvariantCulture);
        }

        private static string SafeKeywords(EventRecord rec)
        {
            try
            {
                var names = rec.KeywordsDisplayNames;
                // Display names are joined with ", "; if they are null or the read throws, the
                // result is empty.
                if (names != null) return string.Join(", ", names);
            }
            catch { }
            return string.Empty;
        }

        private static string SafeUser(EventRecord rec)
        {
            // Translates the SID to an account name; if translation throws, the raw SID string is
            // returned, and a record with no user gives an empty string.
            try { return rec.UserId?.Translate(typeof(NTAccount))?.Value ?? string.Empty; }
            catch { return rec.UserId?.Value ?? string.Empty; }
        }

        private static string SafeMessage(EventRecord rec)
        {
            // Formatting can fail when the provider's message resources are missing; the message
            // is then empty rather than an error.
            try { return rec.FormatDescription() ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static string SafeXml(EventRecord rec)
        {
            // An XML render failure yields an empty field instead of failing the whole detail
            // view.
            try { return rec.ToXml() ?? string.Empty; }
            catch { return string.Empty; }
        }

        // ---------------- group policy helpers ----------------

        private static HashSet<string> GpWriteActions => AgentToolIds.WriteActions["group-policy"];

        private List<AgentToolResultChunk> BuildGroupPolicy(Dictionary<string, string> p)
        {
            // A missing action defaults to "gpos".
            string action = (p.GetValueOrDefault("action") ?? "gpos").ToLowerInvariant();
            // Targeted mode applies when the stored AD credential names a server.
            bool targeted = !string.IsNullOrWhiteSpace(_adCredential?.Server);

            // A machine that is not domain-joined can only work against an explicitly named
            // server.
            if (!isComputerDomainJoined && !targeted)
                return GpErr("This machine is not joined to a domain. Sign in on the Active Directory tool " +
                             "and specify a server (DC host or IP) to manage a remote directory.");

            try
            {
                // The second argument is true exactly when the action is not in the group-policy
                // write-action set.
                return WithDirectory(targeted, !GpWriteActions.Contains(action), ad =>
                    GpDispatch(action, p, ad));
            }
            catch (ArgumentException ae)
            {
                // Argument errors are recorded on the audit scope and returned as a message,
                // without an error-level log entry.
                ToolAuditScope.Failed(ae);
                return GpErr(ae.Message);
            }
            catch (Exception ex)
            {
                // Any other failure is also logged at error level before it is recorded on the
                // audit scope and returned.
                log.Error(sessionId + ": group-policy action '" + action + "' failed", ex);
                ToolAuditScope.Failed(ex);
                return GpErr(ex.Message);
            }
        }
    }
}
