using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.Lib;

using SYNEFEN.Remote.SignalR.Client.Toolproviders;

namespace SYNEFEN.Remote.SignalR.Client.Audit;

//
// Pure change-log machinery: the fixed vocabulary and caps, the JSONL record
// serializer and parser, file naming and rotation decisions, and the texts
// mirrored into the Windows Event Log.
//
// Records are written with a fixed key order and compact separators, so a
// record's SHA-256 can be checked against the exact line bytes.
//

// The fixed vocabulary and caps.
internal static class ChangeLogPolicy
    {
    public const int FormatVersion = 1;

    public const string PhaseBegin = "begin";

    public const string PhaseResult = "result";

    public const string ResultOk = "ok";

    public const string ResultFailed = "failed";

    public const string ResultRefused = "refused";

    public const string ResultDenied = "denied";

    public const string ResultUnknown = "unknown";

    public const string BindOperator = "operator-credential";

    public const string BindMachine = "machine";

    public const string ChannelConsole = "console";

    public const string ChannelMcp = "mcp";

    // Named operator source when nothing could be attributed: the
    // unattributed case is a value, never omitted.
    public const string OperatorUnknown = "unknown";

    public const string ToolActiveDirectory = "active-directory";

    public const string ToolChangeLog = "change-log";

    public const string ActionLogPruned = "log-pruned";

    public const string ActionSignIn = "sign-in";

    public const string ActionSignOut = "sign-out";

    public const long FileCapBytes = 20L * 1024 * 1024;

    public const long FolderCapBytes = 200L * 1024 * 1024;

    public const int RetentionMonths = 12;

    public const int ValueCapBytes = 2 * 1024;

    public const int EntryCapBytes = 16 * 1024;

    public const long HashCapBytes = 8L * 1024 * 1024;

    public const int FolderWalkEntries = 10000;

    public const int RegistrySnapshotKeys = 2000;

    public const int RegistrySnapshotValues = 10000;

    public const int ImportDetailOps = 200;

    // Kernel mutex name shared by every writer on the machine.
    public const string MutexName = @"Global\SYNEFENRemote-audit";

    public static readonly TimeSpan HashTime = TimeSpan.FromSeconds(1);

    public static readonly TimeSpan FolderWalkTime = TimeSpan.FromSeconds(1);

    public static readonly TimeSpan RegistrySnapshotTime = TimeSpan.FromSeconds(1);

    public static readonly TimeSpan MutexTimeout = TimeSpan.FromSeconds(5);

    // Windows Event Log event IDs.
    public const int EventChangeOk = 1000;

    public const int EventChangeFailed = 1001;

    public const int EventSignIn = 1002;

    public const int EventRotated = 1100;

    public const int EventUnavailable = 1900;

    // Stable first characters of the unavailable line: greppable in the
    // change log and embedded straight into a change's own error string.
    public const string UnavailableMarker = "[audit:unavailable]";

    // Headroom under a cap for Cap's appended "…(+N)" cut suffix.
    const int CutSuffixReserve = 20;

    // Disclosure of attribute values kept only in the local file: the
    // event-log JSON reduces them to this plus a SHA-256 of the exact line
    // the file got.
    public const string ValuesFileOnly = "in the change log file only";

    // Disclosure when the file was not written at all: the event log says
    // that nothing was kept locally.
    public const string ValuesNotRecorded = "not recorded: the change log file could not be written";

    // Opener of a confirmation marker at the end of an error text.
    private const string ConfirmMarkerOpen = "[confirm:";

    const string ChangeNameUnnamed = "(unnamed)";

    // True for attributes whose old/new values are credential material:
    // their values are never written to the record.
    internal static bool IsSecretAttribute(string name) =>
        !string.IsNullOrEmpty(name) &&
        (AdReadPolicy.IsSecretAttribute(name) ||
        AdReadPolicy.LooksLikeSecret(name));

    // Logging-boundary sanitization: lone surrogates (a high surrogate not
    // followed by a low one, or a low surrogate not preceded by a high one)
    // are invalid UTF-16 and are replaced by U+FFFD. Every other character,
    // including every valid surrogate pair, is unchanged.
    internal static string Sanitize(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;

        StringBuilder sb = null;

        for (var i = 0; i < value.Length; i++)
            {
            var c = value[i];

            var isLoneSurrogate =
                char.IsHighSurrogate(c)
                ? i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1])
                : char.IsLowSurrogate(c) && (i <= 0 || !char.IsHighSurrogate(value[i - 1]));

            if (isLoneSurrogate)
                {
                // The builder is created only at the first lone surrogate, and the clean prefix is
                // copied once. Input with no lone surrogates returns the same string instance
                // without allocating.
                sb ??= new StringBuilder(value.Substring(0, i), value.Length);
                sb.Append('\uFFFD');
                }
            else
                sb?.Append(c);
            }

        return sb != null ? sb.ToString() : value;
    }

    // The shared bounding primitive: SHA-256 over the sanitized string's
    // UTF-8 before the cut, then the cut snapped back to a whole UTF-8
    // sequence so a record never ends on a partial character.
    // Null sha256 when nothing was cut.
    internal static string Cap(string value, int maxBytes, out string sha256)
    {
        var sanitized = Sanitize(value);

        var utf8 = Encoding.UTF8.GetByteCount(sanitized);
        if (utf8 <= maxBytes)
            {
            sha256 = null;
            return sanitized;
            }

        // The hash covers the whole sanitized value before the cut, so a reader can match the full
        // value held elsewhere against the cut record.
        sha256 = Sha256Hex(Encoding.UTF8.GetBytes(sanitized));

        // CutSuffixReserve keeps the kept text plus its "…(+N)" suffix within maxBytes. With a cap
        // under 20 the budget is zero, so only the suffix is returned and the result can still
        // exceed the cap.
        var budget = Math.Max(0, maxBytes - CutSuffixReserve);

        // Snap to the last whole code point that fits the budget (surrogate
        // pairs count as 4 bytes).
        var bytes = 0;
        var i = 0;
        while (i < sanitized.Length)
            {
            // A high surrogate is counted as a 4-byte pair without checking the next character.
            // This holds because Sanitize has already turned every lone surrogate into U+FFFD,
            // which takes 3 bytes.
            var pairStep = char.IsHighSurrogate(sanitized[i]) && i + 1 < sanitized.Length;
            var length = pairStep ? 4 : sanitized[i] < 0x80 ? 1 : sanitized[i] < 0x800 ? 2 : 3;

            // The loop stops at the first code point that would overflow, so the cut never splits
            // a UTF-8 sequence or a surrogate pair.
            if (bytes + length > budget) break;

            bytes += length;
            i += pairStep ? 2 : 1;
            }

        // The suffix counts the UTF-8 bytes dropped from the sanitized text, not characters. For
        // example, a 3,000-byte ASCII value with a cap of 2,048 keeps 2,028 bytes and ends in
        // "…(+972)".
        return sanitized.Substring(0, i) + "…(+" + (utf8 - bytes).ToString(CultureInfo.InvariantCulture) + ")";
    }

    internal static string Cap(string value, int maxBytes) => Cap(value, maxBytes, out _);

    internal static string Sha256Hex(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(bytes));
    }

    internal static string Hex(byte[] hash)
    {
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    // SHA-256 of a line's exact bytes.
    internal static string HashLine(byte[] lineBytes) => Sha256Hex(lineBytes);

    // One line that fits EntryCapBytes: full values first, then smaller
    // value caps, then fewer changes, and finally the minimal form with
    // 128-byte fields, no changes and no files.
    internal static string Serialize(ChangeLogEntry e)
    {
        // Each attempt re-renders the whole record, so Cap and the secret check run again on every
        // pass. The key order stays identical across attempts.
        var line = Render(e, ValueCapBytes, int.MaxValue, true);
        if (Fits(line)) return line;

        line = Render(e, 256, int.MaxValue, true);
        if (Fits(line)) return line;

        // Changes are dropped from the end one at a time. Render adds the dropped count to
        // changesCut, so a reader knows how many are missing.
        for (var keep = e.Changes.Count - 1; keep >= 0; keep--)
            {
            line = Render(e, 256, keep, true);
            if (Fits(line)) return line;
            }

        // This last form is returned without a size check. Its fields are capped at 128 bytes, but
        // the changesCut count and fixed keys are still present, and the line is assumed to fit.
        return Render(e, 128, 0, false);
    }

    // The event-log copy of a record: attribute values are left out, and
    // the record says where they were kept and carries the SHA-256 of the
    // exact line the file got (null diskLine: the file was not written).
    internal static string ForEventLog(ChangeLogEntry e, string diskLine)
    {
        // The event-log copy tries the 256-byte cap first, then falls back to the minimal form. It
        // never tries the full 2 KB value cap, since values are left out here anyway.
        var line = Render(e, 256, int.MaxValue, true, false);
        if (!Fits(line))
            line = Render(e, 128, 0, false, false);

        // This follows the same secret test as RenderChange. Secret attributes never count as
        // values, so a change with only secrets gets no "values" disclosure.
        var hasValues = e.Changes.Any(c =>
            !c.Secret && !IsSecretAttribute(c.Attr) &&
            (!string.IsNullOrEmpty(c.Old) || !string.IsNullOrEmpty(c.New)));

        var extra = new StringBuilder();
        // first is false on purpose: these fields are appended after the record's existing fields,
        // so each one needs a leading comma. Render always writes "v", so the rendered line is
        // never an empty object.
        var first = false;

        if (hasValues)
            Str(extra, ref first, "values", diskLine != null ? ValuesFileOnly : ValuesNotRecorded);

        // The hash is taken over the UTF-8 of diskLine as given. It matches the file only if
        // diskLine is exactly the written line without its line terminator.
        if (diskLine != null)
            Str(extra, ref first, "lineSha256", HashLine(Encoding.UTF8.GetBytes(diskLine)));

        if (extra.Length != 0)
            return line.Substring(0, line.Length - 1) + extra + "}";

        return line;
    }

    static bool Fits(string line) =>
        Encoding.UTF8.GetByteCount(line) <= EntryCapBytes;

    // The one serializer: fields are emitted only when non-empty, except
    // the operator block, which always carries a source (a named unknown
    // when nothing could be attributed).
    static string Render(ChangeLogEntry e, int cap, int maxChanges, bool withFiles, bool withValues = true)
        {
        var sb = new StringBuilder(512);
        sb.Append('{');

        var first = true;
        Num(sb, ref first, "v", e.V);

        // Seq and Pid are written only when positive. Parse maps a missing key back to 0, so they
        // round-trip.
        if (e.Seq > 0) Num(sb, ref first, "seq", e.Seq);

        Str(sb, ref first, "ts", FormatTs(e.Ts));
        Str(sb, ref first, "opId", e.OpId, cap);
        Str(sb, ref first, "phase", e.Phase, cap);
        Str(sb, ref first, "host", e.Host, cap);
        Str(sb, ref first, "exe", e.Exe, cap);

        if (e.Pid > 0) Num(sb, ref first, "pid", e.Pid);

        Str(sb, ref first, "sessionId", e.SessionId, cap);
        Str(sb, ref first, "sessionType", e.SessionType, cap);
        Str(sb, ref first, "channel", e.Channel, cap);
        Str(sb, ref first, "mcpTool", e.McpTool, cap);
        Str(sb, ref first, "requestId", e.RequestId, cap);

        // Always present: named "unknown" when nothing could be attributed.
        Key(sb, ref first, "operator");
        sb.Append('{');
        var opFirst = true;
        // The operator source is written even when empty, as "unknown". Parse likewise substitutes
        // "unknown" when the block exists but has no source string.
        Str(sb, ref opFirst, "source",
            string.IsNullOrEmpty(e.OperatorSource) ? OperatorUnknown : e.OperatorSource, cap);
        sb.Append('}');

        Str(sb, ref first, "bindAs", e.BindAs, cap);
        Str(sb, ref first, "bindKind", e.BindKind, cap);
        Str(sb, ref first, "dc", e.Dc, cap);
        Str(sb, ref first, "server", e.Server, cap);
        Str(sb, ref first, "runAs", e.RunAs, cap);
        Str(sb, ref first, "runAsKind", e.RunAsKind, cap);
        Str(sb, ref first, "runAsSid", e.RunAsSid, cap);

        Str(sb, ref first, "tool", e.Tool, cap);
        Str(sb, ref first, "action", e.Action, cap);

        if (e.Object != null && !e.Object.IsEmpty)
            {
            Key(sb, ref first, "object");
            sb.Append('{');
            var objFirst = true;
            Str(sb, ref objFirst, "guid", e.Object.Guid, cap);
            Str(sb, ref objFirst, "dn", e.Object.Dn, cap);
            Str(sb, ref objFirst, "newDn", e.Object.NewDn, cap);
            Str(sb, ref objFirst, "class", e.Object.Class, cap);
            Str(sb, ref objFirst, "name", e.Object.Name, cap);
            Str(sb, ref objFirst, "sam", e.Object.Sam, cap);
            sb.Append('}');
            }

        if (e.Target != null && !e.Target.IsEmpty)
            {
            Key(sb, ref first, "target");
            sb.Append('{');
            var tgtFirst = true;
            Str(sb, ref tgtFirst, "kind", e.Target.Kind, cap);
            Str(sb, ref tgtFirst, "id", e.Target.Id, cap);
            Str(sb, ref tgtFirst, "name", e.Target.Name, cap);
            Str(sb, ref tgtFirst, "path", e.Target.Path, cap);
            Str(sb, ref tgtFirst, "newPath", e.Target.NewPath, cap);
            Str(sb, ref tgtFirst, "parent", e.Target.Parent, cap);
            sb.Append('}');
            }

        var shown = Math.Min(e.Changes.Count, maxChanges);
        if (shown > 0)
            {
            Key(sb, ref first, "changes");
            sb.Append('[');
            for (var i = 0; i < shown; i++)
                {
                if (i > 0) sb.Append(',');
                RenderChange(sb, e.Changes[i], cap, withValues);
                }
            sb.Append(']');
            }

        // The count adds any cut already recorded on the entry to the changes dropped in this
        // render, so a parsed-then-reserialized record keeps its total.
        var cut = e.ChangesCut + (e.Changes.Count - shown);
        if (cut > 0) Num(sb, ref first, "changesCut", cut);

        if (withFiles && e.Files.Count > 0)
            {
            Key(sb, ref first, "files");
            sb.Append('[');
            for (var i = 0; i < e.Files.Count; i++)
                {
                if (i > 0) sb.Append(',');
                sb.Append('{');
                var fileFirst = true;
                Str(sb, ref fileFirst, "name", e.Files[i].Name, cap);
                Num(sb, ref fileFirst, "size", e.Files[i].Size);
                sb.Append('}');
                }
            sb.Append(']');
            }

        // The key is the constant PhaseResult ("result"). Parse reads it back through the same
        // constant.
        Str(sb, ref first, PhaseResult, e.Result, cap);

        if (e.Ldap.HasValue) Num(sb, ref first, "ldap", e.Ldap.Value);

        Str(sb, ref first, "win32", e.Win32, cap);
        Str(sb, ref first, "code", e.Code, cap);
        Str(sb, ref first, "error", e.Error, cap);
        Str(sb, ref first, "note", e.Note, cap);
        Str(sb, ref first, "prev", e.Prev, cap);

        sb.Append('}');
        return sb.ToString();
        }

    static void RenderChange(StringBuilder sb, ChangeLogChange c, int cap, bool withValues = true)
        {
        sb.Append('{');
        var first = true;

        // An empty attribute name is written as "(unnamed)" so the change object is never just {}.
        Str(sb, ref first, "attr", string.IsNullOrEmpty(c.Attr) ? ChangeNameUnnamed : c.Attr, cap);

        // Credential attributes: values are omitted always, only the flag
        // is written.
        if (c.Secret || IsSecretAttribute(c.Attr))
            {
            Key(sb, ref first, "secret");
            sb.Append("true");
            sb.Append('}');
            return;
            }

        if (!withValues)
            {
            sb.Append('}');
            return;
            }

        if (!string.IsNullOrEmpty(c.Old))
            {
            // Masking runs before the cap, so the cut and the SHA-256 both describe the masked
            // text, not the raw value. The value is passed with int.MaxValue so Str does not cap
            // it a second time.
            Str(sb, ref first, "old", Cap(LogRedaction.MaskFreeText(c.Old), cap, out var oldHex), int.MaxValue);
            // A hash computed by this cut takes precedence. Otherwise a hash already on the change
            // is kept, for example one carried from a value that was cut earlier.
            Str(sb, ref first, "oldSha256", oldHex ?? c.OldSha256);
            }

        if (!string.IsNullOrEmpty(c.New))
            {
            Str(sb, ref first, "new", Cap(LogRedaction.MaskFreeText(c.New), cap, out var newHex), int.MaxValue);
            Str(sb, ref first, "newSha256", newHex ?? c.NewSha256);
            }

        sb.Append('}');
        }

    static void Key(StringBuilder sb, ref bool first, string name)
        {
        if (!first) sb.Append(',');

        first = false;
        Quote(sb, name);
        sb.Append(':');
        }

    static void Str(StringBuilder sb, ref bool first, string name, string value, int cap = int.MaxValue)
        {
        // Null and empty strings are left out entirely. A reader therefore sees a missing key,
        // never "".
        if (string.IsNullOrEmpty(value)) return;

        Key(sb, ref first, name);
        // Values that are not capped are still sanitized, so no field can carry a lone surrogate
        // into the UTF-8 line.
        Quote(sb, cap == int.MaxValue ? Sanitize(value) : Cap(value, cap));
        }

    static void Num(StringBuilder sb, ref bool first, string name, long value)
        {
        Key(sb, ref first, name);
        sb.Append(value.ToString(CultureInfo.InvariantCulture));
        }

    static void Quote(StringBuilder sb, string s)
        {
        sb.Append('"');

        foreach (var c in s)
            {
            switch (c)
                {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    // U+2028 and U+2029 are escaped as well as control characters, so the line is
                    // a single line for any reader that treats them as line breaks. Other
                    // non-ASCII characters are written raw as UTF-8.
                    if (c < 0x20 || c == '\u2028' || c == '\u2029')
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        sb.Append(c);
                    break;
                }
            }

        sb.Append('"');
        }

    // -----------------------------------------------------------------
    // Parsing - a line that will not parse as a record object yields null,
    // never a guess.
    // -----------------------------------------------------------------

    internal static ChangeLogEntry Parse(string line)
        {
        // A cheap precheck: blank lines and lines that do not open an object are rejected without
        // running the JSON parser.
        if (string.IsNullOrEmpty(line) || line[0] != '{') return null;

        try
            {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            // A record without a numeric format version is not a record.
            if (!TryLong(root, "v", out var v)) return null;

            ChangeLogEntry e = new ChangeLogEntry
                {
                V = (int)v,
                Seq = TryLong(root, "seq", out var seq) ? seq : 0,
                Ts = ParseTs(Get(root, "ts")) ?? DateTime.MinValue,
                OpId = Get(root, "opId"),
                Phase = Get(root, "phase"),
                Host = Get(root, "host"),
                Exe = Get(root, "exe"),
                Pid = TryLong(root, "pid", out var pid) ? (int)pid : 0,
                SessionId = Get(root, "sessionId"),
                SessionType = Get(root, "sessionType"),
                Channel = Get(root, "channel"),
                McpTool = Get(root, "mcpTool"),
                RequestId = Get(root, "requestId"),
                BindAs = Get(root, "bindAs"),
                BindKind = Get(root, "bindKind"),
                Dc = Get(root, "dc"),
                Server = Get(root, "server"),
                RunAs = Get(root, "runAs"),
                RunAsKind = Get(root, "runAsKind"),
                RunAsSid = Get(root, "runAsSid"),
                Tool = Get(root, "tool"),
                Action = Get(root, "action"),
                ChangesCut = TryLong(root, "changesCut", out var cut) ? (int)cut : 0,
                Result = Get(root, PhaseResult),
                Ldap = TryLong(root, "ldap", out var ldap) ? (int)ldap : (int?)null,
                Win32 = Get(root, "win32"),
                Code = Get(root, "code"),
                Error = Get(root, "error"),
                Note = Get(root, "note"),
                Prev = Get(root, "prev")
                };

            if (root.TryGetProperty("operator", out var op) && op.ValueKind == JsonValueKind.Object)
                e.OperatorSource = Get(op, "source") ?? OperatorUnknown;

            if (root.TryGetProperty("object", out var obj) && obj.ValueKind == JsonValueKind.Object)
                e.Object = new ChangeLogObject
                    {
                    Guid = Get(obj, "guid"),
                    Dn = Get(obj, "dn"),
                    NewDn = Get(obj, "newDn"),
                    Class = Get(obj, "class"),
                    Name = Get(obj, "name"),
                    Sam = Get(obj, "sam")
                    };

            if (root.TryGetProperty("target", out var tgt) && tgt.ValueKind == JsonValueKind.Object)
                e.Target = new ChangeLogSubject
                    {
                    Kind = Get(tgt, "kind"),
                    Id = Get(tgt, "id"),
                    Name = Get(tgt, "name"),
                    Path = Get(tgt, "path"),
                    NewPath = Get(tgt, "newPath"),
                    Parent = Get(tgt, "parent")
                    };

            if (root.TryGetProperty("changes", out var changes) && changes.ValueKind == JsonValueKind.Array)
                foreach (var item in changes.EnumerateArray())
                    {
                    // Non-object array items are skipped, not rejected, so one bad change does not
                    // discard the record.
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    e.Changes.Add(new ChangeLogChange
                        {
                        Attr = Get(item, "attr") ?? string.Empty,
                        Old = Get(item, "old"),
                        New = Get(item, "new"),
                        OldSha256 = Get(item, "oldSha256"),
                        NewSha256 = Get(item, "newSha256"),
                        Secret = item.TryGetProperty("secret", out var s) && s.ValueKind == JsonValueKind.True
                        });
                    }

            if (root.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
                foreach (var item in files.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.Object)
                        e.Files.Add(new ChangeLogFile(Get(item, "name") ?? string.Empty, TryLong(item, "size", out var size) ? size : 0));

            return e;
            }
        catch (JsonException)
            {
            return null;
            }
        catch (ArgumentException)
            {
            return null;
            }
        }

    /// <summary>
    /// Get returns null for a missing key and for any non-string kind, including JSON null.
    /// </summary>
    static string Get(JsonElement o, string name) =>
        o.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    static bool TryLong(JsonElement o, string name, out long value)
        {
        value = 0;
        // TryLong accepts only JSON numbers that are whole and fit in a long. Strings like "5" and
        // fractions give false, and the value stays 0.
        return o.TryGetProperty(name, out var p) &&
               p.ValueKind == JsonValueKind.Number &&
               p.TryGetInt64(out value);
        }

    // The record's ts: UTC, three fractional digits, literal "Z" - the
    // records sort lexicographically.
    internal static string FormatTs(DateTime utc) =>
        ToUtc(utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    internal static DateTime? ParseTs(string s)
        {
        if (string.IsNullOrEmpty(s)) return null;

        // Exactly the format FormatTs writes.
        if (!DateTime.TryParseExact(s, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed))
            return null;

        return parsed;
        }

    // Display rendering of a time, in UTC to the second.
    internal static string FormatTime(DateTime utc) =>
        ToUtc(utc).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";

    static DateTime ToUtc(DateTime t)
    {
        // A DateTimeKind.Local value is converted, any other Kind is taken
        // as UTC.
        return t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);
    }

    // -----------------------------------------------------------------
    // File-name convention: changes-YYYYMM.jsonl, with
    // changes-YYYYMM-N.jsonl continuation parts 2..
    // -----------------------------------------------------------------

    internal static string FileName(string month, int part) =>
        part > 1
            ? $"changes-{month}-{part.ToString(CultureInfo.InvariantCulture)}.jsonl"
            : $"changes-{month}.jsonl";

    static readonly Regex FileNamePattern = new Regex(
        @"^changes-(\d{6})(?:-(\d{1,4}))?\.jsonl$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Strict: the whole name must be a canonical file name (compared
    // case-insensitively), anything else is not ours.
    internal static bool TryParseFileName(string name, out string month, out int part)
        {
        month = string.Empty;
        part = 0;

        if (string.IsNullOrEmpty(name)) return false;

        var m = FileNamePattern.Match(name);
        if (!m.Success) return false;

        month = m.Groups[1].Value;

        // The month digits must lie between 1 and RetentionMonths, so the same constant sets both
        // the month range of names and the retention window.
        if (!int.TryParse(month.Substring(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var mo) ||
            mo < 1 || mo > RetentionMonths)
            return false;

        // The regex limits the part to at most four digits, so this Parse cannot overflow.
        part = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 1;
        // The round trip through FileName rejects non-canonical parts such as "-01" or "-1". Part
        // 1 is only valid with no suffix, so every file has exactly one name.
        return string.Equals(FileName(month, part), name, StringComparison.OrdinalIgnoreCase);
        }

    internal static string MonthOf(DateTime utc) =>
        ToUtc(utc).ToString("yyyyMM", CultureInfo.InvariantCulture);

    static int MonthIndex(string month) =>
        int.Parse(month.Substring(0, 4), CultureInfo.InvariantCulture) * 12 +
        int.Parse(month.Substring(4, 2), CultureInfo.InvariantCulture) - 1;

    // The log files of a directory listing in order: month ascending, then
    // the continuation part.
    internal static List<ChangeLogFileInfo> Order(IEnumerable<(string Name, long Size)> files)
        {
        var list = new List<ChangeLogFileInfo>();

        foreach (var (name, size) in files)
            if (TryParseFileName(name, out var month, out var part))
                list.Add(new ChangeLogFileInfo(name, month, part, size));

        // Month strings are fixed-width six digits, so ordinal order is chronological. Part is
        // compared numerically so part 10 sorts after part 9.
        return list
            .OrderBy(f => f.Month, StringComparer.Ordinal)
            .ThenBy(f => f.Part)
            .ToList();
        }

    // Where a line would land: a new month's part 1 when there is no file
    // or the newest file is from an earlier month, the next continuation
    // part when the line would push a non-empty file past the cap, else the
    // newest file.
    internal static ChangeLogTarget ChooseTarget(
        IReadOnlyList<ChangeLogFileInfo> ordered, DateTime utcNow, long lineBytes, long fileCap)
        {
        var month = MonthOf(utcNow);
        var newest = ordered.Count > 0 ? ordered[ordered.Count - 1] : null;

        // A newest file from a later month than now, such as after the clock moves back, does not
        // start a new month. The line goes on into that file.
        if (newest == null || string.CompareOrdinal(newest.Month, month) < 0)
            return new ChangeLogTarget(FileName(month, 1), month, 1, true);

        // The +1 counts the line terminator. An empty newest file always takes the line, even one
        // larger than the cap, so rollover never creates an endless run of empty parts.
        if (newest.Size > 0 && newest.Size + lineBytes + 1 > fileCap)
            return new ChangeLogTarget(FileName(newest.Month, newest.Part + 1), newest.Month, newest.Part + 1, true);

        return new ChangeLogTarget(newest.Name, newest.Month, newest.Part, false);
        }

    // Oldest-first pruning set: files are taken from the start of the
    // ordered list while they are past retention or the folder is over its
    // cap, stopping at the first file that is neither or that is protected.
    internal static List<ChangeLogFileInfo> ChoosePrune(
        IReadOnlyList<ChangeLogFileInfo> ordered, DateTime utcNow, long folderCap, int retentionMonths,
        ICollection<string> keep, out string reason)
    {
        var total = ordered.Sum(f => f.Size);
        // Files whose month index is below this are past retention. With 12 months, the file from
        // exactly 12 months ago is still kept.
        var minIndex = MonthIndex(MonthOf(utcNow)) - retentionMonths;

        var pruned = new List<ChangeLogFileInfo>();
        var byMonth = 0;
        var bySize = 0;

        foreach (var file in ordered)
            {
            // Never delete a protected name.
            if (keep.Contains(file.Name))
                break;

            var byMonthNow = MonthIndex(file.Month) < minIndex;
            var bySizeNow = total > folderCap;
            // Pruning stops at the first file that is within retention while the folder is within
            // its cap, even if later files would qualify.
            if (!byMonthNow && !bySizeNow) break;

            pruned.Add(file);
            total -= file.Size;
            // A file that is both past retention and over the size limit is counted only under
            // retention.
            if (byMonthNow) byMonth++;
            else bySize++;
            }

        // Counts per reason.
        var parts = new List<string>();
        if (byMonth > 0) parts.Add($"{byMonth} file(s) older than {retentionMonths} months");
        // The cap is shown in whole MB using integer division. For example, 200 * 1024 * 1024 is
        // shown as 200.
        if (bySize > 0) parts.Add($"{bySize} file(s) because the folder was over {folderCap / (1024 * 1024)} MB");
        reason = string.Join("; ", parts);

        return pruned;
        }

    // -----------------------------------------------------------------
    // Build helpers
    // -----------------------------------------------------------------

    // The first non-empty value, or null.
    internal static string FirstNonEmpty(string[] values) => values.FirstOrDefault(v => !string.IsNullOrEmpty(v));

    // Executable description: the file name plus the version, with a short
    // hex build hash taken from an informational version's "+" suffix.
    internal static string DescribeExe(string fileName, string informationalVersion, string fallbackVersion)
    {
        var name = string.IsNullOrWhiteSpace(fileName) ? "SYNEFENRemote" : fileName.Trim();

        var raw = (informationalVersion ?? string.Empty).Trim();

        // The +hash build metadata, kept apart from the version itself.
        const int shortHashLen = 12;
        string hash = null;
        var plus = raw.IndexOf('+');
        if (plus >= 0)
            {
            var build = raw.Substring(plus + 1).Trim();
            raw = raw.Substring(0, plus).Trim();
            // Only an all-hex build suffix counts as a hash. Any other "+" metadata is dropped and
            // not shown.
            if (build.Length > 0 && build.All(Uri.IsHexDigit))
                hash = build.Length > shortHashLen ? build.Substring(0, shortHashLen) : build;
            }

        // The fallback version is used only when the informational version is empty after the
        // build metadata is removed.
        if (raw.Length == 0)
            raw = (fallbackVersion ?? string.Empty).Trim();

        var @base = raw.Length > 0 ? name + " " + raw : name;
        if (hash == null) return @base;

        return @base + " (" + hash.ToLowerInvariant() + ")";
        }

    // -----------------------------------------------------------------
    // The Windows Event Log texts and the unavailable marker
    // -----------------------------------------------------------------

    // Fixed record -> Event ID table.
    internal static int EventIdFor(ChangeLogEntry e)
    {
        // Pruning is checked before sign-in and sign-out. Every other action maps on its result
        // alone, so refused, denied and unknown all map to the failed event.
        if (e.Action == ActionLogPruned) return EventRotated;
        if (e.Action == ActionSignIn || e.Action == ActionSignOut) return EventSignIn;
        return e.Result == ResultOk ? EventChangeOk : EventChangeFailed;
    }

    internal static ChangeLogEventLevel LevelFor(int eventId) => eventId switch
        {
        EventChangeFailed => ChangeLogEventLevel.Warning,
        EventUnavailable => ChangeLogEventLevel.Error,
        _ => ChangeLogEventLevel.Information
        };

    // The one human line of an event: action, subject, who, where, and the
    // result, on a single line.
    internal static string EventHeadline(ChangeLogEntry e)
    {
        var sb = new StringBuilder("SYNEFEN Remote: ");
        sb.Append(string.IsNullOrEmpty(e.Action) ? "change" : e.Action);

        if (e.Action == ActionLogPruned)
            {
            // The removed file names are the subject.
            sb.Append(" (").Append(string.Join(", ", e.Files.Select(f => f.Name))).Append(')');
            }
        else
            {
            var ldapTargetShape = e.Object != null && !e.Object.IsEmpty;
            // A non-empty object wins over a target, and its DN wins over its name. The target's
            // new path is shown only when the subject came from the target.
            var displayed = ldapTargetShape
                ? string.IsNullOrEmpty(e.Object.Dn) ? e.Object.Name : e.Object.Dn
                : e.Target != null && !e.Target.IsEmpty
                    ? TargetDisplay(e.Target)
                    : null;
            if (!string.IsNullOrEmpty(displayed)) sb.Append(" of ").Append(displayed);

            if (!ldapTargetShape && !string.IsNullOrEmpty(e.Target?.NewPath))
                sb.Append(" to ").Append(e.Target.NewPath);

            // Who initiated it, then where it ran.
            if (!string.IsNullOrEmpty(e.BindAs)) sb.Append(" by ").Append(e.BindAs);
            else if (!string.IsNullOrEmpty(e.RunAs)) sb.Append(" as ").Append(e.RunAs);

            if (!string.IsNullOrEmpty(e.Dc)) sb.Append(" on ").Append(DcShortName(e.Dc));
            else if (!string.IsNullOrEmpty(e.Server)) sb.Append(" on ").Append(e.Server);

            // Mark AI-driven changes plainly.
            if (!string.IsNullOrEmpty(e.McpTool))
                sb.Append(" via AI (").Append(e.McpTool).Append(')');
            }

        sb.Append(" - ").Append(string.IsNullOrEmpty(e.Result) ? "unknown" : e.Result);

        // Breaks are replaced after the whole line is built, so no field can split the headline
        // across lines.
        return Sanitize(sb.ToString().Replace('\r', ' ').Replace('\n', ' '));
        }

    // Natural-language subject of a change, per target kind: registry values
    // are paired with their key.
    internal static string TargetDisplay(ChangeLogSubject t)
    {
        switch (t.Kind)
            {
            case "registry-value":
                if (!string.IsNullOrEmpty(t.Path))
                    return string.IsNullOrEmpty(t.Name) ? t.Path : t.Path + @"\" + t.Name;
                return t.Name ?? string.Empty;
            case "dns-record":
            case "dhcp-lease":
            case "wsus-batch":
            case "dhcp-reservation":
            case "wsus-update":
                {
                var inner = FirstNonEmpty(new[] { t.Name, t.Id }) ?? t.Kind;
                return string.IsNullOrEmpty(t.Parent) ? inner : inner + " in " + t.Parent;
                }
            case "process":
                if (!string.IsNullOrEmpty(t.Name))
                    return string.IsNullOrEmpty(t.Id) ? t.Name : t.Name + " (PID " + t.Id + ")";
                // With no process name this shows "PID " plus the id, which may be empty.
                return "PID " + t.Id;
            case "session":
                return string.IsNullOrEmpty(t.Name)
                    ? "session " + t.Id
                    : "session " + t.Id + " (" + t.Name + ")";
            case "open-file":
                return FirstNonEmpty(new[] { t.Path, t.Id }) ?? t.Kind;
            case "volume":
                return FirstNonEmpty(new[] { t.Id, t.Name, t.Path }) ?? t.Kind;
            default:
                return FirstNonEmpty(new[] { t.Path, t.Name, t.Id, t.Kind }) ?? string.Empty;
            }
    }

    // FQDN -> short name for alert lines; an IP literal stays whole.
    internal static string DcShortName(string dc)
    {
        var d = dc.Trim();
        // IP literals are checked first so an IPv4 address is not cut at its first dot.
        if (IPAddress.TryParse(d, out _)) return d;

        var dot = d.IndexOf('.');
        // A leading dot (dot == 0) keeps the whole string, so the short name is never empty.
        return dot > 0 ? d.Substring(0, dot) : d;
    }

    // The full event message: the human headline first, the JSON below it.
    internal static string EventMessage(string headline, string json) => headline + "\r\n\r\n" + json;

    // An anchor event: keys v/file/seq/sha256, rendered through the same
    // serializer as every record.
    internal static string AnchorMessage(string what, string file, long seq, string sha256)
        {
        // This follows the same Num and Str helpers as Render, so escaping and key spelling match
        // the records.
        var sb = new StringBuilder("{");
        var first = true;
        Num(sb, ref first, "v", FormatVersion);
        Str(sb, ref first, "file", file);
        Num(sb, ref first, "seq", seq);
        Str(sb, ref first, "sha256", sha256);
        sb.Append('}');

        // The headline is flattened to a single line here as in EventHeadline, because what and
        // sha256 come from callers.
        return EventMessage(
            Sanitize(("SYNEFEN Remote: " + what + ", line #" + seq.ToString(CultureInfo.InvariantCulture) + " sha256 " + sha256)
                .Replace('\r', ' ').Replace('\n', ' ')),
            sb.ToString());
        }

    // The cause text of the unavailable line: brackets become parentheses
    // so the marker stays unambiguous, the text stays single-line and is
    // capped at 300 characters.
    internal static string CleanReason(string reason)
        {
        // Brackets become parentheses so the reason cannot mimic or close the [audit:...],
        // [ad-error:...] or [confirm:...] markers around it.
        var r = (reason ?? string.Empty).Replace('[', '(').Replace(']', ')').Replace('\r', ' ').Replace('\n', ' ').Trim();
        while (r.Contains("  ")) r = r.Replace("  ", " ");
        if (r.Length == 0) r = "the change log could not be written";
        // The limit is 300 UTF-16 characters, not bytes, and the cut can split a surrogate pair.
        return r.Length <= 300 ? r : r.Substring(0, 300);
        }

    internal static string UnavailableLine(string reason) => UnavailableMarker + " " + CleanReason(reason);

    // Folds the unavailable line into a failure's own error text, placed
    // before a trailing [ad-error:...] or [confirm:...] marker so that
    // marker stays last.
    internal static string WithUnavailable(string error, string reason)
        {
        var marker = UnavailableLine(reason);
        var t = (error ?? string.Empty).TrimEnd();

        var at = TrailingMarkerStart(t);
        if (at < 0)
            return t.Length == 0 ? marker : t + " " + marker;

        var body = t.Substring(0, at).TrimEnd();
        // The result reads as body, then the unavailable line, then the original marker, so any
        // parser that reads the trailing marker still finds it last.
        return (body.Length > 0 ? body + " " : string.Empty) + marker + " " + t.Substring(at);
        }

    // Start of a final trailing [ad-error:...] or [confirm:...] marker,
    // or -1.
    static int TrailingMarkerStart(string t)
        {
        if (!t.EndsWith("]", StringComparison.Ordinal)) return -1;

        var opener = Math.Max(
            t.LastIndexOf("[ad-error:", StringComparison.Ordinal),
            t.LastIndexOf(ConfirmMarkerOpen, StringComparison.Ordinal));
        // Only a marker with no later '[' counts, so the marker must be the last bracketed group.
        // A bracket inside the marker text disqualifies it.
        if (opener < 0 || t.IndexOf('[', opener + 1) >= 0) return -1;

        return opener;
        }

    // Adds the unavailable line to a tool answer: into the first error, or
    // as a line of the last chunk when there is none.
    internal static List<AgentToolResultChunk> WithUnavailable(
        List<AgentToolResultChunk> answer, string reason, string toolId = ToolActiveDirectory)
        {
        // An empty answer still gets a chunk to carry the line.
        if (answer.Count == 0)
            answer.Add(new AgentToolResultChunk
                {
                ToolId = toolId,
                Kind = AgentToolResultKind.Error,
                IsLast = true
                });

        // Only the first chunk with an error is changed. Other error chunks keep their text.
        var error = answer.FirstOrDefault(c => !string.IsNullOrEmpty(c.Error));
        if (error != null)
            {
            error.Error = WithUnavailable(error.Error, reason);
            return answer;
            }

        // When no chunk has an error, the line goes to the last chunk, which is the newly created
        // one when the answer was empty.
        answer[answer.Count - 1].Lines.Add(UnavailableLine(reason));
        return answer;
        }

    // The shown result is never a bare `begin`: a begin record or a missing
    // result shows as unknown.
    internal static string ShownResult(ChangeLogEntry e)
        => e.Phase == PhaseBegin || string.IsNullOrEmpty(e.Result) ? ResultUnknown : e.Result;
}
