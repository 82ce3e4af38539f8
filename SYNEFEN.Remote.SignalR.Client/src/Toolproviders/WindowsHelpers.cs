using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>A live registry key, read as the change log reads it: raw data, nothing expanded.</summary>
    [SupportedOSPlatform("windows")]
    internal sealed class RegistryKeyView : RegFile.IRegistryKeyView
    {
        private readonly RegistryKey key;

        public RegistryKeyView(RegistryKey key)
        {
            this.key = key;
        }

        public (RegistryValueKind Kind, object Value) Value(string name)
        {
            object data = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            return data == null ? (RegistryValueKind.None, null) : (RegistryEdits.KindOf(key, name), data);
        }

        public string[] ValueNames() => key.GetValueNames();

        public string[] SubKeyNames() => key.GetSubKeyNames();

        public RegFile.IRegistryKeyView OpenSubKey(string name)
        {
            try
            {
                var sub = key.OpenSubKey(name, writable: false);
                return sub == null ? null : new RegistryKeyView(sub);
            }
            catch (Exception e) when (e is SecurityException || e is UnauthorizedAccessException || e is System.IO.IOException)
            {
                return null;
            }
        }

        public void Dispose() => key.Dispose();
    }

    /// <summary>
    /// The registry tool's ceilings: a value in the list shows at most a cell's worth, and the
    /// editor opens a value only while its editor text fits one hub message.
    /// </summary>
    internal static class RegistryCaps
    {
        /// <summary>The most characters one data cell of the value list shows.</summary>
        public const int DataCellMaxChars = 1024;

        /// <summary>
        /// The largest value the editor opens. Bytes are edited as three characters each, so
        /// this stays well under the hub's 900 KB message limit.
        /// </summary>
        public const long EditMaxBytes = 256 * 1024;

        /// <summary>The value's list text, cut to <see cref="DataCellMaxChars"/> with the length it had.</summary>
        public static string DataCell(object data, RegistryValueKind kind, Func<object, RegistryValueKind, string> format)
        {
            string text = format(data, kind);
            return text.Length <= DataCellMaxChars ? text
                : text.Substring(0, MessageBudget.SafeCut(text, DataCellMaxChars)) + MessageBudget.TruncatedSuffix(text.Length);
        }

        /// <summary>The bytes the value holds in the registry: UTF-16 strings with their terminators, numbers 4 or 8.</summary>
        public static long RawSize(object data, RegistryValueKind kind)
        {
            switch (data)
            {
                case null: return 0;
                case string s: return (s.Length + 1) * 2L;
                case string[] lines: return lines.Sum(l => (l.Length + 1) * 2L) + 2;
                case byte[] bytes: return bytes.Length;
            }
            return kind == RegistryValueKind.QWord ? 8 : 4;
        }

        /// <summary>Why the editor will not open a value of this size; null when it will.</summary>
        public static string EditRefusal(long rawSize) =>
            rawSize <= EditMaxBytes ? null
                : string.Format(CultureInfo.InvariantCulture,
                    "This value is too large to edit here ({0} KB). Export the key instead.", MessageBudget.Kb(rawSize));
    }

    /// <summary>What a wrapped registry write read before it ran, handed on to the write itself.</summary>
    internal sealed class WrappedState
    {
        /// <summary>The import's .reg file was fetched and parsed ahead of the write (even if that failed).</summary>
        public bool ImportRead { get; set; }

        /// <summary>The steps the import will make; null when the read failed.</summary>
        public List<RegFile.RegOp> Import { get; set; }

        /// <summary>Why the read failed; the write reports it as its own failure.</summary>
        public Exception ImportFailure { get; set; }
    }

    /// <summary>
    /// A server role's operator sign-in (Active Directory, DNS, DHCP, WSUS), held for the session
    /// and disposed at sign-out. AuditName and AuditDc are the verified account and the domain
    /// controller a sign-in resolved, when it resolved them.
    /// </summary>
    internal sealed class OperatorCredential : IDisposable
    {
        public OperatorCredential(string user, SecureString password, string server)
        {
            User = user;
            Password = password;
            Server = server;
        }

        public string User { get; }

        public SecureString Password { get; }

        /// <summary>The server the operator named; empty or null for the default one.</summary>
        public string Server { get; }

        public string AuditName { get; set; }

        public string AuditDc { get; set; }

        public void Dispose() => Password?.Dispose();
    }
}
