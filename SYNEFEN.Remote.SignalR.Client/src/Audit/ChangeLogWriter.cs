using System.IO;
using System.Runtime.Versioning;
using System.Text;

namespace SYNEFEN.Remote.SignalR.Client.Audit
{
    /// <summary>
    /// The change log as files in a folder, named by date and counter, so a folder sorts oldest-first.
    /// Each line carries a sequence number and the hash of the line before it.
    /// Writers pass through a named lock.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal sealed class ChangeLogWriter
    {
        public ChangeLogWriter(ChangeLogOptions options) => _o = options;

        private readonly ChangeLogOptions _o;
        private bool _secured;
        private bool _prunedThisProcess;
        private DateTime _lastAnchorUtc = DateTime.MinValue;
        private static readonly TimeSpan AnchorEvery = TimeSpan.FromHours(24);

        public string Folder => _o.Folder;

        /// <summary>
        /// Full append: stamps the line and commits — to the file under the lock, then to the Application log.
        /// Never throws. On a failed file write the line goes to the Application log alone.
        /// Thread-impersonating callers are refused before the lock or the folder are touched.
        /// </summary>
        public ChangeLogWriteResult Append(ChangeLogEntry entry)
        {
            // Defaults are filled before the impersonation check so a refused line still carries
            // its time, host and process in the warning and event.
            if (entry.Ts == default) { entry.Ts = _o.UtcNow(); }
            if (string.IsNullOrEmpty(entry.Host)) { entry.Host = _o.Host; }
            if (string.IsNullOrEmpty(entry.Exe)) { entry.Exe = _o.Exe; }
            if (entry.Pid == 0) { entry.Pid = _o.Pid; }

            var events = new List<(int Id, string Message)>();
            ChangeLogWriteResult result;
            // Refused before the lock, so no folder or lock is opened under the user's token.
            if (IsImpersonating())
            {
                result = ChangeLogWriteResult.Failed("the change log was asked to write while impersonating the signed-in user - the line belongs outside the impersonation");
                Unavailable(entry, result.Reason);
                return result;
            }
            try
            {
                // The collected events are written only after the lock is released, keeping event
                // log calls out of the locked section.
                result = WithLock(() => AppendLocked(entry, events));
            }
            catch (Exception err)
            {
                result = ChangeLogWriteResult.Failed($"the change log could not be written ({err.GetType().Name})");
            }

            if (!result.Ok)
            {
                Unavailable(entry, result.Reason);
                return result;
            }

            // The event for the line itself goes last, after any events collected while writing.
            if (entry.Phase != "begin")
            {
                events.Add((ChangeLogPolicy.EventIdFor(entry),
                    ChangeLogPolicy.EventMessage(ChangeLogPolicy.EventHeadline(entry), ChangeLogPolicy.ForEventLog(entry, result.Line))));
            }
            foreach (var (id, message) in events)
            {
                WriteEvent(id, message);
            }
            return result;
        }

        public ChangeLogStatus Probe()
        {
            var s = new ChangeLogStatus { Path = _o.Folder };
            // A per-user log reports scope "user"; the machine log leaves scope unset.
            s.Scope = string.IsNullOrEmpty(_o.UserLockSid) ? null : ChangeLogStatus.ScopeUser;
            ChangeLogWriteResult r;
            if (IsImpersonating())
            {
                _o.Warn?.Invoke("change log: the change log was asked to write while impersonating the signed-in user - the line belongs outside the impersonation");
                r = ChangeLogWriteResult.Failed("the change log was asked to write while impersonating the signed-in user - the line belongs outside the impersonation");
            }
            else
            {
                r = ProbeLocked();
            }
            s.State = r.Ok ? ChangeLogStatus.StateOk : ChangeLogStatus.StateUnavailable;
            s.Reason = r.Ok ? null : r.Reason;
            var eventLog = _o.EventSink != null
                ? _o.EventSink.Probe()
                : (!string.IsNullOrEmpty(_o.UserLockSid) ? "a user's own change log has no event log copy" : "no event log on this build");
            // A null from the sink's probe means healthy; any text is the reason it is not.
            s.EventLog = eventLog == null ? ChangeLogStatus.StateOk : ChangeLogStatus.StateUnavailable;
            s.EventLogReason = eventLog;
            return s;
        }

        /// <summary>
        /// Checks the lock can be taken and the folder can take a write — without adding a line to the log.
        /// The folder write is an open for writing of the latest file,
        /// or a create-then-delete probe file in a folder that holds no log file yet.
        /// </summary>
        private ChangeLogWriteResult ProbeLocked()
        {
            try
            {
                return WithLock(() =>
                {
                    var problem = EnsureFolder();
                    if (problem != null) { return ChangeLogWriteResult.Failed(problem); }
                    // The listing's last entry is the newest file, as file names sort
                    // oldest-first.
                    var latest = ChangeLogFiles.List(_o.Folder, true).LastOrDefault();
                    if (latest != null)
                    {
                        // Share flags as the writer uses.
                        using var fs = new FileStream(Path.Combine(_o.Folder, latest.Name),
                            FileMode.Open, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
                    }
                    else
                    {
                        // DeleteOnClose removes the probe as the stream is disposed.
                        using var fs = new FileStream(Path.Combine(_o.Folder, "probe-" + Guid.NewGuid().ToString("N") + ".tmp"),
                            FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                    }
                    // A probe reports success with no file, sequence 0 and an empty line, since
                    // nothing was appended.
                    return ChangeLogWriteResult.Written(string.Empty, 0, string.Empty);
                });
            }
            catch (Exception err)
            {
                return ChangeLogWriteResult.Failed($"the change log could not be checked ({err.GetType().Name})");
            }
        }

        /// <summary>
        /// Whether the thread is impersonating the signed-in user; when the check itself fails,
        /// the write is declined as if impersonated.
        /// </summary>
        private bool IsImpersonating()
        {
            try
            {
                return _o.ThreadIsImpersonating();
            }
            catch (Exception)
            {
                // Failing closed: an unknown impersonation state is treated as impersonating.
                return true;
            }
        }

        private ChangeLogWriteResult WithLock(Func<ChangeLogWriteResult> work)
        {
            Mutex mutex;
            try
            {
                if (!string.IsNullOrEmpty(_o.UserLockSid))
                {
                    var acquired = ChangeLogLock.OpenForUser(_o.MutexName, _o.UserLockSid, out var why);
                    // The lock opener's own reason wins when it gives one.
                    if (acquired == null) { return ChangeLogWriteResult.Failed(why ?? "the change log lock could not be opened"); }
                    mutex = acquired;
                }
                else if (_o.TrustedLock)
                {
                    var trusted = _o.ProcessIsTrusted();
                    var acquired = ChangeLogLock.Open(_o.MutexName, trusted, out var why);
                    if (acquired == null) { return ChangeLogWriteResult.Failed(why ?? "the change log lock could not be opened"); }
                    mutex = acquired;
                }
                else
                {
                    // An unsecured named mutex is used only when neither a user lock nor a trusted
                    // lock is configured.
                    mutex = new Mutex(initiallyOwned: false, _o.MutexName);
                }
            }
            catch (UnauthorizedAccessException)
            {
                return ChangeLogWriteResult.Failed("the change log lock could not be opened: access denied");
            }
            catch (Exception err) when (err is IOException || err is WaitHandleCannotBeOpenedException)
            {
                return ChangeLogWriteResult.Failed($"the change log lock could not be opened ({err.GetType().Name})");
            }

            using (mutex)
            {
                bool acquired;
                try
                {
                    // The wait is bounded by MutexTimeout, so a stuck holder fails this append
                    // rather than hanging it.
                    acquired = mutex.WaitOne(_o.MutexTimeout);
                }
                catch (AbandonedMutexException)
                {
                    // A holder ended without releasing the lock: ownership is taken and the write goes on.
                    acquired = true;
                    _o.Info?.Invoke("change log: the previous holder of the lock ended without releasing it");
                }

                if (!acquired)
                {
                    // Rounded to one decimal, and "second" only for exactly 1, e.g. 1.0 gives "1
                    // second" and 2.5 gives "2.5 seconds".
                    var seconds = Math.Round(_o.MutexTimeout.TotalSeconds, 1);
                    return ChangeLogWriteResult.Failed($"another SYNEFEN Remote process held the change log lock for more than {seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                        (seconds == 1 ? " second" : " seconds"));
                }
                try
                {
                    return work();
                }
                catch (UnauthorizedAccessException)
                {
                    return ChangeLogWriteResult.Failed("access to the change log folder was denied");
                }
                catch (IOException err)
                {
                    return ChangeLogWriteResult.Failed(ChangeLogFiles.Describe(err, "the change log file could not be written"));
                }
                finally
                {
                    // Reached only after a successful wait, so the mutex is always owned when
                    // released here.
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>Creates and secures the folder on first use; later appends only check it is still there and a plain folder.</summary>
        private string? EnsureFolder()
        {
            if (_o.SecureFolder == null)
            {
                // No securing step configured: the folder is only created.
                Directory.CreateDirectory(_o.Folder);
                return null;
            }
            // A folder replaced by a junction or link since the last check fails IsPlainFolder and
            // is secured again.
            if (_secured && IsPlainFolder(_o.Folder)) { return null; }
            // Cleared first so a failed securing step leaves the next append to try again.
            _secured = false;
            var problem = _o.SecureFolder(_o.Folder);
            if (problem != null) { return problem; }
            _secured = true;
            return null;
        }

        private static bool IsPlainFolder(string dir)
        {
            try
            {
                var attr = File.GetAttributes(dir);
                // A reparse point is refused even when it points at a folder.
                return (attr & FileAttributes.Directory) != 0 && (attr & FileAttributes.ReparsePoint) == 0;
            }
            catch (Exception err) when (err is IOException || err is UnauthorizedAccessException) { return false; }
        }

        // --------------------------------------------------------------------------------------------------------------
        // The file write, the lock held. A line never straddles two files.
        // --------------------------------------------------------------------------------------------------------------

        private ChangeLogWriteResult AppendLocked(ChangeLogEntry entry, List<(int Id, string Message)> events)
        {
            var problem = EnsureFolder();
            if (problem != null) { return ChangeLogWriteResult.Failed(problem); }

            var now = _o.UtcNow();
            var listing = ChangeLogFiles.List(_o.Folder, true);
            var last = listing.LastOrDefault();
            var tail = last != null ? ChangeLogFiles.ReadTail(Path.Combine(_o.Folder, last.Name)) : ChangeLogTail.Empty;
            // The chain tip is the latest file's last hash, or failing that the nearest earlier
            // one, so a new file or an empty latest file still continues the chain rather than
            // restarting it at null.
            string? chainTip = tail.LastHash ?? LastHashBefore(listing, listing.Count - 1);

            // The serialized length here is taken before Seq and Prev are stamped, so the 100
            // bytes leave room for them and the line-feeds; a size choice made on this figure can
            // still leave a file a little past its cap.
            var entryBytes = Encoding.UTF8.GetByteCount(ChangeLogPolicy.Serialize(entry)) + 100;
            var target = ChangeLogPolicy.ChooseTarget(listing, now, entryBytes, _o.FileCap);
            long seq;
            string? prev;
            bool terminateTail = false;
            if (target.IsNew)
            {
                seq = 1;
                prev = chainTip;
            }
            else
            {
                // A file that is not new continues its own numbering; a new file restarts at 1, so
                // a line is placed by file name and sequence together.
                seq = tail.LastSeq + 1;
                prev = chainTip;
                // A torn last line without a line-feed would otherwise be joined to the new line
                // and both would fail to parse.
                terminateTail = !tail.IsEmpty && !tail.EndsWithNewline;
            }

            var path = Path.Combine(_o.Folder, target.Name);
            var pruneLines = new List<string>();

            // Pruned when a new file begins, and once per process.
            if (target.IsNew || !_prunedThisProcess)
            {
                // Set before pruning, so a prune that fails is not retried on every append in this
                // process.
                _prunedThisProcess = true;
                // The target file is shielded from pruning even when it is old or the folder is
                // over its cap.
                var protect = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { target.Name };
                var victims = ChangeLogPolicy.ChoosePrune(listing, now, _o.FolderCap, _o.RetentionMonths, protect, out var pruneReason);
                if (victims.Count > 0)
                {
                    var deleted = new List<ChangeLogFile>();
                    var blockers = new List<string>();
                    foreach (var victim in victims)
                    {
                        try
                        {
                            File.Delete(Path.Combine(_o.Folder, victim.Name));
                            deleted.Add(new ChangeLogFile(victim.Name, victim.Size));
                        }
                        catch (Exception err) when (err is IOException || err is UnauthorizedAccessException)
                        {
                            // Stops at the first file that cannot go, so the folder still begins at its oldest remaining file.
                            blockers.Add(victim.Name);
                            // Deleting past a blocked file would leave a gap in the middle of the
                            // chain, so the newer victims stay.
                            break;
                        }
                    }

                    if (deleted.Count > 0 || blockers.Count > 0)
                    {
                        // Victims never tried because the loop stopped at a blocker, e.g. 5
                        // victims, 2 deleted, 1 blocker leaves 2.
                        var notByChoice = victims.Count - deleted.Count - blockers.Count;
                        var also = blockers.Count == 0
                            ? string.Empty
                            : "; could not delete " + string.Join(", ", blockers) + (notByChoice > 0 ? $", so the {notByChoice} newer file(s) after it are kept until it can be" : string.Empty);
                        var prunedEntry = new ChangeLogEntry
                        {
                            Ts = now,
                            OpId = _o.NewOpId(),
                            Phase = "result",
                            Host = _o.Host,
                            Exe = _o.Exe,
                            Pid = _o.Pid,
                            Tool = "change-log",
                            Action = "log-pruned",
                            Files = deleted,
                            Result = blockers.Count == 0 ? "ok" : "failed",
                            Note = pruneReason + also,
                        };
                        // The prune line goes in before the caller's line, so the caller's line
                        // follows it in both sequence and hash.
                        var pruneLine = WriteLine(path, prunedEntry, seq, prev, terminateTail);
                        // Only the first line written may need the leading line-feed; once it is
                        // written the file ends with one.
                        terminateTail = false;
                        // The hash is taken over the line without its line-feed, matching what the
                        // next line's Prev must carry.
                        prev = ChangeLogPolicy.HashLine(Encoding.UTF8.GetBytes(pruneLine));
                        seq++;
                        pruneLines.Add(pruneLine);
                        events.Add((ChangeLogPolicy.EventRotated,
                            ChangeLogPolicy.EventMessage(ChangeLogPolicy.EventHeadline(prunedEntry),
                                ChangeLogPolicy.ForEventLog(prunedEntry, pruneLine))));
                    }
                }
            }

            var line = WriteLine(path, entry, seq, prev, terminateTail);
            var lineHash = ChangeLogPolicy.HashLine(Encoding.UTF8.GetBytes(line));

            // An anchor where the chain changes file (a file began after the latest one) and about once a day.
            if (target.IsNew || now - _lastAnchorUtc >= AnchorEvery)
            {
                _lastAnchorUtc = now;
                var what = target.IsNew
                    ? (last != null ? "the change log continues in " + target.Name + " after " + last.Name : "the change log starts in " + target.Name)
                    : "the change log is at " + target.Name;
                // entry.Seq was stamped by WriteLine above, so this is the sequence of the
                // caller's line, not the prune line.
                events.Add((ChangeLogPolicy.EventRotated, ChangeLogPolicy.AnchorMessage(what, target.Name, entry.Seq, lineHash)));
            }
            return ChangeLogWriteResult.Written(target.Name, entry.Seq, line);
        }

        /// <summary>
        /// The hash of the last line in the nearest earlier file that has one, or null where there is none.
        /// Reads file tails, not whole files.
        /// </summary>
        private string? LastHashBefore(List<ChangeLogFileInfo> files, int index)
        {
            // Walks backwards from index-1 and skips files with no hash, e.g. empty or unreadable
            // ones.
            for (int i = index - 1; i >= 0; i--)
            {
                var tail = ChangeLogFiles.ReadTail(Path.Combine(_o.Folder, files[i].Name));
                if (tail.LastHash != null) { return tail.LastHash; }
            }
            return null;
        }

        /// <summary>
        /// Stamps a line with its chain position and writes it to the end of the file. "prev" is the hash the line follows,
        /// supplied by the caller. The bytes are written once and flushed to disk before the call returns.
        /// <paramref name="terminateTail"/> puts a line-feed before the line where the file's last line has none.
        /// </summary>
        private static string WriteLine(string path, ChangeLogEntry entry, long seq, string? prev, bool terminateTail)
        {
            entry.Seq = seq;
            entry.Prev = prev;
            var line = ChangeLogPolicy.Serialize(entry);
            // One buffer, one write, so the line-feeds and the line reach the file together.
            var bytes = Encoding.UTF8.GetBytes((terminateTail ? "\n" : string.Empty) + line + "\n");
            using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                fs.Write(bytes, 0, bytes.Length);
                // Flushed to disk before the event log copy is written, so a copied line is
                // already in the file.
                fs.Flush(flushToDisk: true);
            }
            return line;
        }

        /// <summary>
        /// A line the writer could not take: logged as a warning, and sent to the Application log.
        /// </summary>
        private void Unavailable(ChangeLogEntry entry, string? reason)
        {
            var why = ChangeLogPolicy.CleanReason(reason);
            _o.Warn?.Invoke($"change log: a line for {entry.Tool} {entry.Action} could not be written: {why}");
            string eventMessage;
            try
            {
                // No line was written, so seq and prev are blank.
                entry.Seq = 0;
                entry.Prev = null;
                eventMessage = ChangeLogPolicy.ForEventLog(entry, null);
            }
            catch
            {
                eventMessage = string.Empty;
            }
            WriteEvent((int)Connector.EventLogEntryCode.ChangeLogAppendFailed,
                ChangeLogPolicy.EventMessage("SYNEFEN Remote: the change log could not be written: " + why, eventMessage));
        }

        private void WriteEvent(int id, string message)
        {
            // Without a sink, events are dropped silently; per-user logs have none.
            if (_o.EventSink == null) { return; }
            var problem = _o.EventSink.Write(id, ChangeLogPolicy.LevelFor(id), message);
            if (problem != null) { _o.Info?.Invoke($"change log: event {id} not written to the Application log: {problem}"); }
        }
    }

    /// <summary>The outcome of one append: the line, the file it went to, and its sequence number.</summary>
    internal readonly struct ChangeLogWriteResult
    {
        private ChangeLogWriteResult(bool ok, string? reason, string? file, long seq, string? line) { Ok = ok; Reason = reason; File = file; Seq = seq; Line = line; }

        public bool Ok { get; }
        public string? Reason { get; }
        public string? File { get; }
        public long Seq { get; }
        /// <summary>Exactly the committed line (no terminator).</summary>
        public string? Line { get; }

        internal static ChangeLogWriteResult Written(string file, long seq, string line) => new(true, null, file, seq, line);
        internal static ChangeLogWriteResult Failed(string reason) => new(false, reason, null, 0, null);
    }

    /// <summary>
    /// The state of the change log and of its event log copy, as reported by status.
    /// </summary>
    internal sealed class ChangeLogStatus
    {
        internal const string StateOk = "ok";
        internal const string StateUnavailable = "unavailable";
        internal const string ScopeUser = "user";

        public string State { get; set; } = StateUnavailable;
        public string? Reason { get; set; }
        public string Path { get; set; } = string.Empty;
        /// <summary>Set only on a per-user log.</summary>
        public string? Scope { get; set; }
        public string EventLog { get; set; } = StateUnavailable;
        /// <summary>Why the event log copy is unavailable.</summary>
        public string? EventLogReason { get; set; }

        /// <summary>The state as name/value pairs.</summary>
        internal List<KeyValuePair<string, string>> ToPairs()
        {
            var pairs = new List<KeyValuePair<string, string>>
            {
                new("state", State),
                new("path", Path),
            };
            if (Scope != null) { pairs.Add(new("scope", Scope)); }
            if (State != StateOk && Reason != null) { pairs.Add(new("reason", ChangeLogPolicy.CleanReason(Reason))); }
            pairs.Add(new("eventLog", EventLog));
            if (EventLog != StateOk && EventLogReason != null) { pairs.Add(new("eventLogReason", ChangeLogPolicy.CleanReason(EventLogReason))); }
            return pairs;
        }
    }

    /// <summary>
    /// Writes a channel call's begin and result lines to the change log.
    /// </summary>
    internal sealed class ChannelAuditLog : IChannelAudit
    {
        public ChannelAuditLog(Func<ChannelAuditCall, string, ChangeLogEntry> template, Func<ChangeLogEntry, ChangeLogWriteResult> append)
        {
            _template = template;
            _append = append;
        }

        private readonly Func<ChannelAuditCall, string, ChangeLogEntry> _template;
        private readonly Func<ChangeLogEntry, ChangeLogWriteResult> _append;

        // The line for one phase.
        private ChangeLogEntry Line(ChannelAuditCall call, string phase)
        {
            return ToolAuditFlow.ChannelLine(_template(call, phase), call, phase);
        }

        public IChannelAuditWrite Begin(ChannelAuditCall call)
        {
            var begin = Line(call, "begin");
            return new Write(this, begin, _append(begin));
        }

        public string? Record(ChannelAuditCall call, Exception? failure = null)
        {
            var result = ToolAuditFlow.ChannelResult(Line(call, "result"), failure, null, null, null, null);
            var written = _append(result);
            // Null means the line was written; otherwise the reason it was not.
            return written.Ok ? null : written.Reason;
        }

        /// <summary>
        /// A begun call; its result line is written once, by the first call to End.
        /// </summary>
        private sealed class Write : IChannelAuditWrite
        {
            private readonly ChannelAuditLog _log;
            private readonly ChangeLogEntry _begin;
            private readonly ChangeLogWriteResult _begun;
            private int _ended;

            public Write(ChannelAuditLog log, ChangeLogEntry begin, ChangeLogWriteResult begun)
            {
                _log = log;
                _begin = begin;
                _begun = begun;
            }

            public string? End(Exception? failure = null, IEnumerable<ChangeLogChange>? changes = null,
                string? note = null, ChangeLogSubject? target = null, string? failedCode = null)
            {
                // Only the first End writes a result line; later calls return null and write
                // nothing.
                if (Interlocked.Exchange(ref _ended, 1) != 0) { return null; }
                var result = ToolAuditFlow.ChannelResult(_begin, failure, failedCode, changes, note, target);
                // Reports a failure of either the begin or the result write.
                return ToolAuditFlow.ChannelUnrecorded(_begun, _log._append(result));
            }
        }
    }

    /// <summary>
    /// The mutable holder that accumulates one call's edits before the change log is written.
    /// </summary>
    internal sealed class ChannelAuditCall
    {
        public ChannelAuditCall(string tool, string action)
        {
            Tool = tool;
            Action = action;
            Channel = ToolCallContext.Channel;
            RequestId = ToolCallContext.RequestId;
            McpTool = ToolCallContext.McpTool;
        }

        public string Tool { get; }
        public string Action { get; }
        public string? Channel { get; set; }
        public string? RequestId { get; set; }
        public string? McpTool { get; set; }
        /// <summary>The object operated on as a whole.</summary>
        public ChangeLogSubject? Target { get; set; }
        /// <summary>Why the call ran.</summary>
        public string? Note { get; set; }
        public List<ChangeLogChange> Changes { get; } = new();
        /// <summary>
        /// The account the command ran as, where it ran as another one.
        /// </summary>
        public ChangeLogIdentity? RunAs { get; set; }

        /// <summary>Appends an attribute's before/after pair.</summary>
        public ChannelAuditCall With(string attr, string? oldValue, string? newValue)
        {
            Changes.Add(new ChangeLogChange(attr, oldValue, newValue));
            return this;
        }

        /// <summary>
        /// A sibling for a further step of the same call, carrying its origin.
        /// </summary>
        public ChannelAuditCall Then(string action)
        {
            return new ChannelAuditCall(Tool, action)
            {
                Channel = Channel, RequestId = RequestId, McpTool = McpTool, Target = Target?.Copy(), RunAs = RunAs,
            };
        }
    }

    /// <summary>
    /// The change-log shape of a tool request's parameters: withheld fields are left out of the copy,
    /// the content's byte count is kept instead of the content, and whether a password came is noted apart.
    /// </summary>
    internal sealed class ToolAuditRequest
    {
        /// <summary>
        /// Fields never stored in the log: the content, the password and the staging key.
        /// </summary>
        internal static readonly IReadOnlyList<string> Withheld = new[]
        {
            "content",
            "password",
            "s3Key",
        };

        /// <summary>The parameters minus the withheld ones.</summary>
        private readonly Dictionary<string, string> _p;

        private ToolAuditRequest(Dictionary<string, string> p, int contentBytes, bool passwordGiven)
        {
            _p = p;
            ContentBytes = contentBytes;
            PasswordGiven = passwordGiven;
        }

        public int ContentBytes { get; }
        public bool PasswordGiven { get; }
        public bool TryGetValue(string key, out string? value) => _p.TryGetValue(key, out value);

        /// <summary>
        /// Copies a request's parameters, keeping the source dictionary's comparer where it has one.
        /// </summary>
        internal static ToolAuditRequest Of(IReadOnlyDictionary<string, string>? p)
        {
            // With no dictionary comparer, keys are kept ordinal and case-sensitive, though
            // withheld names match ignoring case.
            var kept = new Dictionary<string, string>(p is Dictionary<string, string> d ? d.Comparer : StringComparer.Ordinal);
            if (p == null) { return new ToolAuditRequest(kept, 0, false); }
            foreach (var field in p)
            {
                // Withheld fields are dropped whatever their case, e.g. "Password" as well as
                // "password".
                if (!Withheld.Contains(field.Key, StringComparer.OrdinalIgnoreCase)) { kept[field.Key] = field.Value; }
            }
            // The byte count and password flag are read with the source's own lookup, so with an
            // ordinal source "Content" counts as withheld but not as content.
            var contentBytes = p.TryGetValue("content", out var body) && body != null ? Encoding.UTF8.GetByteCount(body) : 0;
            // An empty password counts as not given.
            var passwordGiven = p.TryGetValue("password", out var pw) && !string.IsNullOrEmpty(pw);
            return new ToolAuditRequest(kept, contentBytes, passwordGiven);
        }
    }
}
