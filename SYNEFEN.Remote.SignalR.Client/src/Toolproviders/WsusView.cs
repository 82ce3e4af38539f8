using System.Collections.Generic;
using System.Linq;
using SYNEFEN.Remote.SignalR.Client.Toolproviders.WsusServer;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Column titles and rows for the WSUS view. The rows are built in the
    /// same order as the column titles.
    /// </summary>
    internal static class WsusView
    {
        /// <summary>Column titles for <c>ListUpdates</c>.</summary>
        internal static readonly List<string> UpdateColumns =
            new() { "Title", "Classification", "State", "Severity", "Kb", "Arrival", "Id" };

        /// <summary>
        /// Single-column layout shared by classification, product and group listings.
        /// </summary>
        internal static readonly List<string> NameColumns = new() { "Name" };

        /// <summary>
        /// The cell order has to match UpdateColumns one to one; reordering either list without the
        /// other shifts every column under the wrong title.
        /// </summary>
        internal static List<List<string>> UpdateRows(IEnumerable<WsusUpdate> updates) =>
            updates.Select(u => new List<string>
            {
                u.Title,
                u.Classification,
                StateToken(u),
                u.Severity,
                u.KbArticles,
                u.Arrival,
                u.Id,
            }).ToList();

        /// <summary>The approval state of an update as the listing shows it.</summary>
        internal static string StateToken(WsusUpdate u)
        {
            // Declined is checked first so a declined update never shows as approved, even if both
            // flags are set.
            if (u.IsDeclined) return "declined";
            if (u.IsApproved) return u.IsSuperseded ? "approved-superseded" : "approved";
            return u.IsSuperseded ? "notapproved-superseded" : "notapproved";
        }

        /// <summary>
        /// One single-cell row per name, in the order given; no sorting or de-duplication here.
        /// </summary>
        internal static List<List<string>> NameRows(IEnumerable<string> names) =>
            names.Select(n => new List<string> { n }).ToList();

        /// <summary>
        /// Invariant culture keeps the count free of locale group separators, so 2500 never comes
        /// out as "2,500" or "2.500".
        /// </summary>
        internal static string Count(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
