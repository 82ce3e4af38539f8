using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Builds an on-agent zip of a folder, entry names kept relative to the folder.
    /// </summary>
    internal static class FolderZip
    {
        /// <summary>
        /// Returns how many files went in and how many were skipped. A file that cannot be read very
        /// often just has an exclusive lock on it - a running log, a database the application keeps
        /// writing to - so that is skipped and counted rather than failing the whole zip.
        /// </summary>
        internal static (int Included, int Skipped) Pack(string folder, string zipPath)
        {
            var root = Path.GetFullPath(folder);
            var trim = root.TrimEnd('\\', '/');
            var destination = Path.GetFullPath(zipPath);
            int included = 0;
            int skipped = 0;

            // CreateNew makes Pack throw if the zip already exists rather than overwrite it.
            using (var fileStream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Create))
            {
                // An explicit stack walks the tree depth-first without recursion, so deep folders
                // cannot overflow the call stack.
                var pending = new Stack<string>();
                pending.Push(root);

                while (pending.Count > 0)
                {
                    var current = pending.Pop();
                    string[] entries;
                    try { entries = Directory.GetFileSystemEntries(current); }
                    catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
                    {
                        // An unreadable folder counts as one skip, however many files it holds.
                        skipped++;
                        continue;
                    }

                    foreach (var entry in entries)
                    {
                        FileAttributes attributes;
                        try { attributes = File.GetAttributes(entry); }
                        catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
                        {
                            skipped++;
                            continue;
                        }

                        if ((attributes & FileAttributes.Directory) != 0)
                        {
                            // A reparse point - a symlink or a junction - is what lets a folder loop back
                            // into itself. Walking into a loop never finishes and quietly fills the disk,
                            // so those are left out rather than followed.
                            if ((attributes & FileAttributes.ReparsePoint) == 0)
                                pending.Push(entry);
                            continue;
                        }

                        // The zip being written may sit inside the folder; it is passed over so
                        // the archive never tries to include itself.
                        if (string.Equals(Path.GetFullPath(entry), destination, StringComparison.OrdinalIgnoreCase))
                            continue;

                        try
                        {
                            // Sharing ReadWrite and Delete lets files that other processes still
                            // hold open for writing be read; an exclusive lock still fails and is
                            // skipped.
                            using (var source = new FileStream(entry, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            {
                                // Entry names are made relative to the root with forward slashes;
                                // for root C:\data, C:\data\logs\a.txt becomes "logs/a.txt".
                                var relative = entry.Substring(trim.Length).TrimStart('\\', '/').Replace('\\', '/');
                                using (var destinationEntry = archive.CreateEntry(relative, CompressionLevel.Optimal).Open())
                                    source.CopyTo(destinationEntry);
                            }
                            included++;
                        }
                        catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
                        {
                            skipped++;
                        }
                    }
                }
            }
            return (included, skipped);
        }
    }
}
