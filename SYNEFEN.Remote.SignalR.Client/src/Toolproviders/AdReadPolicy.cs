using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Decides what the account tool is willing to SHOW about a value the directory hands back, and how
    /// a search is built. Kept apart from the DirectoryServices-bound provider so those decisions can be
    /// pinned by tests that run on every host, not only where a directory is joined.
    /// </summary>
    internal static class AdReadPolicy
    {
        /// <summary>
        /// How a search term is compared with the searched attributes. SUBSTRING is the default,
        /// PREFIX matches names that start with the term, EXACT matches the whole value.
        /// </summary>
        internal const string MatchSubstring = "substring";
        /// <summary>
        /// The match values are compared case-sensitively in BuildFilter; any other casing falls to
        /// substring.
        /// </summary>
        internal const string MatchPrefix = "prefix";
        /// <summary>
        /// Exact still escapes the term, so a typed star is matched literally, never as a wildcard.
        /// </summary>
        internal const string MatchExact = "exact";

        /// <summary>A filter that matches no object.</summary>
        internal const string MatchesNothing = "(!(objectClass=*))";

        /// <summary>The most objects resolved in one go.</summary>
        internal const int MaxResolvedObjects = 2000;

        /// <summary>The attributes a search term is matched against.</summary>
        private static readonly string[] SearchedAttributes =
            { "sAMAccountName", "name", "displayName", "mail", "userPrincipalName" };

        /// <summary>
        /// "user" and "person" both map to person, so asking for both adds that category only once.
        /// </summary>
        private static readonly Dictionary<string, string> Categories =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["user"] = "person", ["person"] = "person", ["group"] = "group", ["computer"] = "computer"
            };

        /// <summary>
        /// Escapes a value for use inside an LDAP filter, so a star, a parenthesis, a backslash or a
        /// NUL typed in matches itself.
        /// </summary>
        internal static string EscapeFilterValue(string value)
        {
            // Null and empty both give empty, which BuildFilter reads as no search.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var sb = new StringBuilder(value.Length + 8);
            foreach (var c in value)
            {
                // Only these five characters are escaped; all other characters, non-ASCII
                // included, are passed through as typed.
                switch (c)
                {
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    // The backslash must be escaped too, or a typed "\2a" would be read as an
                    // escaped star.
                    case '\\': sb.Append("\\5c"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The LDAP filter for a search: the escaped term matched against every searched attribute,
        /// restricted to the object categories the requested types name (all of them when none was
        /// requested). Null for an empty term; a filter matching nothing when the requested types
        /// name no known category.
        /// </summary>
        internal static string BuildFilter(string term, string match, string types, bool advanced = false)
        {
            // Trimmed before escaping, so a term of only spaces gives null, not a filter matching
            // everything.
            var t = EscapeFilterValue(term == null ? null : term.Trim());
            if (t.Length == 0) return null;

            string pattern;
            switch (match)
            {
                case MatchExact:
                    pattern = t;
                    break;
                case MatchPrefix:
                    pattern = t + "*";
                    break;
                default:
                    // Unrecognised falls back to the default rather than to prefix, which would return nothing to
                    // someone who typed a mid-name.
                    pattern = "*" + t + "*";
                    break;
            }

            // e.g. "ann" with prefix gives
            // "(|(sAMAccountName=ann*)(name=ann*)(displayName=ann*)(mail=ann*)(userPrincipalName=ann*))".
            var byFilter = "(|" + string.Concat(
                Array.ConvertAll(SearchedAttributes, a => "(" + a + "=" + pattern + ")")) + ")";

            // Empty entries from ",," are dropped by the split; whitespace-only entries are
            // dropped below and not counted as requested.
            var requestedTypes = (types == null ? string.Empty : types)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var requested = 0;
            var categories = new List<string>();
            foreach (var raw in requestedTypes)
            {
                var type = raw.Trim();
                if (type.Length == 0) continue;
                requested++;
                if (Categories.TryGetValue(type, out var category) && !categories.Contains(category))
                    categories.Add(category);
            }
            // A type that names nothing known must not quietly turn into all the categories it did not ask for.
            if (categories.Count == 0 && requested > 0)
                return MatchesNothing;

            // No type requested means every known category, in dictionary order, without
            // duplicates.
            if (categories.Count == 0)
            {
                foreach (var category in Categories.Values)
                {
                    if (!categories.Contains(category)) categories.Add(category);
                }
            }

            // A single category is written without an OR wrapper, e.g. "(objectCategory=group)".
            var byCategory = categories.Count == 1
                ? "(objectCategory=" + categories[0] + ")"
                : "(|" + string.Concat(
                    Array.ConvertAll(categories.ToArray(), c => "(objectCategory=" + c + ")")) + ")";

            // The advanced wrapper is applied last, so it covers the category and term parts
            // together.
            return WithAdvancedFilter("(&" + byCategory + byFilter + ")", advanced);
        }

        /// <summary>
        /// Unless advanced is set, objects marked showInAdvancedViewOnly are left out of the filter.
        /// </summary>
        internal static string WithAdvancedFilter(string filter, bool advanced)
        {
            // The hidden objects are excluded by "not TRUE", so an object with no
            // showInAdvancedViewOnly value is still found.
            return advanced
                ? filter
                : "(&" + filter + "(!(showInAdvancedViewOnly=TRUE)))";
        }

        /// <summary>
        /// The returned attribute name that carries the values: a ranged form ("member;range=0-1499")
        /// first, else the bare name. Null when the reply named neither.
        /// </summary>
        internal static string ValuesName(IEnumerable<string> returned, string attribute)
        {
            // A ranged name wins over the bare one whatever order they come back in; the bare name
            // is kept only as a fallback.
            string bare = null;
            foreach (var name in returned ?? Array.Empty<string>())
            {
                // Returns on the first ranged name, so a second ranged name in the same reply is
                // never looked at.
                if (TryParseRange(name, attribute, out _, out _, out _)) return name;
                if (string.Equals(name, attribute, StringComparison.OrdinalIgnoreCase)) bare = name;
            }
            return bare;
        }

        /// <summary>
        /// Parses an Active Directory range qualifier ("member;range=0-1499") on a returned attribute name.
        ///
        /// <paramref name="last"/> is set for the ranged retrieval's "*", which it gives instead of a high bound
        /// for the final chunk, and <paramref name="high"/> is left 0 in that case.
        /// </summary>
        internal static bool TryParseRange(string returned, string attribute, out int low, out int high, out bool last)
        {
            // The outs are reset first, so on false they hold 0, 0 and false, never values from a
            // half-parsed name.
            low = 0;
            high = 0;
            last = false;
            if (string.IsNullOrEmpty(returned) || string.IsNullOrEmpty(attribute)) return false;

            var prefix = attribute + ";range=";
            // The qualifier must follow the attribute name directly; "memberOf;range=" does not
            // match attribute "member".
            if (!returned.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;

            var body = returned.Substring(prefix.Length);
            var dash = body.IndexOf('-');
            // Dash at 0 means no low bound, e.g. "range=-5", which is refused.
            if (dash <= 0 || !int.TryParse(body.Substring(0, dash), NumberStyles.None,
                CultureInfo.InvariantCulture, out low)) return false;

            var bound = body.Substring(dash + 1);
            // "member;range=1500-*" gives low 1500, last true, high 0.
            if (bound == "*")
            {
                last = true;
                return true;
            }
            // A high below low, e.g. "10-5", is refused rather than read as an empty chunk.
            return int.TryParse(bound, NumberStyles.None,
                CultureInfo.InvariantCulture, out high) && high >= low;
        }

        /// <summary>
        /// The first <see cref="MaxResolvedObjects"/> names, with <paramref name="truncated"/> set when
        /// there were more.
        /// </summary>
        internal static List<string> WithinResolveBound(List<string> dns, out bool truncated)
        {
            // Exactly MaxResolvedObjects entries is not truncated. The untruncated list is
            // returned as the same instance, not a copy.
            truncated = dns.Count > MaxResolvedObjects;
            return truncated ? dns.GetRange(0, MaxResolvedObjects) : dns;
        }

        /// <summary>
        /// True for an attribute whose integer value is a FILETIME the helpdesk reads as a date.
        /// Only exact names are given this treatment.
        /// </summary>
        internal static bool IsFileTimeAttribute(string name)
        {
            // Matched case-insensitively against the fixed set below.
            return !string.IsNullOrEmpty(name) && FileTimeAttrs.Contains(name);
        }

        /// <summary>
        /// Calendar UTC for a count of FILETIME ticks, or null to leave the value as it came off the wire.
        ///
        /// Zero or less and 9223372036854775807 read as "never", because both are the directory's own word for
        /// it - zero on an attribute that was never set, and the top of the range on an account that is not
        /// expiring.
        /// </summary>
        internal static string FormatFileTime(string raw)
        {
            // NumberStyles.Integer allows a sign, so "-1" parses and reads as never rather than
            // falling through as text.
            if (!long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var ticks)) return null;

            // long.MaxValue is checked before conversion, which would otherwise throw for it.
            if (ticks <= 0 || ticks == long.MaxValue) return "never";

            try
            {
                // Ticks past the largest DateTime throw here; that case returns null below.
                return DateTime.FromFileTimeUtc(ticks).ToString("yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture) + " UTC";
            }
            catch
            {
                // Anything that cannot be placed as a date is left as the number.
                return null;
            }
        }

        /// <summary>
        /// True for an attribute that holds a secret - a password, a password history, a managed or
        /// LAPS password, key credentials or trust secrets - whose value is never shown.
        /// </summary>
        internal static bool IsSecretAttribute(string name)
        {
            // Exact names only; LooksLikeSecret is the separate test on the name's shape.
            return !string.IsNullOrEmpty(name) && Secret.Contains(name);
        }

        /// <summary>
        /// True for an attribute whose name suggests a password ("password" or "pwd"), except the
        /// ordinary password-policy and password-state attributes.
        /// </summary>
        internal static bool LooksLikeSecret(string name)
        {
            // NotSecret is checked first, so "pwdLastSet" is not treated as a secret though it
            // contains "pwd".
            return !string.IsNullOrEmpty(name) && !NotSecret.Contains(name) &&
                (name.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("pwd", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// ms-Mcs-AdmPwdExpirationTime is listed here, so that time is hidden too, though its name
        /// holds no value word.
        /// </summary>
        private static readonly HashSet<string> Secret = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ms-Mcs-AdmPwd", "ms-Mcs-AdmPwdExpirationTime",
            "msLAPS-Password", "msLAPS-EncryptedPassword", "msLAPS-EncryptedPasswordHistory",
            "msLAPS-EncryptedDSRMPassword", "msLAPS-EncryptedDSRMPasswordHistory",
            "msDS-ManagedPassword", "msDS-ManagedPasswordPreviousId", "msDS-ManagedPasswordId",
            "msDS-KeyCredentialLink",
            "unicodePwd", "userPassword", "dBCSPwd", "lmPwdHistory", "ntPwdHistory", "supplementalCredentials",
            "trustAuthIncoming", "trustAuthOutgoing",
        };

        /// <summary>
        /// Exceptions for LooksLikeSecret only; IsSecretAttribute does not consult this set.
        /// </summary>
        private static readonly HashSet<string> NotSecret = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "pwdLastSet", "badPwdCount", "badPasswordTime", "maxPwdAge", "minPwdAge", "minPwdLength",
            "pwdHistoryLength", "pwdProperties", "lockoutThreshold", "msDS-UserPasswordExpiryTimeComputed",
        };

        /// <summary>
        /// accountExpires is here, so its top-of-range value prints as "never" through
        /// FormatFileTime.
        /// </summary>
        private static readonly HashSet<string> FileTimeAttrs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "lastLogon", "lastLogonTimestamp", "pwdLastSet", "badPasswordTime", "lockoutTime", "accountExpires",
            "msDS-LastSuccessfulInteractiveLogonTime", "msDS-LastFailedInteractiveLogonTime",
        };
    }
}
