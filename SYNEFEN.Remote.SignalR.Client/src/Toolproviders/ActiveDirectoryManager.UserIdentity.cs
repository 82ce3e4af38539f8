/*
 * Changes memberships and primary groups. AddMember and RemoveMember write the group's member
 * attribute through MemberOp and turn the directory's "already a member" and "not a member" errors
 * into a false result. RemoveMember first reads both objects, because a primary group is held in
 * the account's primaryGroupID rather than in member, and removing it is refused. SetPrimaryGroup
 * works in a fixed order: validate, make the account a member, write primaryGroupID, then re-add
 * the previous primary group as an ordinary membership. Every membership it writes is recorded in
 * the caller's collection so that a copy can report it.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders;

/// <summary>
/// Memberships and primary groups.
/// </summary>
public partial class ActiveDirectoryManager
{
    /// <summary>Adds a member; false when it already was one.</summary>
    public bool AddMember(string groupDn, string memberDn)
    {
        // Only the error that AdErrorMap reads as "already a member" is caught; every other
        // failure propagates.
        try
        {
            MemberOp(groupDn, memberDn, DirectoryAttributeOperation.Add);
            return true;
        }
        catch (DirectoryOperationException ex) when (AdErrorMap.IsAlreadyMember(ex))
        {
            return false;
        }
    }

    /// <summary>Removes a member; false when it was none. The account's
    /// primary group cannot be removed this way.</summary>
    public bool RemoveMember(string groupDn, string memberDn)
    {
        // Runs before the write and throws InvalidOperationException when groupDn is the member's
        // primary group.
        RefusePrimaryGroupRemoval(groupDn, memberDn);
        try
        {
            MemberOp(groupDn, memberDn, DirectoryAttributeOperation.Delete);
            return true;
        }
        catch (DirectoryOperationException ex) when (AdErrorMap.IsNotMember(ex))
        {
            return false;
        }
    }

    private void RefusePrimaryGroupRemoval(string groupDn, string memberDn)
    {
        SearchResultEntry member, group;
        long rid;
        // When a read fails, an object is missing or primaryGroupID is 0 (absent), the check is
        // skipped and the directory's own answer stands.
        try
        {
            member = ReadEntry(memberDn, "objectSid", "primaryGroupID", "name");
            if (member == null) return;
            rid = GetLong(member, "primaryGroupID");
            if (rid <= 0) return;
            group = ReadEntry(groupDn, "objectSid", "name");
            if (group == null) return;
        }
        catch (DirectoryException)
        {
            return;
        }
        // Decided from the member's SID, its primaryGroupID RID and the group's SID.
        if (AdPrimaryGroup.IsPrimaryGroupOf(GetSid(member), rid, GetSid(group)))
            throw new InvalidOperationException(AdPrimaryGroup.RefuseRemovePrimary(GetString(group, "name"), GetString(member, "name")));
    }

    /// <summary>
    /// Public overload that discards previousNotKept.
    /// </summary>
    public string SetPrimaryGroup(string accountDn, string groupDn, ICollection<string> membershipsAdded = null)
        => SetPrimaryGroup(accountDn, groupDn, membershipsAdded, out _);

    /// <summary>
    /// Makes a group the account's primary group. The account is made a
    /// member first when it is not one, and the previous primary group
    /// is kept as an ordinary membership. previousNotKept names that
    /// group and the failure when keeping it failed.
    /// </summary>
    internal string SetPrimaryGroup(string accountDn, string groupDn, ICollection<string> membershipsAdded,
                                    out (string Group, Exception Error)? previousNotKept)
    {
        previousNotKept = null;
        // memberOf and objectClass are read here for the membership test and the account check
        // below.
        var account = ReadEntry(accountDn, "objectSid", "primaryGroupID", "memberOf", "name", "objectClass");
        if (account == null) throw new InvalidOperationException("'" + accountDn + "' was not found.");
        var group = ReadEntry(groupDn, "objectSid", "groupType", "name");
        if (group == null) throw new InvalidOperationException("'" + groupDn + "' was not found.");

        var accountSid = GetSid(account);
        var groupSid = GetSid(group);
        var accountName = GetString(account, "name");
        var groupName = GetString(group, "name");
        var currentRid = GetLong(account, "primaryGroupID");

        var notAccount = AdPrimaryGroup.RefuseNotAnAccount(
            GetStrings(account, "objectClass").Contains("user", StringComparer.OrdinalIgnoreCase), accountName);
        if (notAccount != null) throw new InvalidOperationException(notAccount);
        var refusal = AdPrimaryGroup.RefuseSetPrimary(accountSid, groupSid, GetLong(group, "groupType"), groupName);
        if (refusal != null) throw new InvalidOperationException(refusal);
        // When the group is already primary, a message is returned and nothing is written.
        if (AdPrimaryGroup.IsPrimaryGroupOf(accountSid, currentRid, groupSid))
            return $"'{groupName}' is already the primary group of '{accountName}'. Nothing was changed.";

        // The previous primary group is resolved before the write, while primaryGroupID still
        // names it, so that it can be re-added afterwards.
        var previous = PrimaryGroupOf(account);
        var wasMember = RangedValues(account, accountDn, "memberOf").Any(d => SameDn(d, groupDn));
        // A group is recorded only when AddMember reports a new membership; membershipsAdded may
        // be null, in which case nothing is recorded.
        if (!wasMember && AddMember(groupDn, accountDn) && membershipsAdded != null)
            membershipsAdded.Add(groupDn);

        // The group SID's RID is written as an invariant decimal string.
        var rid = AdPrimaryGroup.RidOf(groupSid);
        try
        {
            ReplaceAttr(accountDn, "primaryGroupID", rid.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            // !wasMember tells the report that a membership was added before the failed write and
            // is still in place.
            throw new InvalidOperationException(AdPrimaryGroup.ReportPrimaryWriteFailed(groupName, accountName, !wasMember, ex.Message), ex);
        }

        var kept = string.Empty;
        if (previous?.Group != null && previous.Group.Dn.Length > 0)
        {
            // memberOf is read again after the write, now that the previous group is no longer the
            // primary one, to see whether it is already listed.
            if (!ReadDnValued(accountDn, "memberOf").Any(d => SameDn(d, previous.Group.Dn)))
            {
                try
                {
                    if (AddMember(previous.Group.Dn, accountDn) && membershipsAdded != null)
                        membershipsAdded.Add(previous.Group.Dn);
                }
                catch (Exception ex)
                {
                    // The primary-group change is kept; the failure is returned as a message and
                    // through previousNotKept rather than thrown.
                    previousNotKept = (previous.Group.Name, ex);
                    return $"'{groupName}' is now the primary group of '{accountName}', but the " +
                           $"previous primary group '{previous.Group.Name}' could not be kept as an " +
                           $"ordinary membership ({ex.Message}). Check that membership before the " +
                           "account is used.";
                }
            }
            kept = " '" + previous.Group.Name + "' is still an ordinary membership - nothing was removed.";
        }
        return $"'{groupName}' is now the primary group of '{accountName}'." + kept;
    }

    private void MemberOp(string groupDn, string memberDn, DirectoryAttributeOperation op)
    {
        // A single-value modification of member; Add or Delete comes from the caller.
        var mod = new DirectoryAttributeModification { Name = "member", Operation = op };
        mod.Add(memberDn);
        Modify(groupDn, mod);
    }
}
