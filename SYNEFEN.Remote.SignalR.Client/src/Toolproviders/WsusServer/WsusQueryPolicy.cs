using System;
using System.Globalization;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.WsusServer
{
    /// <summary>
    /// The rules a WSUS view request is checked against, without touching the
    /// WSUS API.
    /// </summary>
    internal static class WsusQueryPolicy
    {
        /// <summary>
        /// How many rows one fetch is allowed to return. A larger result has to
        /// be narrowed by the filter; it is not paged.
        /// </summary>
        internal const int MaxRows = 2500;

        /// <summary>
        /// The refusal when more updates match than one fetch may return, or
        /// null when the count fits. Meant to be asked with the count before
        /// any update is fetched.
        /// </summary>
        internal static string? RefuseFetch(int matching)
        {
            // A count equal to MaxRows is still allowed; 2500 is fetched, 2501 is refused.
            if (matching <= MaxRows) return null;
            return string.Format(CultureInfo.InvariantCulture,
                "{0} updates match, and this tool fetches at most {1} at once. Narrow the filter - by classification, by text, or by arrival date - and the count above will tell you when it fits.",
                matching, MaxRows);
        }

        /// <summary>
        /// Normalises a requested approval state to "any", "approved",
        /// "notapproved" or "declined". Case and hyphens are ignored, and a
        /// blank value counts as "any". <c>refusal</c> is null when
        /// <paramref name="approvalState"/> is accepted, and says why otherwise.
        /// </summary>
        internal static string ApprovalToken(string? approvalState, out string? refusal)
        {
            refusal = null;
            // Hyphens are removed before matching, so "Not-Approved" and "notapproved" both give
            // "notapproved".
            var token = (approvalState ?? string.Empty).Trim().ToLowerInvariant().Replace("-", string.Empty);
            switch (token)
            {
                case "":
                case "any": return "any";
                case "approved": return "approved";
                case "notapproved": return "notapproved";
                case "declined": return "declined";
                // On refusal "any" is still returned; callers must check refusal and must not use
                // the token as it stands.
                default:
                    refusal = $"'{approvalState}' is not an approval state. Use any, approved, notapproved or declined.";
                    return "any";
            }
        }

        /// <summary>
        /// Normalises a requested arrival-date bound to UTC, refusing instead
        /// of silently ignoring one it cannot read. Blank means "no bound".
        /// </summary>
        internal static DateTime? ParseDate(string? raw, string field, out string? refusal)
        {
            refusal = null;
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // A value with no offset is taken as UTC and one with an offset is converted to UTC.
            // "2024-03-01" gives midnight UTC on that day; "2024-03-01T02:00+02:00" gives midnight
            // UTC as well.
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                return parsed;
            refusal = $"'{raw}' is not a date that can be read for {field}. Use yyyy-MM-dd.";
            return null;
        }
    }
}
