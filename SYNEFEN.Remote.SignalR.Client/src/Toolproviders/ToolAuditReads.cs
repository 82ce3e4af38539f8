using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using SYNEFEN.Remote.SignalR.Client.Audit;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Cheap, bounded reads of a filesystem entry for the client's own audit facts: whether the
    /// path exists, whether it is a folder, and, for a file, its size and SHA-256. The hash is
    /// read in full; files over the size cap are recorded without it, and a hash that does not
    /// finish inside the time cap is noted the same way instead of being guessed at.
    /// </summary>
    internal static class ToolAuditReads
    {
        /// <summary>
        /// The text must match the default hashCap of 8 MiB; changing one means changing the other.
        /// </summary>
        internal const string NotHashedNote = "not hashed: larger than 8 MiB";
        internal const string HashTooSlowNote = "not hashed: took longer than 1 s";

        /// <summary>The path's current state: exists, is-folder, and for a file size and SHA-256.
        /// A folder reports its counted items; a path that does not exist reports only that.</summary>
        internal static PathState Read(string path, long hashCap = ChangeLogPolicy.HashCapBytes, int walkEntries = ChangeLogPolicy.FolderWalkEntries,
                                       TimeSpan? walkTime = default, TimeSpan? hashTime = default)
        {
            var state = new PathState();
            // A blank path gives a state that does not exist, with no facts filled in.
            if (string.IsNullOrWhiteSpace(path)) return state;

            // A folder is checked before a file and reports item counts only, never a size or
            // hash.
            if (Directory.Exists(path))
            {
                state.Exists = true;
                state.IsFolder = true;
                (int files, int folders, long bytes, bool complete, int counted)
                    = CountFolder(path, walkEntries, walkTime ?? ChangeLogPolicy.FolderWalkTime);
                state.Items = Items(files, folders, bytes);
                if (!complete)
                    state.Note = "counted the first " + counted.ToString(CultureInfo.InvariantCulture)
                               + " entries";
                return state;
            }
            if (File.Exists(path))
            {
                state.Exists = true;
                long size = new FileInfo(path).Length;
                state.Size = size;
                if (size > hashCap)
                {
                    state.Note = NotHashedNote;
                    return state;
                }
                // The whole file is hashed; a file that will not finish inside the time cap is
                // recorded as not hashed, never as a partial number.
                state.Sha256 = Sha256OfFile(path, hashTime ?? ChangeLogPolicy.HashTime);
                if (state.Sha256 == null) state.Note = HashTooSlowNote;
            }
            return state;
        }

        /// <summary>"N files, N folders, N bytes", as exact invariant figures.</summary>
        internal static string Items(int files, int folders, long bytes)
            => files.ToString(CultureInfo.InvariantCulture) + " files, "
             + folders.ToString(CultureInfo.InvariantCulture) + " folders, "
             + bytes.ToString(CultureInfo.InvariantCulture) + " bytes";

        /// <summary>
        /// Counts the files, folders and bytes under <paramref name="root"/>, breadth-first,
        /// stopping at whichever of the two caps comes first. The fourth member says whether the
        /// walk finished; the last, how many entries it had looked at when it stopped.
        /// </summary>
        internal static (int Files, int Folders, long Bytes, bool Complete, int Counted)
            CountFolder(string root, int maxEntries, TimeSpan maxTime)
        {
            var sw = Stopwatch.StartNew();
            int files = 0, folders = 0, counted = 0;
            long bytes = 0;
            var pending = new Queue<DirectoryInfo>();
            pending.Enqueue(new DirectoryInfo(root));
            while (pending.Count > 0)
            {
                DirectoryInfo dir = pending.Dequeue();
                IEnumerable<FileSystemInfo> entries;
                try { entries = dir.EnumerateFileSystemInfos(); }
                catch (Exception) { continue; }

                try
                {
                    foreach (FileSystemInfo entry in entries)
                    {
                        // The caps are checked before each entry is counted, so Counted never goes
                        // above maxEntries.
                        if (counted >= maxEntries || sw.Elapsed > maxTime)
                            return (files, folders, bytes, complete: false, counted);
                        counted++;
                        if (entry is DirectoryInfo sub)
                        {
                            folders++;
                            // Reparse points are counted but not entered, so links and junctions
                            // cannot loop the walk or count a tree twice.
                            if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) pending.Enqueue(sub);
                        }
                        else if (entry is FileInfo file)
                        {
                            files++;
                            // A file whose length cannot be read is still counted; only its bytes
                            // are left out.
                            try { bytes += file.Length; } catch (Exception) { }
                        }
                    }
                }
                catch (Exception) { /* an entry that vanished or a stream that dies: keep what is counted */ }
            }
            return (files, folders, bytes, complete: true, counted);
        }

        /// <summary>The file's SHA-256 in hex, streamed. <c>null</c> once more than <paramref name="maxTime"/>
        /// has gone by with more of the file still to come.</summary>
        internal static string Sha256OfFile(string path, TimeSpan maxTime)
        {
            var sw = Stopwatch.StartNew();
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete, 81920);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            int read;
            while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
            {
                sha.AppendData(buffer, 0, read);
                // The hash gives up on time only while more of the file remains. A slow last block
                // still returns a full hash.
                if (sw.Elapsed >= maxTime && fs.Position < fs.Length) return null;
            }
            return ChangeLogPolicy.Hex(sha.GetHashAndReset());
        }

        /// <summary>Writes a <see cref="PathState"/> as audit facts. <c>before</c> also carries the
        /// kind of entry; <c>after</c> reports only size, hash and note.</summary>
        internal static void Report(PathState s, bool after = false)
        {
            // The entry's kind and item count are reported only before the action; the after
            // report adds only size, hash and note.
            if (!after)
            {
                ToolAuditScope.Fact("exists", s.Exists ? "true" : "false");
                ToolAuditScope.Fact("isFolder", s.IsFolder ? "true" : "false");
                if (s.Items != null) ToolAuditScope.Fact("items", s.Items);
            }
            if (s.Size.HasValue)
                ToolAuditScope.Fact(after ? "sizeAfter" : "size",
                    s.Size.Value.ToString(CultureInfo.InvariantCulture));
            if (s.Sha256 != null)
                ToolAuditScope.Fact(after ? "sha256After" : "sha256", s.Sha256);
            if (s.Note != null) ToolAuditScope.Note(s.Note);
        }

        internal sealed class PathState
        {
            public bool Exists { get; set; }
            public bool IsFolder { get; set; }
            public long? Size { get; set; }
            public string Sha256 { get; set; }
            public string Items { get; set; }
            public string Note { get; set; }
        }
    }
}
