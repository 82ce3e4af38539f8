/*
 * Serves registry actions named by an "action" parameter, with paths split into hive and subkey by
 * SplitPath and opened on the 64-bit view by OpenKey. BuildRegistry refuses write actions under
 * read-only access, dispatches to a Reg* method, and turns any exception into a logged, audited
 * error chunk. Reads return a table or type/data pairs, and edits return a single "OK" chunk.
 * Export writes a key tree as UTF-16 .reg text, uploads it and returns a URL. Import downloads a
 * .reg file, or takes a plan from a WrappedState, and ApplyRegPlan runs its operations in order
 * against one current key.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.Lib.FileSharing;
using SYNEFEN.Remote.SignalR.Client.Audit;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders;

public partial class WindowsToolProvider
{
    private List<AgentToolResultChunk> BuildRegistry(Dictionary<string, string> p)
    {
        // The action is lowercased invariantly, so "SetValue" and "setvalue" match; a missing
        // action becomes empty and falls through to the unknown-action error.
        string action = (p.GetValueOrDefault("action") ?? string.Empty).ToLowerInvariant();
        // Write actions are checked before the try block, so the UnauthorizedAccessException
        // reaches the caller instead of becoming an error chunk; "export" is not in the list and
        // runs under read-only access.
        switch (action)
        {
            case "setvalue":
                case "newkey":
                case "import":
                case "deletekey":
                case "renamekey":
                case "deletevalue":
                case "renamevalue":
                if (ReadOnlyAccess())
                {
                    throw new UnauthorizedAccessException(NO_ACCESS_ERROR);
                }
                break;
                                
        }
        try
        {
            // Each branch turns a missing parameter into an empty string, and the called method
            // decides what an empty path or name means.
            return action switch
            {
                "subkeys" => RegSubkeys(p.GetValueOrDefault("path") ?? string.Empty),
                "values" => RegValues(p.GetValueOrDefault("path") ?? string.Empty),
                "read" => RegReadValue(p.GetValueOrDefault("path") ?? string.Empty,
                                     p.GetValueOrDefault("name") ?? string.Empty),
                "setvalue" => RegSetValue(p),
                "newkey" => RegNewKey(p.GetValueOrDefault("path") ?? string.Empty,
                                    p.GetValueOrDefault("name") ?? string.Empty),
                "deletekey" => RegDeleteKey(p.GetValueOrDefault("path") ?? string.Empty),
                "deletevalue" => RegDeleteValue(p.GetValueOrDefault("path") ?? string.Empty,
                                              p.GetValueOrDefault("name") ?? string.Empty),
                "renamevalue" => RegRenameValue(p.GetValueOrDefault("path") ?? string.Empty,
                                              p.GetValueOrDefault("name") ?? string.Empty,
                                              p.GetValueOrDefault("newName") ?? string.Empty),
                "renamekey" => RegRenameKey(p.GetValueOrDefault("path") ?? string.Empty,
                                          p.GetValueOrDefault("newName") ?? string.Empty),
                "export" => RegExport(p.GetValueOrDefault("path") ?? string.Empty),
                "import" => RegImport(p.GetValueOrDefault("s3Key") ?? string.Empty),
                "find" => RegFind(p),
                _ => Err($"Unknown registry action '{action}'"),
            };
        }
        catch (Exception ex)
        {
            // Every failure raised inside a branch, including the ArgumentException from SplitPath
            // or OpenKey, is logged, passed to the audit scope and returned as an error carrying
            // the exception message.
            log.Warn($"{sessionId}: Registry action '{action}' failed", ex);
            ToolAuditScope.Failed(ex);
            return Err(ex.Message);
        }
    }

    /// <summary>
    /// Builds the one-chunk error reply; IsLast is set so the reply ends at this chunk.
    /// </summary>
    private List<AgentToolResultChunk> Err(string message)
        => new()
        {
            new AgentToolResultChunk
            {
                ToolId = "registry",
                Kind = AgentToolResultKind.FinalMessage,
                Error = message,
                IsLast = true,
            },
        };

    /// <summary>
    /// Builds the reply for an edit that succeeded.
    /// </summary>
    private static AgentToolResultChunk Ok()
        => new()
        {
            ToolId = "registry",
            Kind = AgentToolResultKind.FinalMessage,
            IsLast = true,
            Lines = new List<string> { "OK" },
        };

    // "HKCU\Software\X" -> (hive, "Software\X"). Accepts both the API names (HKCU) and
    // the RegEdit names (HKEY_CURRENT_USER).
    private static (RegistryHive Hive, string Sub) SplitPath(string fullPath)
    {
        // Trailing backslashes are trimmed first, so "HKLM\Software\X\" gives root "HKLM" and rest
        // "Software\X", while a bare "HKCU" gives an empty rest.
        string path = (fullPath ?? string.Empty).Trim().TrimEnd('\\');
        int sep = path.IndexOf('\\');
        string root = sep < 0 ? path : path[..sep];
        string rest = sep < 0 ? string.Empty : path[(sep + 1)..];
        // Either name column matches, case-insensitively, and the first matching entry in Hives
        // wins; no match throws ArgumentException.
        foreach ((string sdk, string api, RegistryHive hive) in Hives)
        {
            if (root.Equals(sdk, StringComparison.OrdinalIgnoreCase) ||
                root.Equals(api, StringComparison.OrdinalIgnoreCase))
            {
                return (hive, rest);
            }
        }
        throw new ArgumentException($"Unknown registry root '{root}'");
    }

    /// <summary>
    /// The caller owns and must dispose the returned key. An empty subpath returns the base key
    /// itself, and a missing subkey throws ArgumentException; markMissing only decides whether the
    /// audit scope first gets a "not-found" refusal.
    /// </summary>
    private static RegistryKey OpenKey(string fullPath, bool writable, bool markMissing = true)
    {
        (RegistryHive hive, string sub) = SplitPath(fullPath);
        RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        if (string.IsNullOrEmpty(sub))
        {
            return baseKey;
        }
        // OpenSubKey returns null when the key does not exist, which becomes the not-found error
        // below.
        RegistryKey? opened = baseKey.OpenSubKey(sub, writable);
        if (opened == null)
        {
            if (markMissing)
            {
                ToolAuditScope.Refuse("not-found");
            }
            throw new ArgumentException($"Registry key not found: {fullPath}");
        }
        return opened;
    }

    private List<AgentToolResultChunk> RegSubkeys(string path)
    {
        using RegistryKey key = OpenKey(path, writable: false);
        // Subkey names are sorted case-insensitively and each becomes a one-column row.
        List<List<string>> rows = key.GetSubKeyNames()
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .Select(n => new List<string> { n })
            .ToList();
        return ChunkTable("registry", new List<string> { "Name" }, rows);
    }

    private List<AgentToolResultChunk> RegValues(string path)
    {
        using RegistryKey key = OpenKey(path, writable: false);
        List<List<string>> rows = new();
        // The default value is read first so it is always the first row, shown as "(value not
        // set)" when absent. DoNotExpandEnvironmentNames keeps expandable strings in their stored
        // form.
        object? def = key.GetValue(string.Empty, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        RegistryValueKind defKind = RegistryEdits.KindOf(key, string.Empty);
        rows.Add(new List<string> { "(Default)", TypeName(defKind),
                                      def == null
                                          ? "(value not set)"
                                          : RegistryCaps.DataCell(def, defKind, FormatData) });
        // Empty names are skipped so the default value is not listed twice.
        foreach (string name in key.GetValueNames().Where(n => n.Length > 0)
                                   .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            RegistryValueKind kind = RegistryEdits.KindOf(key, name);
            object? data = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            rows.Add(new List<string> { name, TypeName(kind),
                                          RegistryCaps.DataCell(data, kind, FormatData) });
        }
        return ChunkTable("registry",
                          new List<string> { "Name", "Type", "Data" }, rows);
    }

    private List<AgentToolResultChunk> RegReadValue(string path, string name)
    {
        using RegistryKey key = OpenKey(path, writable: false);
        // "(Default)" maps to the empty name, matching the label RegValues gives the default row.
        string vname = name == "(Default)" ? string.Empty : name;
        RegistryValueKind kind = RegistryEdits.KindOf(key, vname);
        object? data = key.GetValue(vname, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // The raw size of the value goes to EditRefusal, and a non-null message is returned as an
        // error instead of the data.
        string? refusal = RegistryCaps.EditRefusal(RegistryCaps.RawSize(data, kind));
        if (refusal != null)
        {
            return Err(refusal);
        }
        // EditableData produces text meant to parse back into the same kind, so the value can be
        // edited and sent back through setvalue.
        return new List<AgentToolResultChunk>
        {
            new()
            {
                ToolId = "registry",
                Kind = AgentToolResultKind.Pairs,
                Pairs = new List<AgentToolPair>
                {
                    new("type", TypeName(kind)),
                    new("data", EditableData(data, kind)),
                },
                IsLast = true,
            },
        };
    }

    private List<AgentToolResultChunk> RegSetValue(Dictionary<string, string> p)
    {
        string path = p.GetValueOrDefault("path") ?? string.Empty;
        string name = p.GetValueOrDefault("name") ?? string.Empty;
        // A missing type defaults to "REG_SZ" and missing data to an empty string.
        string typeName = p.GetValueOrDefault("type") ?? "REG_SZ";
        string data = p.GetValueOrDefault("data") ?? string.Empty;
        using RegistryKey key = OpenKey(path, writable: true);
        // The key is opened writable before the type and data are parsed, so a missing key is
        // reported ahead of bad data.
        string vname = name == "(Default)" ? string.Empty : name;
        RegistryValueKind kind = ParseKind(typeName);
        object? parsed;
        // Format and overflow errors mark the audit as "invalid" and are rethrown, so
        // BuildRegistry still returns their message.
        try
        {
            parsed = ParseData(data, kind);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            ToolAuditScope.Refuse("invalid");
            throw;
        }
        // SetValue creates the value or overwrites it in the parsed kind.
        key.SetValue(vname, parsed!, kind);
        return new List<AgentToolResultChunk> { Ok() };
    }

    /// <summary>
    /// The parent must exist, or OpenKey throws. CreateSubKey opens a subkey that already exists,
    /// so creating an existing name also replies OK.
    /// </summary>
    private List<AgentToolResultChunk> RegNewKey(string parentPath, string name)
    {
        using RegistryKey parent = OpenKey(parentPath, writable: true);
        using RegistryKey created = parent.CreateSubKey(name, writable: true);
        return new List<AgentToolResultChunk> { Ok() };
    }

    private List<AgentToolResultChunk> RegDeleteKey(string path)
    {
        // For "HKCU\Software\X" the parent is "HKCU\Software" and the subkey is "X"; a path with
        // no backslash names a root hive and is refused as protected.
        string full = path.TrimEnd('\\');
        int sep = full.LastIndexOf('\\');
        if (sep < 0)
        {
            ToolAuditScope.Refuse("protected");
            return Err("Cannot delete a root hive");
        }
        string parentPath = full[..sep];
        string subKey = full[(sep + 1)..];
        using RegistryKey parent = OpenKey(parentPath, writable: true);
        try
        {
            // The key is removed with all of its descendants, and a missing subkey throws
            // ArgumentException.
            parent.DeleteSubKeyTree(subKey, throwOnMissingSubKey: true);
        }
        catch (ArgumentException ex)
        {
            // The missing key is reported as a Win32Exception with code 2 and the original
            // message, then rethrown so BuildRegistry logs it and returns the message.
            ToolAuditScope.Failed(new Win32Exception(2, ex.Message));
            throw;
        }
        return new List<AgentToolResultChunk> { Ok() };
    }

    private List<AgentToolResultChunk> RegDeleteValue(string path, string name)
    {
        using RegistryKey key = OpenKey(path, writable: true);
        try
        {
            // "(Default)" maps to the empty name, and a missing value throws ArgumentException,
            // handled like the missing key in RegDeleteKey.
            key.DeleteValue(name == "(Default)" ? string.Empty : name, throwOnMissingValue: true);
        }
        catch (ArgumentException ex)
        {
            ToolAuditScope.Failed(new Win32Exception(2, ex.Message));
            throw;
        }
        return new List<AgentToolResultChunk> { Ok() };
    }

    private List<AgentToolResultChunk> RegRenameValue(string path, string name, string newName)
    {
        using RegistryKey key = OpenKey(path, writable: true);
        string vname = name == "(Default)" ? string.Empty : name;
        // RegistryEdits reports an outcome instead of throwing, and Renamed turns it into the
        // reply.
        return Renamed(RegistryEdits.RenameValue(key, vname, newName), "value", newName);
    }

    private List<AgentToolResultChunk> RegRenameKey(string path, string newName)
    {
        // Splits the path like RegDeleteKey; the key is renamed under the same parent, which must
        // be writable.
        string full = path.TrimEnd('\\');
        int sep = full.LastIndexOf('\\');
        if (sep < 0)
        {
            ToolAuditScope.Refuse("protected");
            return Err("Cannot rename a root hive");
        }
        string parentPath = full[..sep];
        string subKey = full[(sep + 1)..];
        using RegistryKey parent = OpenKey(parentPath, writable: true);
        return Renamed(RegistryEdits.RenameKey(parent, subKey, newName), "key", newName);
    }

    /// <summary>
    /// Maps a rename outcome to a reply and an audit reason: Renamed replies OK, while NotFound,
    /// Exists and Unchanged each record their own refusal. Any other outcome is treated as an
    /// unusable new name.
    /// </summary>
    private List<AgentToolResultChunk> Renamed(RegistryEdits.Outcome outcome, string what, string newName)
    {
        switch (outcome)
        {
            case RegistryEdits.Outcome.Renamed:
                return new List<AgentToolResultChunk> { Ok() };
            case RegistryEdits.Outcome.NotFound:
                ToolAuditScope.Refuse("not-found");
                return Err($"{(what == "key" ? "Key" : "Value")} not found");
            case RegistryEdits.Outcome.Exists:
                ToolAuditScope.Refuse("exists");
                return Err($"A {what} named '{newName}' already exists");
            case RegistryEdits.Outcome.Unchanged:
                ToolAuditScope.Refuse("invalid");
                return Err($"The {what} is called '{newName}' already");
            default:
                ToolAuditScope.Refuse("invalid");
                return Err(what == "key"
                    ? "A key name cannot be empty or contain '\\'"
                    : "A value needs a name");
        }
    }

    // Kind <-> text, shared with RegExport/RegImport through RegFile.
    private static string TypeName(RegistryValueKind kind) => RegFile.TypeName(kind);

    /// <summary>
    /// Type names and data text come from RegFile, so listings, edits, export and import all use
    /// one text format.
    /// </summary>
    private static RegistryValueKind ParseKind(string typeName) => RegFile.ParseKind(typeName);

    private static string FormatData(object? data, RegistryValueKind kind) => RegFile.FormatData(data, kind);

    // Round-trippable text for a value editor: parseable back into the same kind.
    private static string EditableData(object? data, RegistryValueKind kind) => RegFile.EditableData(data, kind);

    /// <summary>
    /// May throw FormatException or OverflowException, which RegSetValue records as "invalid".
    /// </summary>
    private static object ParseData(string data, RegistryValueKind kind)
        => RegFile.ParseData(data, kind);

    // -- Bulk move -------------------------------------------------------

    // Serialise a key tree from .NET straight to a UTF-16 LE .reg file in a temp
    // dir, upload it through the spaces service, return a public URL + file name.
    private List<AgentToolResultChunk> RegExport(string path)
    {
        // The root is rewritten to its long name so the key lines and the file name use it even
        // when the caller wrote "HKCU".
        string fullPath = NormalizeRoot(path);
        StringBuilder sb = new();
        // The header is followed by a blank line, and every line ends in CRLF.
        sb.Append("Windows Registry Editor Version 5.00\r\n\r\n");
        // OpenKey takes the original path, which SplitPath resolves to the same key as fullPath.
        using (RegistryKey key = OpenKey(path, writable: false))
        {
            WriteKeyRecursive(sb, key, fullPath, 0);
        }
        // For "HKEY_CURRENT_USER\Software\X" the file is "HKEY_CURRENT_USER_Software_X.reg".
        string fileName = SanitizeFileName(fullPath) + ".reg";
        string tempFile = Path.Combine(Path.GetTempPath(), fileName);
        // The text is written as UTF-16 little-endian with a byte order mark.
        File.WriteAllText(tempFile, sb.ToString(), new UnicodeEncoding(bigEndian: false, byteOrderMark: true));
        try
        {
            // The async upload is blocked on, and the storage key it returns is turned into the
            // public URL.
            string? s3Key = spacesService.UploadFile(new FileInfo(tempFile), sessionId, null, default)
                .GetAwaiter().GetResult();
            string url = FileSharingEndpoints.PublicUrl(s3Key);
            return new List<AgentToolResultChunk>
            {
                new()
                {
                    ToolId = "registry",
                    Kind = AgentToolResultKind.Pairs,
                    Pairs = new List<AgentToolPair>
                    {
                        new("url", url),
                        new("fileName", fileName),
                    },
                    IsLast = true,
                },
            };
        }
        finally
        {
            // The temp file is removed whether the upload worked or not, and a failed delete is
            // ignored.
            try { File.Delete(tempFile); } catch { }
        }
    }

    // Rewrites the root of a path to its full RegEdit name (HKEY_...).
    private static string NormalizeRoot(string path)
    {
        (RegistryHive hive, string sub) = SplitPath(path);
        // The first Hives entry for the hive supplies the long name, and the subpath is appended
        // unchanged.
        string sdkName = Hives.First(h => h.Hive == hive).SdkName;
        return string.IsNullOrEmpty(sub) ? sdkName : sdkName + @"\" + sub;
    }

    // Trees deeper than MaxRegistryDepth throw instead of recursing on.
    private static void WriteKeyRecursive(StringBuilder sb, RegistryKey key, string fullPath, int depth)
    {
        // Depth 0 is the exported key itself; passing MaxRegistryDepth throws, which aborts the
        // whole export through BuildRegistry.
        if (depth > MaxRegistryDepth)
        {
            throw new InvalidOperationException("Registry key nesting is too deep to export.");
        }

        // Each key writes its header, all its values and a blank line before any subkey, so every
        // key block is complete before its children.
        sb.Append(RegFile.KeyLine(fullPath));
        // Unlike RegValues, no name is filtered out here, and values keep their enumeration order.
        foreach (string name in key.GetValueNames())
        {
            RegistryValueKind kind = RegistryEdits.KindOf(key, name);
            object? data = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            sb.Append(RegFile.ValueLine(name, data, kind));
        }
        sb.Append("\r\n");
        // Subkeys are visited in enumeration order; one that cannot be opened is skipped, and each
        // child is disposed after its subtree is written.
        foreach (string subName in key.GetSubKeyNames())
        {
            using RegistryKey? child = key.OpenSubKey(subName, writable: false);
            if (child != null)
            {
                WriteKeyRecursive(sb, child, fullPath + @"\" + subName, depth + 1);
            }
        }
    }

    private static string SanitizeFileName(string s)
    {
        // Keep it filesystem-safe and short.
        string safe = s.Replace('\\', '_');
        // Every character invalid in a file name becomes an underscore.
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(c, '_');
        }
        // The name is cut to 80 characters before ".reg" is appended, so a 100-character name
        // keeps its first 80.
        return safe.Length > 80 ? safe[..80] : safe;
    }

    // Download the .reg from object storage, decode it, parse the command list,
    // then apply each command through the live SDK.
    private List<AgentToolResultChunk> RegImport(string s3Key)
    {
        // An empty or blank storage key is refused as "invalid" before any download.
        if (string.IsNullOrWhiteSpace(s3Key))
        {
            ToolAuditScope.Refuse("invalid");
            return Err("No .reg file specified for import");
        }
        List<RegFile.RegOp> ops;
        try
        {
            // The file is downloaded, decoded to text and parsed into operations; only a
            // FormatException gets the "invalid" mark, and other errors propagate unmarked.
            ops = RegFile.Parse(RegFile.Decode(FetchRegFile(s3Key)));
        }
        catch (FormatException)
        {
            ToolAuditScope.Refuse("invalid");
            throw;
        }
        // The reply reports how many operations ApplyRegPlan carried out.
        return Imported(ApplyRegPlan(ops));
    }

    // Loader form of the import: the server read the cargo and vetted the plan.
    private List<AgentToolResultChunk> RegImportPrepared(Dictionary<string, string> p, WrappedState state)
    {
        // This entry does its own read-only check and its own catch, as BuildRegistry's do not
        // cover it.
        if (ReadOnlyAccess())
        {
            throw new UnauthorizedAccessException(NO_ACCESS_ERROR);
        }
        string s3Key = p.GetValueOrDefault("s3Key") ?? string.Empty;
        try
        {
            // Without a storage key, or when the state holds no read result, the download path is
            // used; an empty key there returns the no-file error.
            if (string.IsNullOrWhiteSpace(s3Key) || !state.ImportRead)
            {
                return RegImport(s3Key);
            }
            // A failure saved in the state is rethrown here, and a FormatException is marked
            // "invalid" as on the download path.
            if (state.ImportFailure != null)
            {
                if (state.ImportFailure is FormatException)
                {
                    ToolAuditScope.Refuse("invalid");
                }
                throw state.ImportFailure;
            }
            // When the state was read without failure, its Import plan is applied as is.
            return Imported(ApplyRegPlan(state.Import!));
        }
        catch (Exception ex)
        {
            log.Warn($"{sessionId}: Registry action 'import' failed", ex);
            ToolAuditScope.Failed(ex);
            return Err(ex.Message);
        }
    }

    /// <summary>
    /// The count is formatted with the invariant culture.
    /// </summary>
    private static List<AgentToolResultChunk> Imported(int applied)
        => new()
        {
            new AgentToolResultChunk
            {
                ToolId = "registry",
                Kind = AgentToolResultKind.FinalMessage,
                Lines = new List<string> { FormattableString.Invariant($"Imported {applied} value(s)/key(s)") },
                IsLast = true,
            },
        };

    private byte[] FetchRegFile(string s3Key)
    {
        // A fresh GUID names each download, so concurrent imports use separate temp files.
        string tempFile = Path.Combine(Path.GetTempPath(), $"import-{Guid.NewGuid():N}.reg");
        try
        {
            spacesService.DownloadFile(s3Key, new FileInfo(tempFile), null, default, null)
                .GetAwaiter().GetResult();
            return File.ReadAllBytes(tempFile);
        }
        finally
        {
            // The temp file is removed even if the download or read fails, and a failed delete is
            // ignored.
            try { File.Delete(tempFile); } catch { }
        }
    }

    // Execute the planned ops live against the caller's registry. Each key op
    // releases the current key; values go to the key last created. Returns the count applied.
    private int ApplyRegPlan(List<RegFile.RegOp> ops)
    {
        // Counts operations finished, for the reply and for the audit note on failure.
        int applied = 0;
        RegistryKey? current = null;
        try
        {
            foreach (RegFile.RegOp op in ops)
            {
                switch (op.Kind)
                {
                    case RegFile.OpKind.CreateKey:
                        // The previous key is disposed and cleared before the next one opens, so
                        // the finally block cannot dispose it twice if CreateKeyPath throws.
                        current?.Dispose();
                        current = null;
                        current = CreateKeyPath(op.KeyPath);
                        break;
                    case RegFile.OpKind.DeleteKey:
                        current?.Dispose();
                        current = null;
                        // After a key deletion no key is current, so the value operations rely on
                        // the plan putting a CreateKey before them.
                        TryDeleteKey(op.KeyPath);
                        break;
                    case RegFile.OpKind.SetValue:
                        current!.SetValue(op.Name, op.Value!, op.ValueKind);
                        break;
                    case RegFile.OpKind.DeleteValue:
                        // A missing value does not throw, other errors are swallowed, and the
                        // operation still counts as applied.
                        try { current!.DeleteValue(op.Name, throwOnMissingValue: false); } catch { }
                        break;
                }
                // Each operation counts once it finishes, key deletions included.
                applied++;
            }
        }
        catch (Exception)
        {
            // On failure the audit scope gets a note such as "applied 3 of 5 operations"; earlier
            // operations stay applied, and the exception is rethrown.
            ToolAuditScope.Note($"applied {applied} of {ops.Count} operations");
            throw;
        }
        finally
        {
            // Disposes the key left open by the last CreateKey.
            current?.Dispose();
        }
        return applied;
    }
}
