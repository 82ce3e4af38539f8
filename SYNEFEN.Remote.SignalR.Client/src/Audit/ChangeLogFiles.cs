using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SYNEFEN.Remote.SignalR.Client.Audit;

/// <summary>
/// The output rows of "verify": state, files, entries, and on trouble the first bad line.
/// </summary>
internal sealed class ChangeLogVerification
{
    internal const string StateOk = "ok"; internal const string StateBroken = "broken";
    internal const string StateEmpty = "empty"; internal const string StateUnavailable = "unavailable";
    public string State { get; set; }
    public int Files { get; set; }
    public long Entries { get; set; }
    public string BrokenFile { get; set; }
    public long BrokenSeq { get; set; }
    public string BrokenReason { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public string Reason { get; set; }
    /// <summary>Remember the FIRST bad line: once a state is set, later ones are ignored.</summary>
    internal void Break(string file, long seq, string why)
    {
        // A later Break or a state set before it (ok, empty, unavailable) leaves the first
        // recorded result in place.
        if (State != null) return;
        State = StateBroken; BrokenFile = file; BrokenSeq = seq; BrokenReason = why;
    }

    internal List<KeyValuePair<string, string>> ToPairs()
    {
        var invariant = CultureInfo.InvariantCulture;
        var pairs = new List<KeyValuePair<string, string>>
        {
            new("state", State ?? StateUnavailable),
            new("files", Files.ToString(invariant)),
            new("entries", Entries.ToString(invariant)),
        };
        // The broken rows appear only after Break, so a healthy result keeps its row set short.
        if (BrokenFile != null)
        {
            pairs.Add(new KeyValuePair<string, string>("firstBroken",
                BrokenFile + " #" + BrokenSeq.ToString(invariant)));
            pairs.Add(new KeyValuePair<string, string>("firstBrokenFile", BrokenFile));
            pairs.Add(new KeyValuePair<string, string>("firstBrokenSeq", BrokenSeq.ToString(invariant)));
            pairs.Add(new KeyValuePair<string, string>("firstBrokenReason", BrokenReason ?? string.Empty));
        }
        if (From != null) pairs.Add(new KeyValuePair<string, string>("from", ChangeLogPolicy.FormatTime(From.Value)));
        if (To != null) pairs.Add(new KeyValuePair<string, string>("to", ChangeLogPolicy.FormatTime(To.Value)));
        if (Reason != null) pairs.Add(new KeyValuePair<string, string>("reason", Reason));
        return pairs;
    }
}

/// <summary>One raw line of a file: the bytes exactly as on disk, and enough to prove where it was.</summary>
internal readonly struct RawLine
{
    public RawLine(byte[] bytes, long start, long end, bool terminated, string hash)
    {
        Bytes = bytes; Start = start; End = end; Terminated = terminated; Hash = hash;
    }
    /// <summary>Null for an oversized line: its content is never kept in memory.</summary>
    public byte[] Bytes { get; }
    /// <summary>Where the line starts on disk.</summary>
    public long Start { get; }
    /// <summary>Where it ends: the position of its newline, or the end of the read range.</summary>
    public long End { get; }
    /// <summary>False only for a final line that still lacks its newline.</summary>
    public bool Terminated { get; }
    /// <summary>SHA-256 of the line, for verify.</summary>
    public string Hash { get; }
}

internal static class ChangeLogFiles
{
    /// <summary>
    /// Backward, Forward and LineStart all read in blocks of this size; a line may span many
    /// blocks.
    /// </summary>
    internal const int BlockSize = 64 * 1024;
    /// <summary>
    /// Lines past this size are still located and hashed, but their bytes are dropped to bound
    /// memory.
    /// </summary>
    internal const int MaxLineBytes = 1 * 1024 * 1024;

    /// <summary>
    /// The files a folder holds, oldest first.
    /// </summary>
    internal static List<ChangeLogFileInfo> List(string folder, bool throwOnDenied = false)
    {
        if (!Directory.Exists(folder)) return new List<ChangeLogFileInfo>();
        var files = new List<(string Name, long Bytes)>();
        string[] paths;
        // Only names matching changes-*.jsonl count; other files in the folder are ignored.
        try { paths = Directory.GetFiles(folder, "changes-*.jsonl"); }
        catch (UnauthorizedAccessException) when (!throwOnDenied) { return new List<ChangeLogFileInfo>(); }
        foreach (var path in paths)
        {
            // A file that vanishes or fails between listing and sizing is skipped rather than
            // failing the whole list.
            try { files.Add((Path.GetFileName(path), new FileInfo(path).Length)); } catch (IOException) { }
        }
        return ChangeLogPolicy.Order(files);
    }

    internal static FileStream OpenRead(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.None);

    internal static FileStream TryOpenRead(string path)
    {
        try { return OpenRead(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    internal static string Decode(byte[] bytes) => Encoding.UTF8.GetString(bytes);

    /// <summary>
    /// Every line of a file from its last to its first. A line is yielded only once its terminating
    /// newline has been seen, so a final line that still lacks one is not yielded.
    /// A single line over <see cref="MaxLineBytes"/> is not built in memory: its Bytes are null.
    /// </summary>
    internal static IEnumerable<RawLine> Backward(Stream fs, long end)
    {
        var buf = new byte[BlockSize];
        // The position of the newline that ends the line being built; -1 until the first newline
        // from the end is seen, so trailing bytes after the last newline are never yielded.
        var barrier = -1L;
        var carry = Array.Empty<byte>();
        var oversized = false;
        long pos = end;
        while (pos > 0)
        {
            // Example: with end 150000, reads cover 84464..150000, then 18928..84464, then
            // 0..18928.
            int toRead = (int)Math.Min(BlockSize, pos);
            pos -= toRead;
            fs.Position = pos;
            // A short read means the file shrank under us; stop rather than yield a half-built
            // line.
            if (ReadFully(fs, buf, toRead) < toRead) yield break;
            int pieceEnd = toRead;
            for (int i = toRead - 1; i >= 0; i--)
            {
                if (buf[i] != 0x0A) continue;
                long at = pos + i;
                // The bytes after this newline, plus any carried from later blocks, form one whole
                // line ending at barrier.
                if (barrier >= 0) yield return Line(buf, i + 1, pieceEnd, carry, oversized, at + 1, barrier);
                barrier = at;
                carry = Array.Empty<byte>();
                oversized = false;
                pieceEnd = i;
            }
            // the part of a line that continues into the next block read
            if (barrier >= 0 && pieceEnd > 0 && !oversized)
            {
                // Once oversized, the rest of this line is skipped instead of growing carry.
                if (carry.Length + pieceEnd > MaxLineBytes) { oversized = true; carry = Array.Empty<byte>(); }
                else
                {
                    var next = new byte[pieceEnd + carry.Length];
                    Buffer.BlockCopy(buf, 0, next, 0, pieceEnd);
                    Buffer.BlockCopy(carry, 0, next, pieceEnd, carry.Length);
                    carry = next;
                }
            }
        }
        // The line before the first newline starts at offset 0.
        if (barrier >= 0)
            yield return oversized
                ? new RawLine(null, 0, barrier, true, null)
                : new RawLine(carry, 0, barrier, true, null);
    }

    private static RawLine Line(byte[] buf, int from, int to, byte[] carry, bool oversized, long start, long end)
    {
        int here = to - from;
        // The check covers the last piece too, since carry alone may be under the cap while the
        // joined line is over it.
        if (oversized || here + carry.Length > MaxLineBytes)
            return new RawLine(null, start, end, true, null);
        var bytes = new byte[here + carry.Length];
        Buffer.BlockCopy(buf, from, bytes, 0, here);
        Buffer.BlockCopy(carry, 0, bytes, here, carry.Length);
        return new RawLine(bytes, start, end, true, null);
    }

    /// <summary>
    /// Every line from <paramref name="start"/> to <paramref name="end"/>, oldest first and reading
    /// only forward. With <paramref name="withHash"/> the line's hash is carried along.
    /// A line longer than <see cref="MaxLineBytes"/> is not built: its Bytes are null, but it is still hashed.
    /// A final line that lacks its newline is yielded with Terminated false.
    /// </summary>
    internal static IEnumerable<RawLine> Forward(Stream fs, long start, long end, bool withHash)
    {
        var buf = new byte[BlockSize];
        fs.Position = start;
        long lineStart = start, read = start;
        var line = new MemoryStream();
        var oversized = false;
        // Hashing covers every byte of the line, oversized or not, so verify can still check a
        // line it could not keep.
        var hash = withHash ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
        try
        {
            while (read < end)
            {
                int toRead = (int)Math.Min(BlockSize, end - read);
                int got = fs.Read(buf, 0, toRead);
                // A file cut short between sizing and reading ends the walk early instead of
                // looping.
                if (got <= 0) break;
                int copied = 0;
                for (int i = 0; i < got; i++)
                {
                    if (buf[i] != 0x0A) continue;
                    Add(copied, i - copied, buf, ref line, hash, ref oversized);
                    // End is the offset of the newline itself; the next line starts one byte after
                    // it.
                    yield return new RawLine(oversized ? null : line.ToArray(),
                        lineStart, read + i, true, hash != null ? ChangeLogPolicy.Hex(hash.GetHashAndReset()) : null);
                    line.SetLength(0);
                    oversized = false;
                    lineStart = read + i + 1;
                    copied = i + 1;
                }
                Add(copied, got - copied, buf, ref line, hash, ref oversized);
                read += got;
            }
            // Bytes after the last newline form an unterminated line, reported with Terminated
            // false.
            if (read > lineStart)
                yield return new RawLine(oversized ? null : line.ToArray(), lineStart, read, false,
                    hash != null ? ChangeLogPolicy.Hex(hash.GetHashAndReset()) : null);
        }
        finally
        {
            hash?.Dispose();
        }
    }

    /// <summary>Builds a line only up to <see cref="MaxLineBytes"/>.</summary>
    private static void Add(int from, int count, byte[] buf, ref MemoryStream line, IncrementalHash hash,
        ref bool oversized)
    {
        if (count <= 0) return;
        // The hash is fed before the size check so an oversized line's hash is still complete.
        hash?.AppendData(buf, from, count);
        if (oversized) return;
        if (line.Length + count > MaxLineBytes)
        {
            oversized = true;
            // The partial content is released at once; only the hash keeps following the line.
            line.SetLength(0);
            return;
        }
        line.Write(buf, from, count);
    }

    private static int ReadFully(Stream fs, byte[] buf, int count)
    {
        int got = 0;
        while (got < count)
        {
            int n = fs.Read(buf, got, count - got);
            if (n <= 0) break;
            got += n;
        }
        return got;
    }

    /// <summary>
    /// The last line of a file: the hash the next one must chain on, the last seq, and whether the
    /// file ends with a newline.
    /// </summary>
    internal static ChangeLogTail ReadTail(string path)
    {
        using var fs = OpenRead(path);
        long length = fs.Length;
        if (length == 0) return ChangeLogTail.Empty;

        // A final newline is excluded so the last line is the one before it, not an empty one.
        fs.Position = length - 1;
        bool withNewline = fs.ReadByte() == 0x0A;
        long end = withNewline ? length - 1 : length;
        long start = LineStart(fs, end);

        var hash = string.Empty;
        byte[] lastLine = null;
        // Only the first line is needed: start..end holds exactly the last line.
        foreach (var line in Forward(fs, start, end, true))
        {
            hash = line.Hash ?? string.Empty;
            lastLine = line.Bytes;
            break;
        }
        // An empty last line (a file ending in two newlines, or just one) still gets the hash of
        // zero bytes so the chain can continue.
        if (end == start) hash = ChangeLogPolicy.HashLine(Array.Empty<byte>());

        var entry = lastLine != null ? ChangeLogPolicy.Parse(Decode(lastLine)) : null;
        // A seq of 0 or a line that does not parse falls back to counting back from the last
        // numbered line.
        long seq = entry != null && entry.Seq > 0 ? entry.Seq : RecoverSeq(fs, start);
        return new ChangeLogTail(hash, seq, withNewline, length);
    }

    /// <summary>Where the line ending at <paramref name="lineEnd"/> starts (0 at the top of the file).</summary>
    private static long LineStart(Stream fs, long lineEnd)
    {
        var buf = new byte[BlockSize];
        long pos = lineEnd;
        while (pos > 0)
        {
            int toRead = (int)Math.Min(BlockSize, pos);
            pos -= toRead;
            fs.Position = pos;
            int got = ReadFully(fs, buf, toRead);
            for (int i = got - 1; i >= 0; i--)
            {
                // Returns the byte after the newline; with no newline the line starts at 0.
                if (buf[i] == 0x0A) return pos + i + 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// When the last line holds no seq, numbering continues after the last line that does carry one,
    /// counting the lines since.
    /// </summary>
    private static long RecoverSeq(Stream fs, long start)
    {
        // Starts at 1 because the last line itself is one past the line that holds a seq.
        long distance = 1;
        foreach (var line in Backward(fs, start))
        {
            var entry = line.Bytes != null ? ChangeLogPolicy.Parse(Decode(line.Bytes)) : null;
            if (entry != null && entry.Seq > 0) return entry.Seq + distance;
            distance++;
        }
        // With no numbered line at all, the seq is the count of lines walked plus one.
        return distance;
    }

    /// <summary>
    /// The one reason an append could not reach the folder, in words the operator can act on.
    /// </summary>
    internal static string Describe(IOException ex, string what)
    {
        // The low 16 bits of the HResult carry the Win32 error code.
        int code = ex.HResult & 0xFFFF;
        return code switch
        {
            39 or 112 => "the disk holding the change log is full",
            32 or 33 => what + ": the file is in use by another program",
            80 or 183 => "the change log folder cannot be created: a file of the same name is in the way",
            5 => "access to the change log folder was denied",
            2 or 3 => what + ": the folder or the file does not exist",
            _ => what + " (Windows error " + code.ToString(CultureInfo.InvariantCulture) + ")",
        };
    }
}

/// <summary>Where the end of a file is: what the next line must chain on.</summary>
internal sealed class ChangeLogTail
{
    public ChangeLogTail(string lastHash, long lastSeq, bool endsWithNewline, long length)
    {
        LastHash = lastHash; LastSeq = lastSeq; EndsWithNewline = endsWithNewline; Length = length;
    }
    public string LastHash { get; }
    public long LastSeq { get; }
    public bool EndsWithNewline { get; }
    public long Length { get; }
    /// <summary>
    /// Empty means zero bytes on disk, not zero entries.
    /// </summary>
    public bool IsEmpty => Length == 0;
    /// <summary>
    /// A null hash and seq 0 mark a file that has nothing to chain on yet.
    /// </summary>
    internal static readonly ChangeLogTail Empty = new ChangeLogTail(null, 0, true, 0);
}
