using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SYNEFEN.Remote.SignalR.Client.Toolproviders;

namespace SYNEFEN.Remote.SignalR.Client.Audit;

/// The narrowing a change log request asks for: an object GUID, a span of
/// time, the kind of entry, the tool, the channel and the session; and the
/// rows an entry is shown as.
internal sealed class ChangeLogQuery
{
	/// <summary>
	/// Used when the request gives no limit or one that is not a whole number.
	/// </summary>
	internal const int DefaultLimit = 200;
	internal const int MaxLimit = 1000;
	internal const string ChannelNone = "none";

	/// The channel words, in this order.
	internal static readonly IReadOnlyList<string> ChannelWords = new[] { "console", "mcp", ChannelNone };

	public string Guid { get; set; }

	public string Text { get; set; }

	public DateTime? From { get; set; }

	public DateTime? To { get; set; }

	public HashSet<string> Actions { get; set; }

	public HashSet<string> Results { get; set; }

	public HashSet<string> Tools { get; set; }

	public HashSet<string> Channels { get; set; }

	public string Session { get; set; }

	public ChangeLogCursor Cursor { get; set; }

	public int Limit { get; set; } = DefaultLimit;

	/// The narrowing a request asks of the log; error says why it cannot be
	/// used and is null otherwise.
	internal static ChangeLogQuery Parse(IReadOnlyDictionary<string, string> p, out string error)
	{
		error = null;
		var q = new ChangeLogQuery();
		if (p == null)
		{
			return q;
		}

		var rawGuid = Value(p, "guid");
		if (rawGuid != null)
		{
			if (!System.Guid.TryParse(rawGuid, out var parsed))
			{
				error = "'" + rawGuid + "' is not an object GUID.";
				return q;
			}
			// Stored in the "D" form, lower-case with hyphens, so the raw-text check in MayMatch
			// and the comparison in Matches both see one spelling.
			q.Guid = parsed.ToString("D");
		}

		q.Text = Value(p, "text");

		// Parsing stops at the first bad time, so a bad "from" is reported even where "to" is bad
		// too; the query returned with an error is only partly filled.
		foreach (var pair in new[]
		{
			new KeyValuePair<string, Action<DateTime>>("from", t => q.From = t),
			new KeyValuePair<string, Action<DateTime>>("to", t => q.To = t),
		})
		{
			var raw = Value(p, pair.Key);
			if (raw == null)
			{
				continue;
			}
			var t = ParseTime(raw);
			if (t == null)
			{
				error = "'" + raw + "' is not a time the change log can filter on. Send it as 2026-09-30T12:00:00Z.";
				return q;
			}
			pair.Value(t.Value);
		}

		q.Actions = Set(Value(p, "actions"));
		q.Results = Set(Value(p, "results"));
		q.Tools = Set(Value(p, "tools"));

		q.Channels = Set(Value(p, "channels"));
		// Channel words compare case-insensitively, both here and in the set Matches reads, so
		// "MCP" is accepted and matches.
		if (q.Channels?.FirstOrDefault(c => !ChannelWords.Contains(c, StringComparer.OrdinalIgnoreCase)) is string badChannel)
		{
			error = "'" + badChannel + "' is not a channel the change log records. Send console, mcp or none.";
			return q;
		}

		q.Session = Value(p, "session");

		var rawCursor = Value(p, "cursor");
		if (rawCursor != null)
		{
			q.Cursor = ChangeLogCursor.Decode(rawCursor);
			if (q.Cursor == null)
			{
				error = "The position to continue the change log from is not valid. Reload the list.";
				return q;
			}
		}

		var rawLimit = Value(p, "limit");
		// A limit that is not a number is ignored rather than reported, and the default stays.
		if (rawLimit != null && int.TryParse(rawLimit, NumberStyles.Integer, CultureInfo.InvariantCulture, out var limit))
		{
			// The requested limit is clamped to between 1 and 1000: 0 or a negative becomes 1, and
			// 5000 becomes 1000.
			q.Limit = Math.Max(1, Math.Min(MaxLimit, limit));
		}

		return q;
	}

	/// <summary>
	/// Blank and whitespace-only values count as absent, and every value is trimmed.
	/// </summary>
	private static string Value(IReadOnlyDictionary<string, string> p, string key) =>
		p.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

	/// The request's comma-separated words; null where there is none to ask
	/// about, which is the same as asking about all of them.
	private static HashSet<string> Set(string raw)
	{
		if (raw == null)
		{
			return null;
		}
		// Commas, semicolons and line breaks all separate words, so a list pasted one word per
		// line works as well as one joined by commas.
		var set = new HashSet<string>(
			from s in raw.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
			select s.Trim() into s
			where s.Length > 0
			select s, StringComparer.OrdinalIgnoreCase);
		// A list made only of separators asks about nothing, and is treated as no filter at all.
		return set.Count > 0 ? set : null;
	}

	/// The time the request gave, as ISO 8601 or epoch milliseconds. Null
	/// where it is neither.
	internal static DateTime? ParseTime(string raw)
	{
		var s = raw.Trim();

		// epoch milliseconds
		if (s.Length >= 10 && s.All(char.IsDigit) && long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var ms))
		{
			try
			{
				// A count past the largest DateTime throws here, and the time is then refused
				// rather than clamped.
				return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms);
			}
			catch (ArgumentOutOfRangeException)
			{
				return null;
			}
		}

		// a value copied out of the log may carry the kind at the end
		if (s.EndsWith(" UTC", StringComparison.OrdinalIgnoreCase))
		{
			s = s[..^4];
		}

		// A time given without a zone is taken as UTC, and one with an offset is converted to UTC.
		return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
			   ? DateTime.SpecifyKind(t, DateTimeKind.Utc)
			   : null;
	}

	/// Whether a line could match, told from its raw text before it is parsed
	/// at all: a line that does not contain a value the request filters on as
	/// written contains it in no escaped form either.
	internal bool MayMatch(string rawLine)
	{
		// A GUID has only hex digits and hyphens, so it always appears in the line as written.
		if (Guid != null && rawLine.IndexOf(Guid, StringComparison.OrdinalIgnoreCase) < 0)
		{
			return false;
		}
		// Text or a session that contains a character JSON escapes may be written differently in
		// the line, so it cannot rule a line out here and is left to Matches.
		if (Text != null && !NeedsEscape(Text) && rawLine.IndexOf(Text, StringComparison.OrdinalIgnoreCase) < 0)
		{
			return false;
		}
		if (Session != null && !NeedsEscape(Session) && rawLine.IndexOf(Session, StringComparison.Ordinal) < 0)
		{
			return false;
		}
		return true;
	}

	private static bool NeedsEscape(string s) =>
		s.Any(c => c < ' ' || c == '"' || c == '\\' || c == '\u2028' || c == '\u2029');

	/// Whether an entry is one which was asked for.
	internal bool Matches(ChangeLogEntry e, string shownResult)
	{
		if (Guid != null && !string.Equals(e.Object?.Guid, Guid, StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		if (From != null && (e.Ts < From.Value))
		{
			return false;
		}
		if (To != null && (e.Ts > To.Value))
		{
			return false;
		}
		if (Actions != null && (e.Action == null || !Actions.Contains(e.Action)))
		{
			return false;
		}
		if (Results != null && !Results.Contains(shownResult))
		{
			return false;
		}
		if (Tools != null && (e.Tool == null || !Tools.Contains(e.Tool)))
		{
			return false;
		}
		// An entry with no channel is matched by the word "none".
		if (Channels != null && !Channels.Contains(string.IsNullOrEmpty(e.Channel) ? ChannelNone : e.Channel))
		{
			return false;
		}
		// Session ids compare case-sensitively, unlike every other filter.
		if (Session != null && !string.Equals(e.SessionId, Session, StringComparison.Ordinal))
		{
			return false;
		}
		return Text == null || TextMatches(e, Text);
	}

	/// A secret value is never matched against: that would make it findable,
	/// which is what masking it is for. The names of the directory object and
	/// of a principal in the log are.
	private static bool TextMatches(ChangeLogEntry e, string text)
	{
		bool Has(string s) => s != null && s.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
		if (Has(e.Object?.Name) || Has(e.Object?.Dn) || Has(e.Object?.NewDn) || Has(e.Object?.Sam) || Has(e.BindAs))
		{
			return true;
		}
		// where the entry is about the computer rather than about an object in
		// it, the computer is what the viewer searches for
		if (Has(e.Target?.Name) || Has(e.Target?.Path) || Has(e.Target?.NewPath) || Has(e.Target?.Id) || Has(e.Target?.Parent) || Has(e.RunAs) || Has(e.Server) || Has(e.McpTool))
		{
			return true;
		}
		// an attribute is matched by its name, and by its values only where
		// they are not secret
		return e.Changes.Any(c => Has(c.Attr) || !c.Secret && !ChangeLogPolicy.IsSecretAttribute(c.Attr) && (Has(c.Old) || Has(c.New)));
	}

	/// The columns the visible projection gives each entry, in this order.
	internal static readonly IReadOnlyList<string> Columns =
	[
		"Time", "Action", "Result", "Object", "ObjectDn", "ObjectGuid", "Attribute", "Old", "New",
		"BindAs", "Dc", "SessionId", "Code", "Error", "OpId", "Host", "Exe",
		"Secret", "Note", "Tool", "Channel", "McpTool",
		"Target", "TargetKind", "TargetPath", "TargetNewPath", "TargetId", "TargetParent",
		"RunAs", "RunAsKind", "RunAsSid",
		"Server", "BindKind", "SessionType",
		"Win32", "RequestId",
	];

	/// The directory's tools; every other tool names a computer.
	internal static readonly IReadOnlyCollection<string> AdTools = ["active-directory", "change-log"];

	/// <summary>
	/// How many leading columns of Columns describe a directory entry: Time through Note.
	/// </summary>
	internal const int AdColumnCount = 19;

	/// One entry as the visible projection's rows of strings: one per change,
	/// objects repeated, attribute values masked where they are secret.
	internal static List<List<string>> RowsOf(ChangeLogEntry e, string shownResult)
	{
		// An entry is about a directory object where it has a non-empty object or was written by
		// the first AD tool; otherwise its target fields describe a computer.
		var isAd = (e.Object is { IsEmpty: false }) || string.Equals(e.Tool, AdTools.First(), StringComparison.Ordinal);
		var name = isAd ? e.Object?.Name ?? string.Empty : string.Empty;
		// An object without a name is shown by the value of its DN's first RDN.
		if (isAd && name.Length == 0 && !string.IsNullOrEmpty(e.Object?.Dn))
		{
			name = AdDn.RdnValue(e.Object.Dn);
		}
		var objectDn = isAd ? e.Object?.Dn ?? string.Empty : string.Empty;
		var objectGuid = isAd ? e.Object?.Guid ?? string.Empty : string.Empty;
		// what an entry is about, in its own terms
		var target = isAd ? name : e.Target?.Name ?? string.Empty;
		var targetKind = isAd ? e.Object?.Class : e.Target?.Kind;
		targetKind ??= string.Empty;
		var targetPath = isAd ? e.Object?.Dn : e.Target?.Path;
		targetPath ??= string.Empty;
		var targetNewPath = isAd ? e.Object?.NewDn : e.Target?.NewPath;
		targetNewPath ??= string.Empty;
		var targetId = isAd ? e.Object?.Guid : e.Target?.Id;
		targetId ??= string.Empty;
		var targetParent = isAd ? null : e.Target?.Parent;
		targetParent ??= string.Empty;
		var note = e.Note ?? string.Empty;
		if (e.ChangesCut > 0)
		{
			// With ChangesCut 3 the note ends "3 more change(s) were not recorded: the entry was
			// too long."
			var warning = $"{e.ChangesCut} more change(s) were not recorded: the entry was too long.";
			note = note.Length > 0 ? note + " " + warning : warning;
		}

		// The cells must stay in the order of Columns; adding a column means adding it in both
		// places.
		List<string> Row(string attr, string oldValue, string newValue, bool secret) =>
		[
			ChangeLogPolicy.FormatTime(e.Ts),
			e.Action ?? string.Empty,
			shownResult,
			name,
			objectDn,
			objectGuid,
			attr,
			secret ? string.Empty : oldValue ?? string.Empty,
			secret ? string.Empty : newValue ?? string.Empty,
			e.BindAs ?? string.Empty,
			e.Dc ?? string.Empty,
			e.SessionId ?? string.Empty,
			e.Code ?? string.Empty,
			e.Error ?? string.Empty,
			e.OpId ?? string.Empty,
			e.Host ?? string.Empty,
			e.Exe ?? string.Empty,
			secret ? "true" : string.Empty,
			note,
			e.Tool ?? string.Empty,
			e.Channel ?? string.Empty,
			e.McpTool ?? string.Empty,
			target,
			targetKind,
			targetPath,
			targetNewPath,
			targetId,
			targetParent,
			e.RunAs ?? string.Empty,
			e.RunAsKind ?? string.Empty,
			e.RunAsSid ?? string.Empty,
			e.Server ?? string.Empty,
			e.BindKind ?? string.Empty,
			e.SessionType ?? string.Empty,
			e.Win32 ?? string.Empty,
			e.RequestId ?? string.Empty,
		];

		var rows = new List<List<string>>();
		foreach (var c in e.Changes)
		{
			var secret = c.Secret || ChangeLogPolicy.IsSecretAttribute(c.Attr);
			rows.Add(Row(c.Attr, c.Old, c.New, secret));
		}
		foreach (var f in e.Files)
		{
			rows.Add(Row("file", f.Name + " (" + f.Size.ToString(CultureInfo.InvariantCulture) + " bytes)", null, false));
		}
		// An entry with no changes and no files still gives one row, so it is never lost from the
		// table.
		if (rows.Count == 0)
		{
			rows.Add(Row(string.Empty, null, null, false));
		}
		return rows;
	}
}
