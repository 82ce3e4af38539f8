using System;
using System.Collections.Generic;
using System.Text;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Distinguished name helpers (RFC 4514): the first RDN, its type and value, the parent, and
    /// escaping a value for a new RDN.
    /// </summary>
    internal static class AdDn
    {
        /// <summary>
        /// The first comma that separates RDNs: one not escaped by an odd run of backslashes; -1
        /// when there is none.
        /// </summary>
        internal static int FirstUnescapedComma(string dn)
        {
            if (string.IsNullOrEmpty(dn)) return -1;
            for (var i = 0; i < dn.Length; i++)
            {
                if (dn[i] != ',') continue;
                var backslashes = 0;
                for (var j = i - 1; j >= 0 && dn[j] == '\\'; j--) backslashes++;
                if (backslashes % 2 == 0) return i;
            }
            return -1;
        }

        /// <summary>The DN after the first RDN, or "" at the top.</summary>
        internal static string ParentOf(string dn)
        {
            var i = FirstUnescapedComma(dn);
            return i < 0 ? string.Empty : dn.Substring(i + 1);
        }

        /// <summary>"TYPE=value" of the first RDN, as written.</summary>
        internal static string FirstRdnPair(string dn)
        {
            if (string.IsNullOrEmpty(dn)) return string.Empty;
            var i = FirstUnescapedComma(dn);
            return Trim(i < 0 ? dn : dn.Substring(0, i));
        }

        /// <summary>The attribute type of the first RDN ("CN", "OU", "DC"…), or "" when there is none.</summary>
        internal static string RdnType(string dnOrRdn)
        {
            var rdn = FirstRdnPair(dnOrRdn);
            var eq = rdn.IndexOf('=');
            return eq <= 0 ? string.Empty : rdn.Substring(0, eq).Trim();
        }

        /// <summary>The value of the first RDN as written, escapes kept.</summary>
        internal static string RdnValueEscaped(string dn)
        {
            var rdn = FirstRdnPair(dn);
            var eq = rdn.IndexOf('=');
            return eq < 0 ? rdn : Trim(rdn.Substring(eq + 1));
        }

        /// <summary>The value of the first RDN with its escapes undone.</summary>
        internal static string RdnValue(string dnOrRdn) => Unescape(RdnValueEscaped(dnOrRdn));

        private static string Unescape(string value)
        {
            if (value.IndexOf('\\') < 0) return value;
            var bytes = new List<byte>();
            var sb = new StringBuilder(value.Length);
            void FlushBytes()
            {
                if (bytes.Count == 0) return;
                sb.Append(Encoding.UTF8.GetString(bytes.ToArray()));
                bytes.Clear();
            }
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (c == '\\' && i + 2 < value.Length && IsHex(value[i + 1]) && IsHex(value[i + 2]))
                {
                    // \XX is one UTF-8 byte; runs of them make one character.
                    bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                    i += 2;
                    continue;
                }
                FlushBytes();
                if (c == '\\' && i + 1 < value.Length)
                {
                    sb.Append(value[++i]);
                    continue;
                }
                sb.Append(c);
            }
            FlushBytes();
            return sb.ToString();
        }

        /// <summary>Trims spaces around a DN part, keeping an escaped trailing space ("a\ ").</summary>
        private static string Trim(string s)
        {
            s = s.TrimStart();
            var end = s.Length;
            while (end > 0 && char.IsWhiteSpace(s[end - 1]) && !(end >= 2 && s[end - 2] == '\\')) end--;
            return s.Substring(0, end);
        }

        private static bool IsHex(char c) => Uri.IsHexDigit(c);

        /// <summary>
        /// A value escaped for use in an RDN: the special characters get a backslash, a leading
        /// space or '#' and a trailing space are escaped, and control characters become \XX.
        /// </summary>
        internal static string EscapeRdn(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var sb = new StringBuilder(value.Length + 8);
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (c is ',' or '+' or '"' or '\\' or '<' or '>' or ';' or '='
                    || (i == 0 && (c == ' ' || c == '#'))
                    || (i == value.Length - 1 && c == ' '))
                {
                    sb.Append('\\').Append(c);
                }
                else if (c < 0x20 || c == 0x7f)
                {
                    sb.Append('\\').Append(((int)c).ToString("X2"));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
