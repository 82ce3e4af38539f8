using System;
using System.Collections.Generic;
using System.Linq;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.WsusServer
{
    /// <summary>
    /// Which updates this tool will approve or decline, and which it will not.
    ///
    /// These functions decide, without involving the server, whether a request makes sense.
    ///
    /// The one rule that is never ours to break is Microsoft's licence terms:
    /// if an update carries them, the caller has to accept the licence in
    /// WSUS, and that cannot be done on their behalf from here.
    /// </summary>
    internal static class WsusWritePolicy
    {
        /// <summary>How many updates one deploy is allowed to approve.</summary>
        internal const int MaxApprovals = 100;

        /// <summary>The whole decision for one update.</summary>
        internal static string RefuseApprove(WsusUpdate update, string group, IEnumerable<string> groups)
        {
            // A missing update is checked first, so every later check can read its properties.
            if (update == null)
                return "That update is not on this server any more.";

            // The licence check comes before the group check, so an update with licence terms is
            // refused whatever group is named. A group error is reported only once the licence is
            // not in the way.
            if (update.RequiresLicenseAcceptance)
                return $"'{update.Title}' carries Microsoft Software License Terms, and they have to be accepted before it can be approved. " +
                       "This tool will not accept a licence on your behalf - do it in the WSUS console, then approve it here.";

            // Null means the approval may go ahead. Any string is the reason to give the caller.
            return RefuseGroup(group, groups);
        }

        /// <summary>
        /// A group must be one the server actually defines. Saying so before the call
        /// also says which group it was.
        /// </summary>
        internal static string RefuseGroup(string group, IEnumerable<string> groups)
        {
            // A null group list is treated as empty, so the message lists nothing instead of
            // throwing. The list is built once because both Join and Any read it.
            List<string> defined = (groups ?? Enumerable.Empty<string>()).ToList();
            if (string.IsNullOrWhiteSpace(group))
                return $"Choose which computer group this applies to: {string.Join(", ", defined)}.";

            // Matching ignores case under the current culture, so "servers" finds a group defined
            // as "Servers".
            if (!defined.Any(g => string.Equals(g, group, StringComparison.CurrentCultureIgnoreCase)))
                return $"This server has no computer group called '{group}'. It has: {string.Join(", ", defined)}.";

            return null;
        }

        /// <summary>
        /// What the caller should be asked about before an approval that would otherwise succeed: re-approving
        /// something already approved, undeclining, or approving a superseded update. Empty for a plain approval.
        /// </summary>
        internal static List<string> ApproveWarnings(WsusUpdate update, bool alreadyApprovedForGroup)
        {
            List<string> warnings = new List<string>();
            // A missing update gives an empty list rather than null. Refusing it is left to
            // RefuseApprove.
            if (update == null)
                return warnings;

            // These are short keys, not sentences. Several can apply at once, and they are always
            // added in the order already, undeclines, superseded.
            if (alreadyApprovedForGroup)
                warnings.Add("already");
            if (update.IsDeclined)
                warnings.Add("undeclines");
            if (update.IsSuperseded)
                warnings.Add("superseded");

            return warnings;
        }

        /// <summary>
        /// What to say when a selection is too large to approve in one go.
        ///
        /// <paramref name="count"/> is the whole selection rather than a slice of it.
        /// </summary>
        internal static string RefuseApproveMany(int count)
        {
            // Zero and negative counts are both treated as an empty selection.
            if (count <= 0)
                return "Nothing was selected.";

            // The limit is inclusive: 100 passes and 101 is refused.
            if (count <= MaxApprovals)
                return null;

            int seconds = 12;
            return $"{count} updates were selected, and this tool approves at most {MaxApprovals} in " +
                   $"one go - about {seconds} seconds, with no way to stop it once it starts. " +
                   "Select fewer, or set up an automatic approval rule in the WSUS console for a whole classification.";
        }

        /// <summary>Declining an update that is already declined is refused.</summary>
        internal static string RefuseDecline(WsusUpdate update)
        {
            if (update == null)
                return "That update is not on this server any more.";

            // Only an existing decline is refused, so declining an approved update passes.
            if (update.IsDeclined)
                return $"'{update.Title}' is already declined.";

            return null;
        }

        /// <summary>
        /// Null when the approval may be withdrawn. The group is checked before the approval state,
        /// and that state is read from the update as a whole, not for the named group.
        /// </summary>
        internal static string RefuseRemoveApproval(WsusUpdate update, string group, IEnumerable<string> groups)
        {
            if (update == null)
                return "That update is not on this server any more.";

            string groupError = RefuseGroup(group, groups);
            if (groupError != null)
                return groupError;

            if (!update.IsApproved)
                return $"'{update.Title}' is not approved, so there is nothing to withdraw.";

            return null;
        }

        /// <summary>Checks the update as read back after an approval; null when it reads as approved.</summary>
        internal static string VerifyApproved(WsusUpdate after)
        {
            // A failed read-back is reported as unknown, not as a failure of the write.
            if (after == null)
                return "The update could not be read back, so what happened is unknown.";

            if (!after.IsApproved)
                return "The server accepted the approval but still reports the update as not approved. " +
                       "Nothing here can say why - check it in the WSUS console before relying on it.";

            return null;
        }

        /// <summary>Checks the update as read back after a decline; null when it reads as declined.</summary>
        internal static string VerifyDeclined(WsusUpdate after)
        {
            if (after == null)
                return "The update could not be read back, so what happened is unknown.";

            if (!after.IsDeclined)
                return "The server accepted the decline but still reports the update as not declined. " +
                       "Nothing here can say why - check it in the WSUS console before relying on it.";

            return null;
        }

        /// <summary>Checks the update as read back after withdrawing an approval; null when it no longer reads as approved.</summary>
        internal static string VerifyWithdrawn(WsusUpdate after)
        {
            if (after == null)
                return "The update could not be read back, so what happened is unknown.";

            if (after.IsApproved)
                return "The approval was removed but the server still reports the update as approved. " +
                       "Nothing here can say why - check it in the WSUS console before relying on it.";

            return null;
        }
    }
}
