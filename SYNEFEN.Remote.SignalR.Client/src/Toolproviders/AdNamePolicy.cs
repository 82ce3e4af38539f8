using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// The DIRECTORY's rules for a name an account or a group is given, written down in one place
    /// for every writer.
    /// </summary>
    /// <remarks>
    /// The SAM account name is the name the whole directory routes by, and it must be unique
    /// domain-wide. It may not hold control characters or any of <see cref="SamIllegalCharacters"/>,
    /// may not end in a dot, and has a length ceiling that depends on the kind of object.
    /// </remarks>
    internal static class AdNamePolicy
    {
        /// <summary>The characters a sAMAccountName may not hold, besides control characters.</summary>
        internal const string SamIllegalCharacters = "\"/\\[]:;|=,+*?<>";

        /// <summary>The longest sAMAccountName a user or computer account is given.</summary>
        internal const int MaxUserSam = 20;

        /// <summary>
        /// The ceiling for a group's sAMAccountName, chosen by SamMaxFor when the kind is "group".
        /// </summary>
        internal const int MaxGroupSam = 256;

        /// <summary>
        /// Reason codes a refusal carries through to NameVerdict.Reason and the .reason pair.
        /// </summary>
        internal const string ReasonChars = "chars";
        internal const string ReasonTrailingDot = "trailing-dot";
        internal const string ReasonLength = "length";
        internal const string ReasonEmpty = "empty";
        internal const string ReasonRefused = "refused";

        /// <summary>The states a name check comes back as.</summary>
        internal const string StateFree = "free";
        /// <summary>
        /// The value of the state pair from ToPairs. Unknown means the check itself could not be
        /// made.
        /// </summary>
        internal const string StateTaken = "taken";
        internal const string StateInvalid = "invalid";
        internal const string StateTooLong = "too-long";
        internal const string StateUnknown = "unknown";

        /// <summary>
        /// The sAMAccountName ceiling for a kind of object: a group closes at MaxGroupSam, any
        /// other kind at MaxUserSam.
        /// </summary>
        internal static int SamMaxFor(string kind)
        {
            // Only "group", in any case and with surrounding space, gets the group ceiling. Null,
            // empty or an unknown kind gets the user ceiling.
            return string.Equals((kind ?? string.Empty).Trim(), "group", StringComparison.OrdinalIgnoreCase)
                ? MaxGroupSam
                : MaxUserSam;
        }

        /// <summary>
        /// Why a proposed sAMAccountName is refused, or null when it is acceptable: empty, holding
        /// illegal characters (each named once), ending in a dot, or longer than the ceiling.
        /// </summary>
        internal static SamProblem CheckSam(string sam, int max)
        {
            // Whitespace-only counts as empty, so "   " is refused as empty, not as characters.
            if (string.IsNullOrWhiteSpace(sam)) return new SamProblem(ReasonEmpty);
            var bad = new StringBuilder();
            foreach (var c in sam)
            {
                // Each bad character is recorded once, in order of first appearance, e.g. "a*b*c?"
                // gives "*?".
                if ((c < ' ' || SamIllegalCharacters.IndexOf(c) >= 0) && bad.ToString().IndexOf(c) < 0)
                    bad.Append(c);
            }
            // Checks run in a fixed order (characters, then the trailing dot, then length), so one
            // name reports only the first problem found.
            if (bad.Length > 0) return new SamProblem(ReasonChars, chars: bad.ToString());
            if (sam.EndsWith(".", StringComparison.Ordinal)) return new SamProblem(ReasonTrailingDot);
            // Length is counted in UTF-16 code units, and max is the ceiling passed in, not taken
            // from the kind here.
            if (sam.Length > max) return new SamProblem(ReasonLength, max);
            return null;
        }

        /// <summary>
        /// The base schema's own ceilings for the attributes a name is written into, used when
        /// the directory will not say what its schema allows.
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, int> BaseSchemaLimits =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["cn"] = 64,
                ["ou"] = 64,
                ["givenName"] = 64,
                ["sn"] = 64,
                ["initials"] = 6,
                ["displayName"] = 256,
                ["description"] = 1024,
                ["sAMAccountName"] = 256,
                ["userPrincipalName"] = 1024,
            };

        /// <summary>
        /// The ceiling to apply to an attribute, preferring the directory's own answer over the
        /// base schema's published one. Null when neither knows the name: the rule is then left
        /// out rather than guessed.
        /// </summary>
        internal static int? LimitOf(string attribute, IReadOnlyDictionary<string, int> schema)
        {
            int fromDirectory;
            // A directory answer of zero or less is ignored and the base schema is used, so a bad
            // schema reading cannot refuse every value.
            if (schema != null && schema.TryGetValue(attribute, out fromDirectory) && fromDirectory > 0)
                return fromDirectory;
            int fromBase;
            // Null means no rule, and TooLong then never refuses.
            return BaseSchemaLimits.TryGetValue(attribute, out fromBase) ? (int?)fromBase : null;
        }

        /// <summary>True when a value is longer than its rule allows. No rule, no refusal.</summary>
        internal static bool TooLong(string value, int? max)
        {
            // An empty or null value is never too long, whatever the ceiling.
            return max.HasValue && !string.IsNullOrEmpty(value) && value.Length > max.Value;
        }

        /// <summary>The verdict as key/value pairs: the state under key, and .obj, .max and .reason when set.</summary>
        internal static List<KeyValuePair<string, string>> ToPairs(string key, NameVerdict verdict)
        {
            // The state pair is always first; .obj, .max and .reason follow only when set. An
            // empty holder is still added here, unlike AdError.
            var pairs = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(key, verdict.State),
            };
            if (verdict.Holder != null) pairs.Add(new KeyValuePair<string, string>(key + ".obj", verdict.Holder));
            if (verdict.Max.HasValue)
                pairs.Add(new KeyValuePair<string, string>(
                    key + ".max", verdict.Max.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            if (verdict.Reason != null) pairs.Add(new KeyValuePair<string, string>(key + ".reason", verdict.Reason));
            return pairs;
        }

        /// <summary>
        /// The characters, separated by spaces, with control characters written as U+XXXX so the
        /// helpdesk can see them.
        /// </summary>
        internal static string Printable(string chars)
        {
            // A tab comes out as "U+0009". Characters at or above 0x20, including DEL, are printed
            // as they are.
            return string.Join(" ", chars.Select(c =>
                c >= 0x20 ? c.ToString() : "U+" + ((int)c).ToString("X4", System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Why a proposed name is refused, separated from the text shown.
        /// </summary>
        internal sealed class SamProblem
        {
            /// <summary>
            /// Max is set only for a length problem, and Chars only for a characters problem.
            /// </summary>
            internal SamProblem(string reason, int? max = null, string chars = null)
            {
                Reason = reason;
                Max = max;
                Chars = chars;
            }

            public string Reason { get; }
            public int? Max { get; }
            public string Chars { get; }
        }

        /// <summary>
        /// What came back for a proposed name.
        /// </summary>
        internal sealed class NameVerdict
        {
            /// <summary>
            /// Holder is set only for taken, and Max only for too-long or a length-invalid verdict.
            /// </summary>
            internal NameVerdict(string state, string holder = null, int? max = null, string reason = null)
            {
                State = state;
                Holder = holder;
                Max = max;
                Reason = reason;
            }

            public string State { get; }
            /// <summary>The named account that already holds the name, when there is one.</summary>
            public string Holder { get; }
            public int? Max { get; }
            public string Reason { get; }

            /// <summary>
            /// The static constructors below are the only ways callers build a verdict, which keeps
            /// state and fields consistent.
            /// </summary>
            internal static NameVerdict Free() => new NameVerdict(StateFree);

            /// <summary>
            /// The check could not be made. Answered as a verdict rather than thrown, so a caller
            /// typing in a live form is not shown an error for it.
            /// </summary>
            internal static NameVerdict Unknown() => new NameVerdict(StateUnknown);

            /// <summary>
            /// The holder is kept as given, so a null holder leaves out the .obj pair.
            /// </summary>
            internal static NameVerdict Taken(string holder) => new NameVerdict(StateTaken, holder: holder);
            /// <summary>
            /// A too-long verdict is a separate state from invalid with the length reason, though
            /// both carry a ceiling.
            /// </summary>
            internal static NameVerdict TooLong(int max) => new NameVerdict(StateTooLong, max: max);
            /// <summary>
            /// The characters the problem found are not carried over; only the reason and the
            /// ceiling reach the verdict.
            /// </summary>
            internal static NameVerdict Invalid(SamProblem problem) =>
                new NameVerdict(StateInvalid, max: problem.Max, reason: problem.Reason);
        }
    }
}
