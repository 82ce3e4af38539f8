using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SYNEFEN.Remote.Lib.AgentTools;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// The schema field, the client-side ceilings and the pure parts of each answer's shaping:
    /// the editor refusal, the editor read, the tail reader, and the clipboard cap.
    /// </summary>
    internal static class ToolAnswerCaps
    {
        /// <summary>The schema field the consumer asks with.</summary>
        public const string ChunksParameter = "chunks";

        /// <summary>The most one tail read returns.</summary>
        public const int TailMaxReadBytes = 128 * 1024;

        /// <summary>
        /// A tail read with no cursor, or one past the end, starts this many bytes before the end
        /// of the file.
        /// </summary>
        public const long TailWindowBytes = 8 * 1024;   // also the cursor's resync window

        /// <summary>One clipboard field of comfortable size.</summary>
        public const int ClipboardMaxChars = 256 * 1024;

        public static string EditorTooLargeMessage(long bytes)
            => string.Format(CultureInfo.InvariantCulture,
                "This file is too large to open in the editor ({0} KB). Download it instead.", MessageBudget.Kb(bytes));

        /// <summary>
        /// The answer for a lines-and-pairs read: one reply when it fits the bucket, otherwise the
        /// lines split over frames that each stay below the frame limit and carry the pairs. A
        /// line that alone overflows the bucket refuses the read.
        /// </summary>
        public static List<AgentToolResultChunk> EditorRead(List<string> lines,
                                                            List<AgentToolPair> pairs, bool chunked)
        {
            var reply = new AgentToolResultChunk
            {
                ToolId = "file-read", Kind = AgentToolResultKind.PlainText,
                Lines = lines, Pairs = pairs, IsLast = true,
            };
            // Same ceiling as in CapClipboard: 900 KB less 512 bytes for one unchunked reply.
            int bucket = MessageBudget.HardLimitBytes - MessageBudget.RequestSlackBytes;
            if (!chunked)
            {
                int measured = MessageBudget.Measure(reply);
                return new List<AgentToolResultChunk>
                {
                    measured > bucket ? EditorRefused(measured) : reply,
                };
            }

            // A chunked frame stays under 48 KB less 512 bytes. The bare frame, with pairs but no
            // lines, is measured once and is counted in every frame.
            int top = MessageBudget.ChunkBudgetBytes - MessageBudget.RequestSlackBytes;
            // The frame's own measured size without any lines.
            int frame = MessageBudget.Measure(new AgentToolResultChunk
                { ToolId = "file-read", Kind = AgentToolResultKind.PlainText,
                  Pairs = pairs, IsLast = false });
            var chunks = new List<AgentToolResultChunk>();
            var current = new List<string>();
            long currentBytes = frame;
            void Flush(bool last)
            {
                chunks.Add(new AgentToolResultChunk
                {
                    ToolId = "file-read", Kind = AgentToolResultKind.PlainText,
                    Lines = current, Pairs = pairs, IsLast = last,
                });
                current = new List<string>();
                currentBytes = frame;
            }
            foreach (string line in lines)
            {
                int cost = MessageBudget.Measure(line ?? string.Empty);
                // Each line after the first also costs 1 byte as a separator. A full frame is sent
                // before the next line is added.
                if (current.Count > 0 && currentBytes + 1 + cost > top) Flush(false);
                // Only a line that cannot fit even in an empty frame under the larger bucket
                // refuses the whole read. A line over the frame limit but under the bucket is sent
                // alone.
                if (current.Count == 0 && frame + cost > bucket)
                    return new List<AgentToolResultChunk> { EditorRefused(MessageBudget.Measure(reply)) };
                currentBytes += cost + (current.Count > 0 ? 1 : 0);
                current.Add(line ?? string.Empty);
            }
            // The final frame is sent even when it is empty, so the reader always gets an IsLast
            // frame, including for an empty file.
            Flush(true);
            return chunks;
        }

        private static AgentToolResultChunk EditorRefused(long size)
            => new AgentToolResultChunk
            { ToolId = "file-read", Kind = AgentToolResultKind.PlainText,
              IsLast = true, Error = EditorTooLargeMessage(size) };

        /// <summary>
        /// A live tail read: the bytes from the cursor towards the current end of the file, decoded
        /// back to whole lines. No cursor or one ahead of the file lands eight KB back from the
        /// end; a file shorter than the cursor was truncated under the cursor, and the whole
        /// window comes back rather than an empty read. When more follows than one read takes,
        /// the read ends after the last line break inside it, so the next call's cursor is a line
        /// start.
        /// </summary>
        public static List<string> TailRead(Stream stream, long? cursor, out long nextCursor)
        {
            long length = stream.Length;
            // A cursor past the end means the file was truncated. Reading the last window, rather
            // than returning nothing, picks the file up again.
            long start = cursor is null || cursor.Value > length
                ? Math.Max(0, length - TailWindowBytes)
                : cursor.Value;
            if (start >= length)
            {
                nextCursor = length;
                return new List<string>();
            }

            // The cast to int is safe because the result is capped at 128 KB.
            int need = (int)Math.Min(length - start, TailMaxReadBytes);
            byte[] buffer = new byte[need];
            stream.Seek(start, SeekOrigin.Begin);
            int got = 0;
            while (got < need)
            {
                int read = stream.Read(buffer, got, need - got);
                // Read returning 0 before the buffer is full means the file shrank; only the bytes
                // actually read are used.
                if (read == 0) break;
                got += read;
            }

            int keep = got;
            // The cut to a line break happens only when more of the file follows; a read that
            // reaches the end keeps its last partial line.
            if (start + got < length && got > 0)
            {
                int lastBreak = Array.LastIndexOf(buffer, (byte)'\n', got - 1);
                // A read with no line break at all ends at the last whole UTF-8 character instead.
                keep = lastBreak >= 0 ? lastBreak + 1 : Utf8Boundary(buffer, got);
                // A buffer that is all continuation bytes gives 0, and then the whole read is kept
                // so the cursor still moves forward.
                if (keep == 0) keep = got;
            }

            var lines = Encoding.UTF8.GetString(buffer, 0, keep)
                                 .Replace("\r\n", "\n").Split('\n').ToList();
            // The trailing break leaves an empty final field; a real empty line mid-window stays.
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            // The cursor moves by the bytes decoded, not by the bytes read, so anything after the
            // cut is read again next time.
            nextCursor = start + keep;
            return lines;
        }

        /// <summary>
        /// The largest length cutting no UTF-8 sequence. A byte that cannot open a sequence is no
        /// cut spot either, leaving everything up to and including it usable.
        /// </summary>
        private static int Utf8Boundary(byte[] buffer, int count)
        {
            int start = count;
            const int maxContinuationBytes = 3;
            int continuations;
            // At most three continuation bytes are stepped back over, the most a UTF-8 sequence
            // can have.
            for (continuations = 0; start > 0 && continuations < maxContinuationBytes
                                    && (buffer[start - 1] & 0xC0) == 0x80; start--, continuations++) { }
            if (start == 0) return count;

            int need = (buffer[start - 1] & 0x80) == 0x00 ? 1
                     : (buffer[start - 1] & 0xE0) == 0xC0 ? 2
                     : (buffer[start - 1] & 0xF0) == 0xE0 ? 3
                     : (buffer[start - 1] & 0xF8) == 0xF0 ? 4 : 1;
            // Example: count 10 and a 3-byte lead at index 8 gives 10 − 8 = 2 < 3, so the result
            // is 8 and the partial character is dropped.
            return count - (start - 1) >= need ? count : start - 1;
        }

        /// <summary>
        /// The clipboard text capped both by characters and by the bucket's bytes. <c>notice</c>
        /// carries the sentence when anything was dropped.
        /// </summary>
        public static string CapClipboard(string text, out string notice)
        {
            notice = null;
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            // SafeCut's result is taken as a position that keeps paired characters whole when it
            // trims to the character cap.
            int cut = MessageBudget.SafeCut(text, Math.Min(text.Length, ClipboardMaxChars));
            string kept = cut < text.Length ? text.Substring(0, cut) : text;
            const int bucket = MessageBudget.HardLimitBytes - MessageBudget.RequestSlackBytes;
            // A text within the character cap can still exceed the byte bucket when its characters
            // encode to several bytes each.
            if (MessageBudget.Measure(kept) > bucket)
                kept = kept.Substring(0, MessageBudget.FitPrefix(kept, bucket));
            if (kept.Length < text.Length)
                notice = string.Format(CultureInfo.InvariantCulture,
                    "The clipboard on the remote machine holds {0:N0} characters; " +
                    "only the first {1:N0} were transferred.", text.Length, kept.Length);
            return kept;
        }
    }
}
