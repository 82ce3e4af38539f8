using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using log4net.Core;
using log4net.Layout;

namespace SYNEFEN.Remote.Lib
{
    /// <summary>
    /// Keeps session ids and secrets out of logs and audit text. The session id registered at start
    /// is masked in every log line by <see cref="RedactingPatternLayout"/>, which log4net.config names.
    /// </summary>
    public static class LogRedaction
    {
        public const string Mask = "[redacted]";

        private static readonly object gate = new object();
        private static string[] sessionIds = Array.Empty<string>();

        private static readonly string[] SecretNameParts =
        {
            "password", "passwd", "pwd", "secret", "token", "apikey", "api-key", "api_key", "credential", "privatekey", "private-key",
        };

        private static readonly Regex SecretAssignment = new Regex(
            @"(?i)\b(password|passwd|pwd|secret|token|api[-_]?key|access[-_]?key|client[-_]?secret|mcpToken)(\s*[=:]\s*)(""[^""]*""|'[^']*'|[^\s&;,]+)",
            RegexOptions.Compiled);

        private static readonly Regex BearerToken = new Regex(@"(?i)\b(bearer|basic)\s+[A-Za-z0-9\-._~+/=]{8,}", RegexOptions.Compiled);

        /// <summary>Adds a session id to mask; null or empty is ignored.</summary>
        public static void RegisterSessionId(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            lock (gate)
            {
                var ids = new List<string>(sessionIds);
                if (!ids.Contains(id.Trim())) ids.Add(id.Trim());
                sessionIds = ids.ToArray();
            }
        }

        /// <summary>Masks the registered session ids.</summary>
        public static string MaskSessionIds(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            foreach (string id in sessionIds)
                text = text.Replace(id, Mask, StringComparison.OrdinalIgnoreCase);
            return text;
        }

        /// <summary>Masks registered session ids, "name=value" secrets and bearer tokens; the rest stays readable.</summary>
        public static string MaskFreeText(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            text = MaskSessionIds(text);
            text = SecretAssignment.Replace(text, m => m.Groups[1].Value + m.Groups[2].Value + Mask);
            return BearerToken.Replace(text, m => m.Groups[1].Value + " " + Mask);
        }

        /// <summary>
        /// A URL without its user info, query and fragment; any other text comes back as the same
        /// string.
        /// </summary>
        public static string SafeUrl(string text)
        {
            if (string.IsNullOrEmpty(text) || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out Uri uri)
                || uri.IsFile || string.IsNullOrEmpty(uri.Host))
                return text;
            string safe = uri.GetLeftPart(UriPartial.Path);
            if (!string.IsNullOrEmpty(uri.UserInfo))
                safe = safe.Replace(uri.UserInfo + "@", string.Empty, StringComparison.Ordinal);
            return string.Equals(safe, text, StringComparison.Ordinal) ? text : safe;
        }

        /// <summary>Whether an argument or field name says that its value is a secret.</summary>
        public static bool IsSecretName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLowerInvariant();
            foreach (string part in SecretNameParts)
                if (lower.Contains(part, StringComparison.Ordinal)) return true;
            return false;
        }
    }

    /// <summary>
    /// A log4net pattern layout that masks every registered session id and secret in the line it
    /// formats, exception text included.
    /// </summary>
    public class RedactingPatternLayout : PatternLayout
    {
        public RedactingPatternLayout()
        {
            IgnoresException = false;
        }

        public override void Format(TextWriter writer, LoggingEvent loggingEvent)
        {
            using var line = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            base.Format(line, loggingEvent);
            writer.Write(LogRedaction.MaskFreeText(line.ToString()));
        }
    }
}
