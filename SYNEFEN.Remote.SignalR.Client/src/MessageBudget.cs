using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using SYNEFEN.Remote.Lib.AgentTools;

namespace SYNEFEN.Remote.SignalR.Client;

/// <summary>The size budget for one agent hub message.</summary>
/// <remarks>
/// SignalR rejects any single message above its receive-size cap without telling
/// the caller: the frame is discarded and no response comes back.
///
/// <para>The rule: <b>no message of ours is too large</b> - tables split, rows cut
/// from the right with a clear "truncated" marker, and anything still over the limit
/// is replaced outright by a refusal rather than handed to a framework that would
/// drop it silently. Sizes are measured on the serialized form.</para>
/// </remarks>
internal static class MessageBudget
{
    /// <summary>Up to this much goes to one chunk's payload - well inside
    /// <see cref="HardLimitBytes"/>.</summary>
    public const int ChunkBudgetBytes = 48 * 1024;

    /// <summary>The most one hub message may measure before it is refused.</summary>
    public const int HardLimitBytes = 900 * 1024;

    /// <summary>Budget for one piece of a table built by a tool.</summary>
    public const int ToolTableBudgetBytes = 24 * 1024;

    /// <summary>Fixed slack: JSON quoting, enums, field names, header, terminator.</summary>
    public const int RequestSlackBytes = 512;

    /// <summary>
    /// Sizes are measured with the options the JSON hub protocol itself uses, so what is measured
    /// matches what is sent.
    /// </summary>
    private static readonly JsonSerializerOptions WireOptions =
        new JsonHubProtocolOptions().PayloadSerializerOptions;

    /// <summary>Serialized size of one value, as it will travel.</summary>
    public static int Measure(object value) =>
        value == null ? 4 : JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), WireOptions).Length;

    // --- outcomes ------------------------------------------------------

    /// <summary>What fitting a list of chunks actually did - so callers can log it
    /// instead of letting it pass in silence.</summary>
    internal sealed class FitReport
    {
        public int ChunksIn;
        public int MessagesOut;
        public int TablesSplit;
        public int RowsCut;
        public int Refused;
        public int LargestBytes;

        /// <summary>Something was split, cut or refused: the input did not pass through untouched.</summary>
        public bool Changed => MessagesOut != ChunksIn || RowsCut > 0 || Refused > 0;
    }

    /// <summary>
    /// The kilobytes a size is reported in: measured bytes divided by 1024,
    /// rounded up, so a refusal never understates the message it refused.
    /// </summary>
    public static long Kb(long bytes) => (bytes + 1023) / 1024;

    /// <summary>The text a refused answer says in its place.</summary>
    public static string TooLargeMessage(long bytes) =>
        string.Format(CultureInfo.InvariantCulture, "The answer is too large to send ({0} KB).", Kb(bytes));

    // --- chunk level: the hub's front door -----------------------------

    /// <summary>
    /// Make every chunk of one answer fit the message budget: tables split, rows cut,
    /// anything still over the limit replaced by a refusal.
    /// </summary>
    public static List<AgentToolResultChunk> Fit(IEnumerable<AgentToolResultChunk> chunks, FitReport report = null)
    {
        var messages = new List<AgentToolResultChunk>();
        foreach (var chunk in chunks)
        {
            if (report != null)
            {
                report.ChunksIn++;
            }

            var size = Measure(chunk);
            if (size <= ChunkBudgetBytes)
            {
                Add(messages, chunk, size, report);
                continue;
            }

            // A chunk over the chunk budget that is not a table with rows cannot be split. It
            // passes unchanged if it stays under the hard limit and is refused if it does not.
            if (chunk.Kind == AgentToolResultKind.Table && chunk.Rows != null && chunk.Rows.Count > 0)
            {
                if (report != null)
                {
                    report.TablesSplit++;
                }

                // No row count limit applies here, only the byte budget. A piece can still exceed
                // the hard limit when cutting could not shrink a row enough, so each piece is
                // measured again.
                foreach (var piece in SplitTableChunk(chunk, ChunkBudgetBytes, int.MaxValue, true, report))
                {
                    var pieceSize = Measure(piece);
                    if (pieceSize > HardLimitBytes)
                    {
                        // A size of -1 tells Add to measure the replacement, since the refusal is
                        // much smaller than the piece it replaces.
                        Add(messages, Refused(piece, pieceSize), -1, report);
                        if (report != null)
                        {
                            report.Refused++;
                        }
                    }
                    else
                    {
                        Add(messages, piece, pieceSize, report);
                    }
                }

                continue;
            }

            if (size > HardLimitBytes)
            {
                Add(messages, Refused(chunk, size), -1, report);
                if (report != null)
                {
                    report.Refused++;
                }
            }
            else
            {
                Add(messages, chunk, size, report);
            }
        }

        return messages;
    }

    private static void Add(List<AgentToolResultChunk> messages, AgentToolResultChunk chunk, int size, FitReport report)
    {
        messages.Add(chunk);
        if (report != null)
        {
            report.MessagesOut++;
            // A negative size means it was not measured yet.
            if (size < 0)
            {
                size = Measure(chunk);
            }

            if (size > report.LargestBytes)
            {
                report.LargestBytes = size;
            }
        }
    }

    /// <summary>
    /// A message that is no answer at all: an Error chunk in
    /// <paramref name="chunk"/>'s place - so the reply still arrives - stating how
    /// big the refused message was.
    /// </summary>
    public static AgentToolResultChunk Refused(AgentToolResultChunk chunk, long size) =>
        new AgentToolResultChunk
        {
            ToolId = chunk.ToolId,
            RequestId = chunk.RequestId,
            Kind = AgentToolResultKind.Error,
            IsLast = chunk.IsLast,
            Error = TooLargeMessage(size)
        };

    // --- table level ---------------------------------------------------

    /// <summary>
    /// Split one rectangular table into pieces each measuring at most
    /// <paramref name="budgetBytes"/> serialised, at most <paramref name="maxRows"/>
    /// rows. Whole rows only, with columns repeated on every piece. Tables without
    /// rows come back whole.
    /// </summary>
    public static List<AgentToolResultChunk> SplitTable(string toolId, List<string> columns, List<List<string>> rows, int budgetBytes, int maxRows)
    {
        var whole = new AgentToolResultChunk
        {
            ToolId = toolId,
            Kind = AgentToolResultKind.Table,
            Columns = columns,
            Rows = rows,
            IsLast = true
        };

        // With no rows there is nothing to split, so the table is returned whole with IsLast set.
        if (rows.Count == 0)
        {
            return new List<AgentToolResultChunk> { whole };
        }

        // Rows are never cut on this path, so a single row larger than the budget keeps its own
        // oversized piece.
        return SplitTableChunk(whole, budgetBytes, maxRows, false, null);
    }

    /// <summary>One message's share of an answer: the columns are resent on every
    /// piece, the pairs, lines and error text go only to the first piece. The cursor
    /// goes only to a <paramref name="last"/> piece or one being sized.</summary>
    private static AgentToolResultChunk Piece(AgentToolResultChunk of, bool first, bool last, List<List<string>> rows, bool cursorForSize) =>
        new AgentToolResultChunk
        {
            ToolId = of.ToolId,
            RequestId = of.RequestId,
            Kind = of.Kind,
            Columns = of.Columns,
            Rows = rows,
            Pairs = first ? of.Pairs : new List<AgentToolPair>(),
            Lines = first ? of.Lines : new List<string>(),
            Error = first ? of.Error : null,
            Cursor = last || cursorForSize ? of.Cursor : null,
            IsLast = last && of.IsLast
        };

    /// <summary>Split one TABLE-shaped chunk (toolId, requestId, columns, rows,
    /// cursor carried from the original). <paramref name="cutOversizedRows"/> decides
    /// whether a row that cannot fit even alone is cut; a row is never cut when the
    /// caller did not ask for it.</summary>
    private static List<AgentToolResultChunk> SplitTableChunk(AgentToolResultChunk chunk, int budgetBytes, int maxRows, bool cutOversizedRows, FitReport report)
    {
        // Every piece is sized with the cursor included, even though only the last piece carries
        // it. This way any piece can become the last one without going over budget.
        var frameFirst = Measure(Piece(chunk, true, false, new List<List<string>>(), true));
        var frameOther = Measure(Piece(chunk, false, false, new List<List<string>>(), true));
        var pieces = new List<AgentToolResultChunk>();
        var current = new List<List<string>>();
        // The first piece also carries the pairs, lines and error text, so it starts from a larger
        // frame. After each flush the count restarts from frameOther.
        var currentBytes = (long)frameFirst;
        foreach (var rawRow in chunk.Rows)
        {
            // A null row is sent as an empty row.
            var row = rawRow ?? new List<string>();
            var rowBytes = Measure(row);
            // The extra 1 is the comma between rows in the JSON array. A piece is flushed only
            // when it already holds a row, so every piece gets at least one row and the loop
            // always moves forward.
            if (current.Count > 0 &&
                (current.Count >= maxRows || currentBytes + 1 + rowBytes > budgetBytes))
            {
                Flush(false);
            }

            // This runs only on an empty piece, so it catches a row that is too big even on its
            // own. Without cutting enabled, such a row stays whole in its own piece and can exceed
            // budgetBytes.
            if (current.Count == 0 && currentBytes + rowBytes > budgetBytes && cutOversizedRows)
            {
                // A single row too big for an empty piece: cut the row, loudly,
                // with a marker in every cut cell.
                row = CutRow(row, (int)(budgetBytes - currentBytes), out rowBytes);
                if (report != null)
                {
                    report.RowsCut++;
                }
            }

            // A comma is counted only when the row follows another row.
            currentBytes += rowBytes + (current.Count > 0 ? 1 : 0);
            current.Add(row);
        }

        Flush(true);
        return pieces;

        void Flush(bool last)
        {
            // Only the first piece in the list receives the pairs, lines and error text.
            pieces.Add(Piece(chunk, pieces.Count == 0, last, current, false));
            current = new List<List<string>>();
            currentBytes = frameOther;
        }
    }

    // --- row level -----------------------------------------------------

    /// <summary>
    /// Cut the biggest cells from the right, one cell at a time, until the row
    /// measures at most <paramref name="availableBytes"/>: biggest first, so the
    /// fewest cells carry the marker.
    /// </summary>
    public static List<string> CutRow(List<string> row, int availableBytes, out int rowBytes)
    {
        // An absent cell becomes an empty one.
        var cells = row.Select(c => c ?? string.Empty).ToList();
        var currentLength = cells.Select(c => c.Length).ToArray();
        var originalCells = cells.ToArray();
        rowBytes = Measure(cells);

        // A budget below the row's irreducible core ends the loop rather than
        // spinning: the caller refuses what still does not fit.
        const int MaxRounds = 64;
        // Each round cuts one cell and then measures the whole row again. MaxRounds puts a limit
        // on the work done for very wide rows.
        for (var round = 0; rowBytes > availableBytes && round < MaxRounds; round++)
        {
            var biggest = -1;
            var biggestBytes = -1;
            for (var i = 0; i < cells.Count; i++)
            {
                // Cells already cut to nothing have no more to give. A cell that was cut but is
                // not empty can be cut again, always starting from its original text.
                if (currentLength[i] == 0)
                {
                    continue;
                }

                var bytes = Measure(cells[i]);
                if (bytes > biggestBytes)
                {
                    biggest = i;
                    biggestBytes = bytes;
                }
            }

            // Every cell is already empty, so the row cannot shrink any further.
            if (biggest < 0)
            {
                break;
            }

            // The marker reports the cell's original length, not its length after earlier cuts.
            var marker = TruncatedSuffix(originalCells[biggest].Length);
            // Measure counts the two quotes of a JSON string. The cell's own quotes already
            // account for them, so they are subtracted here.
            var markerJson = Measure(marker) - 2; // the marker's own JSON string markup is fixed cost
            long over = rowBytes - availableBytes;
            // This is how many content bytes the cell can keep. For example, a cell measuring 1002
            // with the row 300 over and a 30-byte marker leaves 1000 - 300 - 30 = 670.
            var wantedBytes = biggestBytes - 2 - over - markerJson;
            var cellLength = currentLength[biggest];
            int keep;
            if (wantedBytes <= 0)
            {
                keep = 0;
            }
            else
            {
                // The prefix's JSON markup counts against what it buys - the same
                // 2-byte allowance as above.
                var prefixBytes = Math.Max(1, Measure(originalCells[biggest].Substring(0, cellLength)) - 2);
                // This turns the byte target into a character count, assuming bytes are spread
                // evenly across the prefix. For example, 1000 chars measuring 2000 bytes with 670
                // wanted gives 335. The cap of cellLength - 1 makes every round strictly shorter.
                keep = (int)Math.Min(cellLength - 1, cellLength * wantedBytes / prefixBytes);
                keep = Math.Max(keep, 0);
            }

            // The cut may move back one character, so the estimate ends up slightly under the
            // target, never over it.
            keep = SafeCut(originalCells[biggest], keep);
            currentLength[biggest] = keep;
            cells[biggest] = originalCells[biggest].Substring(0, keep) + marker;
            rowBytes = Measure(cells);
        }

        return cells;
    }

    /// <summary>The text that replaces what was cut, with the original size in chars.</summary>
    public static string TruncatedSuffix(int originalChars) =>
        string.Format(CultureInfo.InvariantCulture, " ... [truncated: {0} chars]", originalChars);

    /// <summary>A cut must never separate a surrogate pair: back off so the first
    /// <paramref name="keep"/> characters end cleanly.</summary>
    public static int SafeCut(string text, int keep) =>
        keep <= 0 ? 0 :
        keep >= text.Length ? text.Length :
        char.IsHighSurrogate(text[keep - 1]) ? keep - 1 : keep;

    /// <summary>The longest prefix of <paramref name="text"/> measuring at most
    /// <paramref name="maxBytes"/> as a serialised string: a binary search over
    /// prefix lengths, then backed off any split surrogate pair.</summary>
    public static int FitPrefix(string text, int maxBytes)
    {
        // Text that fits as it is does not need a search.
        if (Measure(text) <= maxBytes)
        {
            return text.Length;
        }

        int low = 0, high = text.Length;
        while (low < high)
        {
            // Rounding the middle up lets low = mid always make progress and prevents an endless
            // loop when high = low + 1.
            var mid = low + (high - low + 1) / 2;
            if (Measure(text.Substring(0, SafeCut(text, mid))) <= maxBytes)
            {
                low = mid;
            }
            else
            {
                high = mid - 1;
            }
        }

        // The search works on raw lengths, so the final length is backed off any surrogate pair it
        // would split.
        return SafeCut(text, low);
    }
}
