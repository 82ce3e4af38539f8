using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SYNEFEN.Remote.SignalR.Client.Audit;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>The registry snapshot and import texts, and the server roles' sign-in lines.</summary>
    internal sealed partial class ToolChangeDescriber
    {
        /// <summary>The last part of a file or registry path ("C:\a\b.txt" → "b.txt"); null for a blank path.</summary>
        internal static string LeafName(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            string trimmed = path.TrimEnd('\\', '/');
            string leaf = trimmed.Substring(trimmed.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            return leaf.Length == 0 ? null : leaf;
        }

        /// <summary>
        /// A key tree that a deletekey removes, or a renamekey carries to its new name: one change
        /// per key and per value. Deleted content has no new value; renamed content keeps its own.
        /// </summary>
        internal static (List<ChangeLogChange> Changes, string Note, int ValuesNotListed) SnapshotChanges(RegFile.Snapshot snap, bool delete)
        {
            var changes = new List<ChangeLogChange>();
            foreach (var key in snap.Keys)
            {
                changes.Add(new ChangeLogChange(key.Path, "(key)", delete ? null : "(key)"));
                foreach (var (name, kind, data) in key.Values)
                {
                    string attr = key.Path + "\\" + (name.Length == 0 ? "(Default)" : name);
                    if (ChangeLogPolicy.IsSecretAttribute(name))
                    {
                        changes.Add(ChangeLogChange.SecretOf(attr));
                        continue;
                    }
                    string text = ValueText(kind, data);
                    changes.Add(new ChangeLogChange(attr, text, delete ? null : text));
                }
            }
            string note = snap.StoppedBecause == null ? null
                : string.Format(CultureInfo.InvariantCulture, "the key tree was read only in part ({0} keys, stopped by the {1} limit)",
                    snap.Keys.Count, snap.StoppedBecause);
            return (changes, note, snap.ValuesNotListed);
        }

        /// <summary>
        /// What a .reg import would change, each step against the value it finds now, up to
        /// <paramref name="max"/> changes; the note tells the file's size and steps and any cut.
        /// </summary>
        internal static (List<ChangeLogChange> Changes, string Note) ImportChanges(byte[] bytes, List<RegFile.RegOp> ops,
            Func<string, RegFile.IRegistryKeyView> open, int max)
        {
            var changes = new List<ChangeLogChange>();
            foreach (var op in ops.Take(max))
            {
                switch (op.Kind)
                {
                    case RegFile.OpKind.CreateKey:
                        using (var existing = open(op.KeyPath))
                            changes.Add(new ChangeLogChange(op.KeyPath, existing == null ? null : "(key)", "(key)"));
                        break;
                    case RegFile.OpKind.DeleteKey:
                        using (var existing = open(op.KeyPath))
                            changes.Add(new ChangeLogChange(op.KeyPath, existing == null ? null : "(key)", null));
                        break;
                    default:
                    {
                        string attr = op.KeyPath + "\\" + (string.IsNullOrEmpty(op.Name) ? "(Default)" : op.Name);
                        if (ChangeLogPolicy.IsSecretAttribute(op.Name ?? string.Empty))
                        {
                            changes.Add(ChangeLogChange.SecretOf(attr));
                            break;
                        }
                        string old = null;
                        using (var key = open(op.KeyPath))
                        {
                            var (kind, value) = key?.Value(op.Name ?? string.Empty) ?? default;
                            if (value != null) old = ValueText(kind, value);
                        }
                        changes.Add(new ChangeLogChange(attr, old,
                            op.Kind == RegFile.OpKind.SetValue ? ValueText(op.ValueKind, op.Value) : null));
                        break;
                    }
                }
            }
            string note = string.Format(CultureInfo.InvariantCulture, "import of {0} bytes, {1} steps", bytes.Length, ops.Count);
            if (ops.Count > max)
                note += string.Format(CultureInfo.InvariantCulture, "; only the first {0} are listed", max);
            return (changes, note);
        }

        /// <summary>A DNS, DHCP or WSUS operator sign-in: who was typed, where, and whether it held.</summary>
        internal static void DescribeRoleSignIn(ChangeLogEntry e, string typedUser, string server, string error)
        {
            e.BindKind = "operator-credential";
            e.BindAs = typedUser;
            e.Server = server;
            e.Result = error == null ? ChangeLogPolicy.ResultOk : ChangeLogPolicy.ResultFailed;
            e.Error = error;
        }

        /// <summary>The end of a held DNS, DHCP or WSUS sign-in.</summary>
        internal static void DescribeRoleSignOut(ChangeLogEntry e, string user, string server, string note)
        {
            e.BindKind = "operator-credential";
            e.BindAs = user;
            e.Server = server;
            e.Result = ChangeLogPolicy.ResultOk;
            e.Note = note;
        }

        private static string ValueText(Microsoft.Win32.RegistryValueKind kind, object data) =>
            RegFile.TypeName(kind) + ":" + RegFile.EditableData(data, kind);
    }
}
