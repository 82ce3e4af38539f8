using System;
using System.Collections.Generic;
using System.Text;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Decides how an attribute's change history is rendered. Kept apart from the
    /// DirectoryServices-bound listing that produces the rows, so the decisions can be
    /// tested on every host.
    /// </summary>
    internal static class AdHistoryPolicy
    {
        /// <summary>The attribute carries a value in the read.</summary>
        internal const string StatePresent = "present";
        /// <summary>The attribute carries no value.</summary>
        internal const string StateNone = "none";
        /// <summary>The value is not shown: a secret or a withheld attribute.</summary>
        internal const string StateHidden = "hidden";

        /// <summary>A change Windows makes to itself - a sign-in, a failure, a bad-password count.</summary>
        internal const string GroupAuto = "auto";
        /// <summary>A change made at the moment the object was created.</summary>
        internal const string GroupCreated = "created";
        /// <summary>Any other change; no marker.</summary>
        internal const string GroupManual = "";

        /// <summary>
        /// Status values and the column name for attr-history rows whose lookup could not be
        /// answered, kept as text so a refusal is shown per attribute.
        /// </summary>
        internal const string StatusUnavailable = "unavailable";
        internal const string StatusFailed = "failed";
        internal const string StatusColumn = "Status";

        /// <summary>
        /// Shown in place of linked values: unavailable when the values could not be read,
        /// truncated when the resolve bound was hit.
        /// </summary>
        internal const string LinkUnavailable = "(unavailable)";
        internal const string LinkTruncated = "(truncated)";

        /// <summary>The lowest representable filetime, which a time-valued attribute holds to mean "never".</summary>
        internal const string NeverTime = "1601-01-01T00:00:00Z";

        /// <summary>
        /// Matched case-insensitively, so a name differing only in case still lands in the auto
        /// band.
        /// </summary>
        private static readonly HashSet<string> Automatic = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "lastLogon",
            "lastLogonTimestamp",
            "logonCount",
            "badPwdCount",
            "badPasswordTime",
            "lockoutTime",
            "whenChanged",
            "uSNChanged",
            "dSCorePropagationData",
            "msDS-LastSuccessfulInteractiveLogonTime",
            "msDS-LastFailedInteractiveLogonTime",
            "msDS-FailedInteractiveLogonCount",
            "msDS-FailedInteractiveLogonCountAtLastSuccessfulLogon"
        };

        /// <summary>
        /// True for the one action whose failure is shown as a per-attribute status rather than
        /// as the action's sentence: attr-history.
        /// </summary>
        internal static bool AnswersFailureAsStatus(string action) =>
            string.Equals(action, "attr-history", StringComparison.OrdinalIgnoreCase);

        /// <summary>True when any value is present, or when none is absent.</summary>
        internal static bool LinksAvailable(bool anyPresent, bool anyAbsent) => anyPresent || !anyAbsent;

        /// <summary>
        /// Null or empty is never automatic, which keeps a nameless row in the manual band.
        /// </summary>
        internal static bool IsAutomatic(string name) => !string.IsNullOrEmpty(name) && Automatic.Contains(name);

        /// <summary>
        /// The band a change falls in: auto for attributes Windows changes itself, created when the
        /// change time equals the object's creation time, otherwise the empty manual band.
        /// </summary>
        internal static string Band(string name, string changed, string whenCreatedIso)
        {
            // The auto check comes first, so an automatic attribute set at creation is still
            // banded auto, not created.
            if (IsAutomatic(name)) return GroupAuto;
            // Without both times nothing can be matched, so the row stays manual rather than being
            // guessed as created.
            if (string.IsNullOrEmpty(whenCreatedIso) || string.IsNullOrEmpty(changed)) return GroupManual;
            // Exact string equality against whenCreated's normalized form, not a parsed window.
            if (!string.Equals(changed, whenCreatedIso, StringComparison.OrdinalIgnoreCase)) return GroupManual;
            // Only an exact match counts. A change one second after creation is manual, so both
            // sides must come from NormalizeDirectoryTime.
            return GroupCreated;
        }

        /// <summary>
        /// The value state of an attribute: hidden for a secret, present when it was in the read,
        /// hidden when the directory withholds it, otherwise none.
        /// </summary>
        internal static string ValueState(string name, bool inRead)
        {
            // Secrets are hidden even when the read returned them, so this check must stay ahead
            // of inRead.
            if (AdReadPolicy.IsSecretAttribute(name)) return StateHidden;
            if (inRead) return StatePresent;
            // An attribute missing from the read is none unless the directory is known to withhold
            // it; only then is a missing value called hidden.
            if (!IsWithheld(name)) return StateNone;
            return StateHidden;
        }

        /// <summary>
        /// Attributes the directory does not hand back in a read even though they carry a value.
        /// </summary>
        private static readonly HashSet<string> Withheld = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "nTSecurityDescriptor"
        };

        /// <summary>
        /// Same rule as IsAutomatic: null or empty is never withheld.
        /// </summary>
        internal static bool IsWithheld(string name) => !string.IsNullOrEmpty(name) && Withheld.Contains(name);

        /// <summary>
        /// DN = "CN=NTDS Settings,CN=DCNAME,CN=Servers,CN=...". Split on unescaped commas, take
        /// the second element (after NTDS Settings) and strip its CN= prefix - the DC name.
        /// </summary>
        internal static string DomainController(string dsaDn)
        {
            // A blank DN gives empty, not null, so callers can print the result straight.
            if (string.IsNullOrWhiteSpace(dsaDn)) return string.Empty;
            // Unescaped commas only - a backslash before the comma means it is part of the
            // value, not a separator.
            var list = SplitDn(dsaDn);
            // A DN with a single RDN has no parent element to name, so it gives empty.
            if (list.Count < 2) return string.Empty;
            // For "CN=NTDS Settings,CN=DC1,CN=Servers" the second element is "CN=DC1", giving
            // "DC1".
            return RdnValue(list[1]);
        }

        /// <summary>
        /// Converts a generalized time string (yyyyMMddHHmmss...) to the ISO 8601 UTC form the
        /// rest of this channel uses for dates, or empty when it does not start with 14 digits.
        /// </summary>
        internal static string NormalizeDirectoryTime(string generalized)
        {
            // Empty in, empty out. Every failure here returns empty, never null.
            if (string.IsNullOrEmpty(generalized)) return string.Empty;
            // Fixed 14-digit slices rather than a culture-dependent parse.
            var t = generalized.Trim();
            // Fewer than 14 characters cannot hold year through seconds, so it is refused before
            // the digit check reads past the end.
            if (t.Length < 14) return string.Empty;
            for (var i = 0; i < 14; i++)
            {
                if (t[i] < '0' || t[i] > '9') return string.Empty;
            }
            // Any fractional-second or timezone-offset suffix past the fixed 14 digits is
            // intentionally discarded, not validated - the UTC Z suffix is always appended.
            var sb = new StringBuilder(20);
            // "20240305141530.0Z" becomes "2024-03-05T14:15:30Z". The digits are copied, not
            // range-checked, so "99" as a month passes through.
            sb.Append(t, 0, 4).Append('-').Append(t, 4, 2).Append('-').Append(t, 6, 2)
                .Append('T').Append(t, 8, 2).Append(':').Append(t, 10, 2).Append(':').Append(t, 12, 2)
                .Append('Z');
            return sb.ToString();
        }

        /// <summary>True for an empty time or the never-time.</summary>
        internal static bool IsNeverTime(string iso) =>
            string.IsNullOrEmpty(iso) || string.Equals(iso, NeverTime, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Negative puts row A first. Rows are ordered newest first, then by name ignoring case.
        /// </summary>
        internal static int CompareRows(string changedA, string nameA, string changedB, string nameB)
        {
            // Newest first; when either time does not parse, ordinal order of the strings is used,
            // and the name breaks ties.
            if (DateTimeOffset.TryParse(changedA, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var a)
                && DateTimeOffset.TryParse(changedB, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var b))
            {
                // b before a reverses the order so the later time sorts first.
                var byTime = b.CompareTo(a);
                if (byTime != 0) return byTime;
            }
            else
            {
                // Used when either side fails to parse. The operands are reversed too, so the ISO
                // strings still come out newest first; null counts as empty.
                var byTimeOrdinal = string.CompareOrdinal(changedB ?? string.Empty, changedA ?? string.Empty);
                if (byTimeOrdinal != 0) return byTimeOrdinal;
            }
            // Case-insensitive, so "Mail" and "mail" tie and keep their sort position.
            return string.Compare(nameA ?? string.Empty, nameB ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a raw value into text - a byte[] is UTF-8-decoded - and strips trailing
        /// whitespace and NUL characters.
        /// </summary>
        internal static string CleanValue(object raw)
        {
            string s;
            // Bytes that are not valid UTF-8 become replacement characters rather than an error.
            if (raw is byte[] b) s = Encoding.UTF8.GetString(b);
            else s = raw?.ToString() ?? string.Empty;
            // Only the end is trimmed; leading whitespace and embedded NULs stay.
            return s.TrimEnd('\0', ' ', '\t', '\r', '\n');
        }

        // --- DN helpers.
        private static List<string> SplitDn(string dn)
        {
            // Always yields at least one element, the whole DN when it has no unescaped comma.
            var result = new List<string>();
            var start = 0;
            for (var i = 0; i < dn.Length; i++)
            {
                if (dn[i] != ',') continue;
                // A comma is escaped only by an odd run of backslashes - two backslashes escape
                // each other and the comma after them is a real separator again.
                var backslashes = 0;
                for (var j = i - 1; j >= 0 && dn[j] == '\\'; j--) backslashes++;
                // "a\\,b" (one backslash) stays one value; "a\\\\,b" (two backslashes) splits into
                // two.
                if (backslashes % 2 == 1) continue;
                result.Add(dn.Substring(start, i - start));
                start = i + 1;
            }
            // The text after the last separator is the final element, even when it is empty.
            result.Add(dn.Substring(start));
            return result;
        }

        private static string RdnValue(string rdn)
        {
            var trimmed = rdn.Trim();
            var equals = trimmed.IndexOf('=');
            var value = equals >= 0 ? trimmed.Substring(equals + 1) : trimmed;
            // Only escaped commas and doubled backslashes are undone; other escapes such as hex
            // pairs stay as written.
            return value.Replace("\\,", ",").Replace("\\\\", "\\").Trim();
        }
    }
}
