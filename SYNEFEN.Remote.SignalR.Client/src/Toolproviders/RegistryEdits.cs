using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// The value and key rename operations that Windows' own registry editor offers and
    /// advapi32 provides: a value is renamed by writing it again under the new name and removing
    /// the old one, a key by the RegRenameKey call that editor uses underneath.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static class RegistryEdits
    {
        /// <summary>
        /// What each rename reports; only Renamed means the registry was changed.
        /// </summary>
        internal enum Outcome
        {
            Renamed, Unchanged, NotFound, Exists, InvalidName
        }

        /// <summary>The value's kind, or None when the value's kind cannot be read. Such a value
        /// can still be renamed: its raw data follows it.</summary>
        internal static RegistryValueKind KindOf(RegistryKey key, string name)
        {
            try { return key.GetValueKind(name); }
            catch { return RegistryValueKind.None; }
        }

        /// <summary>
        /// Renames the value under <paramref name="key"/> to <paramref name="newName"/>. A name
        /// that differs only in letter case is the same value, so it is renamed in place; any
        /// other name already held by a value is an existing value and left untouched.
        /// </summary>
        internal static Outcome RenameValue(RegistryKey key, string oldName, string newName)
        {
            if (string.IsNullOrEmpty(newName)) return Outcome.InvalidName;

            // The raw stored data, not the value as it would expand: %PATH% must come back as the
            // string %PATH%, not as what PATH expands to on this session.
            object data = key.GetValue(oldName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (data == null) return Outcome.NotFound;
            if (string.Equals(oldName, newName, StringComparison.Ordinal)) return Outcome.Unchanged;

            // Read before any write so the recreated value keeps its kind; None still carries the
            // raw data across.
            RegistryValueKind kind = KindOf(key, oldName);
            if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
            {
                // The old name is removed first because a case-only rename would otherwise just
                // overwrite the same value. If the write fails, the data goes back under the old
                // name and the error is rethrown.
                key.DeleteValue(oldName, throwOnMissingValue: true);
                try { key.SetValue(newName, data, kind); }
                catch { key.SetValue(oldName, data, kind); throw; }
                return Outcome.Renamed;
            }
            // Names are compared case-insensitively here because the registry treats names that
            // differ only in case as one value.
            if (key.GetValueNames().Any(n => string.Equals(n, newName, StringComparison.OrdinalIgnoreCase)))
                return Outcome.Exists;

            // The new value is written before the old one is deleted, so a failed write leaves the
            // original in place.
            key.SetValue(newName, data, kind);
            key.DeleteValue(oldName, throwOnMissingValue: true);
            return Outcome.Renamed;
        }

        /// <summary>
        /// Renames the subkey <paramref name="oldName"/> of <paramref name="parent"/> to
        /// <paramref name="newName"/>: its whole subtree follows.
        /// </summary>
        internal static Outcome RenameKey(RegistryKey parent, string oldName, string newName)
        {
            // A backslash would make the new name a path rather than a single subkey name, so it
            // is refused.
            if (string.IsNullOrEmpty(newName) || newName.IndexOf('\\') >= 0) return Outcome.InvalidName;
            if (!SubKeyExists(parent, oldName)) return Outcome.NotFound;
            if (string.Equals(oldName, newName, StringComparison.Ordinal)) return Outcome.Unchanged;

            if (!string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
            {
                // Another key already holding the target name is left as it is and reported rather
                // than overwritten.
                if (SubKeyExists(parent, newName)) return Outcome.Exists;
                Check(Native.RegRenameKey(parent.Handle, oldName, newName));
                return Outcome.Renamed;
            }

            // Letter case maps to the same key, so the call has to pass through a name that is
            // neither the old nor the new one.
            string temporary = "synefen-rename-" + Guid.NewGuid().ToString("N");
            Check(Native.RegRenameKey(parent.Handle, oldName, temporary));
            // If the step to the new name fails, the key is moved back to its old name. When that
            // also fails, the exception gives the temporary name so the key can still be found.
            int rc = Native.RegRenameKey(parent.Handle, temporary, newName);
            if (rc == 0) return Outcome.Renamed;
            if (Native.RegRenameKey(parent.Handle, temporary, oldName) != 0)
                throw new InvalidOperationException(
                    $"Windows refused the new name and the key could not be given its old name back: " +
                    $"it is now '{temporary}'.", new Win32Exception(rc));
            throw new Win32Exception(rc);
        }

        /// <summary>
        /// A key that exists but cannot be opened for lack of rights still counts as existing.
        /// Otherwise a rename could go ahead onto an occupied name, or report NotFound wrongly.
        /// </summary>
        private static bool SubKeyExists(RegistryKey parent, string name)
        {
            try { using RegistryKey child = parent.OpenSubKey(name, writable: false); return child != null; }
            catch (System.Security.SecurityException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        /// <summary>
        /// A nonzero return is a Win32 error code and becomes a Win32Exception carrying that code.
        /// </summary>
        private static void Check(int rc)
        {
            if (rc != 0) throw new Win32Exception(rc);
        }

        private static class Native
        {
            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            internal static extern int RegRenameKey(Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey,
                string lpSubKeyName, string lpNewKeyName);
        }
    }
}
