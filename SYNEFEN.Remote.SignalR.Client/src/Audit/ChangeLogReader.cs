using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SYNEFEN.Remote.SignalR.Client.Audit;

/// Reads the change log files, newest first, and checks their chain.
///
/// A file that cannot be opened is skipped, and so is a line that fails to
/// parse.
internal static class ChangeLogReader
{
	/// How many results may be remembered before no more are added: a
	/// boundary for memory, not a size a log is expected to reach.
	private const int SeenResultsCap = 20_000;

	/// How many lines past a begin record are searched for its result before
	/// the result is stated unknown.
	private const int LookAheadLines = 2_000;

	/// How much the forward search may read on the way: a line can be
	/// arbitrarily long, so the line count is not a bound on memory by itself.
	private const long LookAheadBytes = 4L << 20;

	/// Headroom around a filter's bounds: files and entries this close to a
	/// bound are still looked at.
	private static readonly TimeSpan FromSlack = TimeSpan.FromMinutes(15);

	/// What a reading failure tells the viewer.
	internal static string ReadFailure(Exception ex) =>
		ex is IOException io
			? "The change log on this machine could not be read: " + ChangeLogFiles.Describe(io, "a file could not be read") + "."
			: "The change log on this machine could not be read: access to its folder was denied.";

	/// One page of the log, newest first.
	internal static ChangeLogPage Read(string folder, ChangeLogQuery q)
	{
		var page = new ChangeLogPage();
		var all = ChangeLogFiles.List(folder, true);
		if (all.Count == 0)
		{
			return page;
		}

		// Where the first file read is and how far into it; a newer file is
		// never read once a cursor has been followed into an older one.
		var start = all.Count - 1;
		long? offset = null;
		if (q.Cursor is { } cur)
		{
			var found = all.FindIndex(f => string.Equals(f.Name, cur.File, StringComparison.OrdinalIgnoreCase));
			if (found >= 0)
			{
				start = found;
				offset = cur.Offset;
			}
			else
			{
				// The file is gone: continue from the newest file older
				// than it.
				ChangeLogPolicy.TryParseFileName(cur.File, out var month, out var part);
				// A file with an earlier month, or the same month and a lower part, is older; the
				// newest of those is where reading goes on.
				start = all.FindLastIndex(f => string.CompareOrdinal(f.Month, month) < 0 ||
											   (f.Month == month && f.Part < part));
				if (start < 0)
				{
					return page;
				}
			}
		}

		// The bound is moved back by 15 minutes, so an entry only a little out of order near the
		// bound is still looked at.
		DateTime? from = q.From == null ? null : q.From.Value - FromSlack;
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var picked = new List<(ChangeLogEntry E, string Shown, string File, long Start)>();
		var cut = false;
		var done = false;
		for (var i = start; i >= 0 && !done; i--)
		{
			var f = all[i];
			// A file whose month begins after the upper bound, plus the slack, holds nothing early
			// enough and is skipped unopened.
			if (q.To != null && MonthStart(f.Month) > q.To.Value + FromSlack)
			{
				continue;
			}
			var stream = ChangeLogFiles.TryOpenRead(Path.Combine(folder, f.Name));
			if (stream == null)
			{
				continue;
			}
			using (stream)
			{
				var bound = i == start && offset != null ? Math.Min(offset.Value, stream.Length) : stream.Length;
				foreach (var raw in ChangeLogFiles.Backward(stream, bound))
				{
					if (raw.Bytes == null)
					{
						continue;
					}
					// A line the filters exclude is recognised from its raw
					// text and not parsed.
					var text = ChangeLogFiles.Decode(raw.Bytes);
					if (!q.MayMatch(text))
					{
						continue;
					}
					var e = ChangeLogPolicy.Parse(text);
					if (e == null)
					{
						// a line that does not parse is skipped
						continue;
					}
					// A line with no time does not end the scan.
					if (from != null && e.Ts != DateTime.MinValue && e.Ts < from.Value)
					{
						// everything further back is older still
						done = true;
						break;
					}

					string shown;
					if (e.Phase == "begin")
					{
						// Reading backwards, a result is met before its begin line. A begin line
						// that has a result is hidden and its result shown instead, whether the
						// result is remembered in seen or found by a forward search.
						if (e.OpId != null && (seen.Remove(e.OpId) || HasResultAfter(folder, all, i, raw.End + 1, e.OpId)))
						{
							continue;
						}
						// No result where one was expected: the operation
						// never recorded how it ended.
						shown = "unknown";
					}
					else
					{
						// Once the cap is reached ids are no longer remembered, and later begin
						// lines fall back to the forward search.
						if (e.OpId != null && seen.Count < SeenResultsCap)
						{
							seen.Add(e.OpId);
						}
						shown = ChangeLogPolicy.ShownResult(e);
					}

					if (!q.Matches(e, shown))
					{
						continue;
					}
					// Stops at one more match than the limit, so a cursor is given only when
					// something really lies beyond the page.
					if (picked.Count >= q.Limit)
					{
						cut = true;
						done = true;
						break;
					}
					picked.Add((e, shown, f.Name, raw.Start));
				}
			}
		}

		foreach (var (e, shown, _, _) in picked)
		{
			page.Entries.Add(e);
			page.Rows.AddRange(ChangeLogQuery.RowsOf(e, shown));
		}
		if (cut && picked.Count > 0)
		{
			var last = picked[^1];
			// The cursor is the start of the last entry shown, and the next page reads only bytes
			// before it.
			page.Cursor = new ChangeLogCursor(last.File, last.Start).Encode();
		}
		return page;
	}

	/// Whether a complete result line for one operation follows an entry in
	/// the log, searched forwards within bounded limits.
	private static bool HasResultAfter(string folder, List<ChangeLogFileInfo> files, int index, long offset, string opId)
	{
		var needle = "\"opId\":\"" + opId + "\"";
		var scanned = 0;
		long bytes = 0;
		for (var i = index; i < files.Count; i++)
		{
			var stream = ChangeLogFiles.TryOpenRead(Path.Combine(folder, files[i].Name));
			if (stream == null)
			{
				continue;
			}
			using (stream)
			{
				foreach (var raw in ChangeLogFiles.Forward(stream, i == index ? offset : 0, stream.Length, false))
				{
					// Past either bound the result is taken as missing, and the entry is shown as
					// "unknown".
					if (++scanned > LookAheadLines)
					{
						return false;
					}
					bytes += raw.End - raw.Start + 1;
					if (bytes > LookAheadBytes)
					{
						return false;
					}
					// A partial line may still be being written and cannot count as a result.
					if (raw.Bytes == null || !raw.Terminated)
					{
						continue;
					}
					var text = ChangeLogFiles.Decode(raw.Bytes);
					// A cheap text check comes first so that only likely lines are parsed.
					if (text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0 ||
						text.IndexOf("\"phase\":\"result\"", StringComparison.Ordinal) < 0)
					{
						continue;
					}
					var e = ChangeLogPolicy.Parse(text);
					if (e is { Phase: "result" } &&
						string.Equals(e.OpId, opId, StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
			}
		}
		return false;
	}

	private static DateTime MonthStart(string month) =>
		new(int.Parse(month[..4], CultureInfo.InvariantCulture),
			int.Parse(month[4..6], CultureInfo.InvariantCulture), 1, 0, 0, 0, DateTimeKind.Utc);

	/// Whether the recorded chain is intact, checked forwards from the first
	/// line to the end of the last. Nothing here ever writes to the files.
	internal static ChangeLogVerification Verify(string folder)
	{
		var result = new ChangeLogVerification();
		List<ChangeLogFileInfo> files;
		try { files = ChangeLogFiles.List(folder, true); }
		catch (UnauthorizedAccessException)
		{
			result.State = "unavailable";
			result.Reason = "access to the change log folder was denied";
			return result;
		}
		catch (IOException fail)
		{
			result.State = "unavailable";
			result.Reason = ChangeLogFiles.Describe(fail, "the change log folder could not be read");
			return result;
		}
		result.Files = files.Count;

		string expect = null;
		var first = true;
		for (var i = 0; i < files.Count; i++)
		{
			var f = files[i];
			var running = i == files.Count - 1;
			var stream = ChangeLogFiles.TryOpenRead(Path.Combine(folder, f.Name));
			if (stream == null) { result.Break(f.Name, 1, "the file could not be opened"); continue; }
			using (stream)
			{
				// Sequence numbers start at 1 in every file.
				long number = 1;
				foreach (var raw in ChangeLogFiles.Forward(stream, 0, stream.Length, true))
				{
					// A partial line at the end of the running file is one
					// still being written and is not an entry yet.
					if (!raw.Terminated && running) { break; }
					result.Entries++;
					var e = raw.Bytes != null ? ChangeLogPolicy.Parse(ChangeLogFiles.Decode(raw.Bytes)) : null;
					if (e == null) { result.Break(f.Name, number, raw.Terminated ? "the line cannot be read" : "the line is incomplete"); }
					else if (e.Seq != number) { result.Break(f.Name, e.Seq, "expected #" + number.ToString(CultureInfo.InvariantCulture) + " here"); }
					else if (!first && !string.Equals(e.Prev, expect, StringComparison.OrdinalIgnoreCase)) { result.Break(f.Name, e.Seq, "the chain breaks here: this line or the one before it was changed"); }
					if (e?.Ts is { } ts && ts != DateTime.MinValue)
					{
						result.From ??= ts;
						result.To = ts;
					}
					// The next line's Prev is checked against this line's hash even where this
					// line broke, so one edit is reported once and not at every line after it.
					expect = raw.Hash;
					first = false;
					// Numbering follows the line's own Seq where it has one, so a single gap is
					// reported once and the lines after it are not all reported.
					number = (e?.Seq > 0 ? e.Seq : number) + 1;
				}
			}
		}
		// A State already set by a break is kept.
		result.State ??= result.Entries == 0 ? "empty" : "ok";
		return result;
	}
}

/// One page of the log: the entries a reply is rendered from, already in
/// the projection, and how to continue where it stopped.
internal sealed class ChangeLogPage
{
	public List<ChangeLogEntry> Entries { get; } = [];

	public List<List<string>> Rows { get; } = [];

	public string Cursor { get; set; }
}
