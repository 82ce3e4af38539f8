using System;
using System.Globalization;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// The arithmetic and the sentences for an account's primary group, split out so a test can
    /// pin the relationship, the refusals and the wording without having to build a directory.
    /// </summary>
    /// <remarks>
    /// An account does not hold a link to its primary group. It holds a number: the group's RID,
    /// which only means something within the account's own domain. Whether a group is somebody's
    /// primary group is therefore a matter of comparing the account's SID and the group's SID.
    /// </remarks>
    internal static class AdPrimaryGroup
    {
        /// <summary>
        /// groupType: the high bit marks a SECURITY group as opposed to a distribution one.
        /// </summary>
        internal const long GroupTypeSecurity = 0x80000000L;

        /// <summary>
        /// The domain part of a SID, or null when the text is not an account SID at all (an
        /// empty string, a group name passed by mistake, or a shorter well-known shape).
        /// </summary>
        internal static string DomainSidOf(string sid)
        {
            // Checked first, so a value like "S-1-5-18" is refused rather than cut at its last
            // dash.
            if (!IsAccountSid(sid)) return null;
            // Everything before the last dash is the domain: "S-1-5-21-1-2-3-513" gives
            // "S-1-5-21-1-2-3".
            var cut = sid.LastIndexOf('-');
            return sid.Substring(0, cut);
        }

        /// <summary>
        /// The RID part of a SID, or -1 when there is no valid one to be had.
        /// </summary>
        internal static long RidOf(string sid)
        {
            // -1 stands for no RID, so callers test for a value of zero or less.
            if (!IsAccountSid(sid)) return -1;
            var cut = sid.LastIndexOf('-');
            var rid = sid.Substring(cut + 1);
            // The validated SID is all digits, but a RID beyond long range still fails to parse
            // and gives -1.
            long value;
            // NumberStyles.None allows no sign or space. The digit check in IsAccountSid already
            // enforces that.
            if (!long.TryParse(rid, NumberStyles.None,
                    CultureInfo.InvariantCulture, out value)) return -1;
            return value;
        }

        /// <summary>
        /// The SID of the account's primary group: the account's own domain with the stored RID,
        /// or null when either end cannot be worked out safely. A RID of zero or less is refused
        /// rather than turned into a plausible-looking SID.
        /// </summary>
        internal static string GroupSid(string accountSid, long primaryGroupId)
        {
            // Refused before the SID is looked at, so a RID of 0 never produces "domain-0".
            if (primaryGroupId <= 0) return null;
            var domain = DomainSidOf(accountSid);
            if (domain == null) return null;
            // e.g. account "S-1-5-21-1-2-3-1105" with RID 513 gives "S-1-5-21-1-2-3-513".
            return domain + "-" + primaryGroupId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True when a group is the account's primary group, judged as a comparison of two SIDs.
        /// </summary>
        internal static bool IsPrimaryGroupOf(string accountSid, long primaryGroupId, string groupSid)
        {
            // Null on either side is never a match, so an unreadable SID never marks a group as
            // primary.
            var derived = GroupSid(accountSid, primaryGroupId);
            return derived != null
                && groupSid != null
                && string.Equals(derived, groupSid, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The message for refusing to drop an account from its primary group.
        /// </summary>
        /// <param name="groupName">The named group.</param>
        /// <param name="memberName">The named account.</param>
        /// <returns>The sentence.</returns>
        internal static string RefuseRemovePrimary(string groupName, string memberName)
        {
            // Blank names fall back to generic words so the sentence still reads.
            var group = Name(groupName, "this group");
            var member = Name(memberName, "that account");
            return $"'{group}' is the primary group of '{member}'. Windows does not allow an account to be " +
                   "removed from its primary group. Make a different group the primary group first - the " +
                   "membership can be removed once it is no longer the primary one. Nothing was changed.";
        }

        /// <summary>
        /// The message for making a group the primary group of an account, or null when the
        /// change may go ahead: the group has a usable SID in the account's domain and it is a
        /// security group.
        /// </summary>
        /// <param name="accountSid">The account's own SID, "" when the directory would not show it.</param>
        /// <param name="groupSid">The named group's own SID, "" when the directory would not show it.</param>
        /// <param name="groupType">The named group's groupType, 0 when unknown.</param>
        /// <param name="groupName">The named group's name, used for the words only.</param>
        internal static string RefuseSetPrimary(string accountSid, string groupSid, long groupType, string groupName)
        {
            var group = Name(groupName, "that group");
            // Checked first, so a blank group SID is reported against the group, not as a domain
            // mismatch.
            if (RidOf(groupSid) <= 0)
                return $"'{group}' has no usable SID, so it cannot be made a primary group. Nothing was changed.";

            // Both are known to be account SIDs only for the group here; the account SID may still
            // be unusable.
            var accountDomain = DomainSidOf(accountSid);
            var groupDomain = DomainSidOf(groupSid);
            // Tested before the domain comparison, because comparing a null domain would read as a
            // different domain.
            if (accountDomain == null)
                return "That account has no usable SID, so its primary group cannot be changed. Nothing was changed.";
            if (!string.Equals(accountDomain, groupDomain, StringComparison.OrdinalIgnoreCase))
                return $"'{group}' is in a different domain. A primary group is stored as a number that only " +
                       "means anything inside the account's own domain, so it has to be a group from that " +
                       "domain. Nothing was changed.";

            // groupType 0 (unknown) has no security bit, so an unknown type is refused as a
            // distribution group.
            if ((groupType & GroupTypeSecurity) == 0)
                return $"'{group}' is a distribution group. Only a security group can be a primary group. " +
                       "Nothing was changed.";
            // Null means go ahead. The checks run in order: SID, then domain, then group type.
            return null;
        }

        /// <summary>
        /// The message when the account being changed is not an account at all - a group, an
        /// organisational unit or a contact has no primary group. Null when it is an account.
        /// </summary>
        internal static string RefuseNotAnAccount(bool hasUserClass, string accountName)
        {
            // Null means it is an account, matching the other Refuse methods, where null allows
            // the change.
            if (hasUserClass) return null;
            var account = Name(accountName, "that object");
            return $"'{account}' is not a user or computer account. Only an account has a primary group - a " +
                   "group, an organisational unit or a contact has no such attribute. Nothing was changed.";
        }

        /// <summary>
        /// The message when the primary group write failed, saying whether an ordinary membership
        /// was added first and left in place.
        /// </summary>
        internal static string ReportPrimaryWriteFailed(
            string groupName, string accountName, bool membershipWasAdded, string directoryMessage)
        {
            var group = Name(groupName, "that group");
            var account = Name(accountName, "that account");
            // The directory text is trimmed, and the sentence adds its own final full stop after
            // it.
            var cause = string.IsNullOrWhiteSpace(directoryMessage)
                ? "the directory refused it"
                : directoryMessage.Trim();
            var reason = $"The primary group of '{account}' was NOT changed to '{group}': {cause}.";
            // Only this case says what was left behind; otherwise the sentence claims nothing
            // changed except the failed write.
            if (membershipWasAdded)
                reason += $" '{account}' was added as an ordinary member of '{group}' first, because a primary group " +
                          "has to be a membership before it can be a primary group, and that membership was left in " +
                          "place rather than removed inside a failed operation. Remove it by hand if it was not wanted.";
            return reason;
        }

        private static bool IsAccountSid(string sid)
        {
            if (string.IsNullOrWhiteSpace(sid)) return false;
            var parts = sid.Split('-');
            // Five parts is the least that still leaves a domain after the RID is cut off;
            // "S-1-5-18" has four and is refused.
            if (parts.Length < 5) return false; // S-1-authority-subauthority-RID at the very least
            if (!string.Equals(parts[0], "S", StringComparison.OrdinalIgnoreCase)) return false;
            for (var i = 1; i < parts.Length; i++)
            {
                // An empty part, from a doubled or trailing dash, makes the SID unusable.
                if (parts[i].Length == 0) return false;
                foreach (var ch in parts[i])
                {
                    // Only ASCII digits pass, so a hex authority or a sign is refused.
                    if (ch < '0' || ch > '9') return false;
                }
            }
            return true;
        }

        private static string Name(string value, string fallback)
        {
            // Trimmed, so a padded name prints without its padding.
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }
    }
}
