using System;
using System.Collections.Generic;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Local account names for a launched remote session, kept under the 20-character cap of
    /// local Windows account names. The base name gives way to a numbered suffix when one is
    /// already taken.
    /// </summary>
    internal static class TempUserNames
    {
        public const string Prefix = "SYNEFENTempUser";
        public const int MaxLength = 20;

        /// <summary>The name the numbered candidates are built on: the prefix and one character
        /// less of the session id.</summary>
        public static string Stem(string sessionId)
            => Prefix + SessionPart(sessionId, SessionChars - 1);

        /// <summary>
        /// The name first, then each numbered suffix in order. Pure: the caller decides which is
        /// taken.
        /// </summary>
        public static IEnumerable<string> Candidates(string sessionId)
        {
            // SessionChars is 20 − 16 = 4, so the first candidate is the prefix plus 4 id
            // characters, padded with '0' when the id has fewer.
            string own = Prefix + SessionPart(sessionId, SessionChars);
            yield return own;
            string stem = Stem(sessionId);
            // The stem keeps 3 id characters and adds one digit, giving at most nine more names,
            // each 20 characters long.
            for (char digit = '1'; digit <= '9'; digit++)
            {
                string candidate = stem + digit;
                // An id whose 4th kept character is a digit could make a numbered name equal to
                // the first one; that duplicate is skipped.
                if (!string.Equals(candidate, own, StringComparison.OrdinalIgnoreCase))
                    yield return candidate;
            }
        }

        /// <summary>
        /// This field depends on Prefix and MaxLength being constants. A prefix of 20 or more
        /// characters would make the length zero or negative.
        /// </summary>
        private static readonly int SessionChars = MaxLength - Prefix.Length;

        private static string SessionPart(string sessionId, int length)
        {
            var sb = new System.Text.StringBuilder(length);
            string id = sessionId ?? string.Empty;
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                // Only letters and digits count towards the length; separators such as '-' are
                // skipped.
                if (sb.Length == length) break;
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.ToString().PadRight(length, '0');
        }
    }
}
