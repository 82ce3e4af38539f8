/*
 * Holds every write the manager makes: account flags and passwords, attribute replaces, creating,
 * deleting, moving and renaming objects, deletion protection and "cannot change password" through
 * the DACL, proxy addresses, and the write half of user and group copies. A write that sets a new
 * name first runs pre-checks on form, on length against the schema's rangeUpper, and on whether
 * another object holds the name; these refuse with AdRefusalException. A check that cannot run
 * goes to Note and lets the directory decide. UPN checks ask a global-catalog connection that is
 * bound on first use and kept in _gc until DisposeNameChecks. Copy execution reports each step
 * through onStep and carries on past single failures.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders;

/// <summary>
/// Creating, deleting, renaming and moving objects; attribute writes,
/// deletion protection, the copy steps, and the name checks run before
/// a write.
/// </summary>
public partial class ActiveDirectoryManager
{
    /// <summary>
    /// userAccountControl bits: disabled 0x2, normal account 0x200, password never expires 0x10000.
    /// CreateUser adds accounts with 0x200 | 0x2 = 0x202.
    /// </summary>
    private const int UF_ACCOUNTDISABLE = 0x2;
    private const int UF_NORMAL_ACCOUNT = 0x200;
    private const int UF_DONT_EXPIRE_PASSWD = 0x10000;

    /// <summary>
    /// Access-mask bits for DACL entries. Delete | DeleteTree (0x10040) denied to Everyone is what
    /// marks an object as protected; DeleteChild on the parent goes with it.
    /// </summary>
    private const int RightDelete = 0x00010000;
    private const int RightDeleteTree = 0x00000040;
    private const int RightDeleteChild = 0x00000002;
    private const int RightControlAccess = 0x00000100;

    /// <summary>
    /// The object type of the Change Password extended right, matched and written in object ACEs by
    /// CannotChangePassword and SetCannotChangePassword.
    /// </summary>
    private static readonly Guid ChangePasswordRight = new("ab721a53-1e2f-11d0-9819-00aa0040529b");
    /// <summary>
    /// Bounds the name pre-check searches, the schema-limit read and the global-catalog connection,
    /// so that a slow check does not hold up a write for long.
    /// </summary>
    private static readonly TimeSpan PrecheckTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// _gc is null until GlobalCatalog binds. _gcReady is null until that decision is made; once
    /// set it is never asked again.
    /// </summary>
    private LdapConnection _gc;
    private bool? _gcReady;
    /// <summary>
    /// Null until SchemaLimits first runs; a failed read stores an empty dictionary, so it is not
    /// retried.
    /// </summary>
    private Dictionary<string, int> _schemaLimits;

    public void ResetPassword(string dn, string newPassword)
    {
        // AD takes unicodePwd as the password wrapped in double quotes and encoded as UTF-16LE,
        // written with Replace. It accepts this only over an encrypted connection, which Connect
        // provides by turning sealing on.
        var mod = new DirectoryAttributeModification { Name = "unicodePwd", Operation = DirectoryAttributeOperation.Replace };
        mod.Add(Encoding.Unicode.GetBytes("\"" + newPassword + "\""));
        Modify(dn, mod);
    }

    /// <summary>
    /// For example, a value of 0x202 becomes 0x200 when enabling, and 0x200 becomes 0x202 when
    /// disabling.
    /// </summary>
    public void SetEnabled(string dn, bool enabled)
        => ChangeUac(dn, uac => enabled ? uac & ~(long)UF_ACCOUNTDISABLE : uac | UF_ACCOUNTDISABLE);

    /// <summary>
    /// Returns 0 both for an absent value and for one that does not parse.
    /// </summary>
    public long ReadUac(string dn) => ReadLong(dn, "userAccountControl");

    /// <summary>
    /// Writing 0 to lockoutTime clears the lockout.
    /// </summary>
    public void Unlock(string dn) => ReplaceAttr(dn, "lockoutTime", "0");

    /// <summary>
    /// Any userAccountControl bit can be set or cleared; the value is read fresh for each call.
    /// </summary>
    public void SetUacFlag(string dn, int bit, bool on)
        => ChangeUac(dn, uac => on ? uac | bit : uac & ~(long)bit);

    private void ChangeUac(string dn, Func<long, long> change)
    {
        // ReadLong yields 0 both for a stored 0 and for a value it could not read, so 0 is treated
        // as unread and nothing is written.
        var uac = ReadLong(dn, "userAccountControl");
        if (uac == 0)
            throw new InvalidOperationException("The account's flags (userAccountControl) could not be read, so nothing was changed: writing them back would mean guessing them.");
        ReplaceAttr(dn, "userAccountControl", change(uac).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Replaces an attribute's values; no values clears it.</summary>
    public void SetAttribute(string dn, string name, IReadOnlyList<string> values)
    {
        // Runs before the write, so a change to a policy object drops the cached GPO names even if
        // the write then fails.
        InvalidateGpoNamesIfPolicy(dn);
        // Throws before anything is sent when a new logon name is malformed or already held by
        // another object.
        RefuseTakenLogonName(dn, name, values);
        var mod = new DirectoryAttributeModification { Name = name };
        // Null or empty values send a Delete with no values, which clears the whole attribute.
        if (values == null || values.Count == 0)
        {
            mod.Operation = DirectoryAttributeOperation.Delete;
        }
        else
        {
            mod.Operation = DirectoryAttributeOperation.Replace;
            foreach (var value in values) mod.Add(value);
        }
        Modify(dn, mod);
    }

    /// <summary>A new sAMAccountName or userPrincipalName is checked
    /// before it is written: its form, and whether another object holds it.</summary>
    private void RefuseTakenLogonName(string dn, string name, IReadOnlyList<string> values)
    {
        // Only the first non-empty value is checked; a null or all-empty list skips the check.
        var value = values?.FirstOrDefault(v => !string.IsNullOrEmpty(v));
        if (value == null) return;
        // The refusal names the field as "attr:<name>", for example "attr:sAMAccountName".
        var field = "attr:" + name;
        if (string.Equals(name, "sAMAccountName", StringComparison.OrdinalIgnoreCase))
        {
            // The group limit is the default. It is raised to the user limit only when the class
            // read succeeds and shows the object is not a group; a failed read keeps the group
            // limit.
            var max = AdNamePolicy.MaxGroupSam;
            try
            {
                var entry = ReadEntry(dn, "objectClass");
                if (entry != null && !GetStrings(entry, "objectClass").Contains("group", StringComparer.OrdinalIgnoreCase))
                    max = AdNamePolicy.MaxUserSam;
            }
            catch (Exception ex)
            {
                Note?.Invoke($"could not read the class of {dn} ({AdErrorMap.ShortReason(ex)}); its pre-Windows 2000 name is checked against the group limit");
            }
            // Form first, then the holder search with dn excluded, so writing an object's own
            // current name passes.
            RefuseBadSam(field, value, max);
            RefuseSamTaken(field, value, dn);
            return;
        }
        if (string.Equals(name, "userPrincipalName", StringComparison.OrdinalIgnoreCase))
            RefuseUpnTaken(field, value, dn);
    }

    /// <summary>
    /// Create a user under the given container. It is created as a
    /// normal, disabled account; the password, its options and the
    /// enabling follow once the object exists.
    /// </summary>
    public string CreateUser(string parentDn, string name, string sam, string upn,
        string password, bool enabled, NewUserDetails details = null)
        => CreateUserCore(parentDn, name, sam, upn, password, enabled,
            details ?? new NewUserDetails(),
            UF_NORMAL_ACCOUNT | UF_ACCOUNTDISABLE, null);

    /// <summary>
    /// The create path: the names are checked, the object is added with
    /// the given userAccountControl and any copied attributes, then the
    /// password is set. A failure after the add removes the account
    /// again; when that fails too, the exception names what was left.
    /// </summary>
    private string CreateUserCore(string parentDn, string name, string sam, string upn, string password, bool enabled,
        NewUserDetails details, long addUac, IReadOnlyList<KeyValuePair<string, List<object>>> copied)
    {
        // All refusals come before the add, so a refused create leaves the directory untouched.
        // The cheap local form and length checks run before the directory lookups.
        RefuseBadSam("sam", sam, AdNamePolicy.MaxUserSam);
        RefuseTooLong("name", name, "cn");
        RefuseTooLong("givenName", details.GivenName, "givenName");
        RefuseTooLong("surname", details.Surname, "sn");
        RefuseTooLong("initials", details.Initials, "initials");
        // excludeDn is null, so any holder of the name counts.
        RefuseNameTaken("name", name, parentDn, null);
        RefuseUpnTaken("upn", upn, null);
        RefuseSamTaken("sam", sam, null);

        // The CN is escaped by AdDn.EscapeRdn; the new DN is built locally and returned.
        var dn = "CN=" + EscapeRdn(name) + "," + parentDn;
        var add = new AddRequest(dn, Array.Empty<DirectoryAttribute>());
        add.Attributes.Add(new DirectoryAttribute("objectClass", new object[] { "top", "person", "organizationalPerson", "user" }));
        add.Attributes.Add(new DirectoryAttribute("sAMAccountName", sam));
        // An empty or whitespace UPN is left out of the add rather than written empty; displayName
        // always repeats the name.
        if (!string.IsNullOrWhiteSpace(upn))
            add.Attributes.Add(new DirectoryAttribute("userPrincipalName", upn));
        add.Attributes.Add(new DirectoryAttribute("displayName", name));
        if (!string.IsNullOrWhiteSpace(details.GivenName))
            add.Attributes.Add(new DirectoryAttribute("givenName", details.GivenName));
        if (!string.IsNullOrWhiteSpace(details.Surname))
            add.Attributes.Add(new DirectoryAttribute("sn", details.Surname));
        if (!string.IsNullOrWhiteSpace(details.Initials))
            add.Attributes.Add(new DirectoryAttribute("initials", details.Initials));
        // The account is added with addUac; the password, password options and enabling are
        // applied only after the object exists.
        add.Attributes.Add(new DirectoryAttribute("userAccountControl", addUac.ToString(CultureInfo.InvariantCulture)));
        // Copied attributes without values are skipped, because an LDAP add cannot carry an
        // attribute with no values.
        if (copied != null)
        {
            foreach (var attr in copied)
                if (attr.Value.Count > 0)
                    add.Attributes.Add(new DirectoryAttribute(attr.Key, attr.Value.ToArray()));
        }
        // A failed add propagates as it is; nothing has been written yet, so there is nothing to
        // undo.
        _conn.SendRequest(add);

        try
        {
            // Without a password none of the following runs: the account keeps addUac, and enabled
            // has no effect.
            if (!string.IsNullOrEmpty(password))
            {
                ResetPassword(dn, password);
                // Never-expires and must-change exclude each other here: never-expires wins, and
                // must-change writes pwdLastSet 0, which forces a change at next logon.
                if (details.PasswordNeverExpires)
                {
                    // The flag is set only when addUac does not already carry it, which saves a
                    // read-modify-write.
                    if ((addUac & UF_DONT_EXPIRE_PASSWD) == 0)
                        SetUacFlag(dn, UF_DONT_EXPIRE_PASSWD, true);
                }
                else if (details.MustChangePassword)
                {
                    SetAttribute(dn, "pwdLastSet", new[] { "0" });
                }
                if (enabled) SetEnabled(dn, true);
            }
        }
        catch (Exception ex)
        {
            // Any failure after the add deletes the new account. The thrown
            // AdPartialWriteException carries the cleanup sentence, the original failure, and the
            // DN only when the delete failed too.
            string cleanup;
            string leftOver = null;
            try
            {
                SendDelete(dn);
                cleanup = "The half-created account was removed again.";
            }
            catch (Exception deleteFailure)
            {
                cleanup = $"The account '{dn}' was created but could not be removed again " +
                          $"({AdErrorMap.ShortReason(deleteFailure)}) - it is still in the directory, disabled and without " +
                          "a password. Delete it by hand.";
                leftOver = dn;
            }
            throw new AdPartialWriteException("The account was not created:", cleanup, ex, leftOver);
        }
        return dn;
    }

    public string CreateGroup(string parentDn, string name, string sam, string scope, bool security)
    {
        // Scope maps to group-type bits: "universal" 0x8, "domainlocal" 0x4, and anything else,
        // including null, 0x2 (global). The match ignores case.
        var groupType = (scope ?? string.Empty).ToLowerInvariant() switch
        {
            "universal" => 0x8,
            "domainlocal" => 0x4,
            _ => 0x2,
        };
        // Setting the top bit marks a security group. For example, universal security becomes 0x8
        // | int.MinValue = -2147483640, which is written as that signed decimal.
        if (security) groupType |= int.MinValue;
        return CreateGroupCore(parentDn, name, sam, groupType, null);
    }

    private string CreateGroupCore(string parentDn, string name, string sam, int groupType,
        IReadOnlyList<KeyValuePair<string, List<object>>> extra)
    {
        // Groups use the group SAM limit, not the user one.
        RefuseBadSam("sam", sam, AdNamePolicy.MaxGroupSam);
        RefuseTooLong("name", name, "cn");
        RefuseNameTaken("name", name, parentDn, null);
        RefuseSamTaken("sam", sam, null);
        var dn = "CN=" + EscapeRdn(name) + "," + parentDn;
        var add = new AddRequest(dn, Array.Empty<DirectoryAttribute>());
        add.Attributes.Add(new DirectoryAttribute("objectClass", new object[] { "top", "group" }));
        add.Attributes.Add(new DirectoryAttribute("sAMAccountName", sam));
        add.Attributes.Add(new DirectoryAttribute("groupType", groupType.ToString(CultureInfo.InvariantCulture)));
        if (extra != null)
        {
            foreach (var attr in extra)
                if (attr.Value.Count > 0)
                    add.Attributes.Add(new DirectoryAttribute(attr.Key, attr.Value.ToArray()));
        }
        _conn.SendRequest(add);
        return dn;
    }

    public string CreateOu(string parentDn, string name, string description)
    {
        // OUs have no sAMAccountName; only the ou length, the description length and the name
        // clash are checked.
        RefuseTooLong("name", name, "ou");
        RefuseTooLong("description", description, "description");
        RefuseNameTaken("name", name, parentDn, null);
        var dn = "OU=" + EscapeRdn(name) + "," + parentDn;
        var add = new AddRequest(dn, Array.Empty<DirectoryAttribute>());
        add.Attributes.Add(new DirectoryAttribute("objectClass", "organizationalUnit"));
        if (!string.IsNullOrWhiteSpace(description))
            add.Attributes.Add(new DirectoryAttribute("description", description));
        _conn.SendRequest(add);
        return dn;
    }

    /// <summary>Deletes an object; a protected one or one with children is refused.</summary>
    public void Delete(string dn)
    {
        InvalidateGpoNamesIfPolicy(dn);
        // Ask returns null when the check could not run; GetValueOrDefault reads that as false, so
        // the delete is sent and the directory decides.
        if (Ask("protection", () => IsProtectedFromDeletion(dn)).GetValueOrDefault())
            throw new AdRefusalException(AdErrorMap.Protected(dn, false), null);
        // An object with children is refused up front; SendDelete sends a plain DeleteRequest.
        if (Ask("children", () => HasChildren(dn)).GetValueOrDefault())
            throw new AdRefusalException(AdErrorMap.HasChildren(dn, null), null);
        SendDelete(dn);
    }

    private void SendDelete(string dn) => _conn.SendRequest(new DeleteRequest(dn));

    /// <summary>Whether any object sits directly below dn; one entry is enough to tell.</summary>
    private bool HasChildren(string dn)
    {
        // SizeLimit 1 and "1.1" make this at most one entry with no attributes.
        var req = new SearchRequest(dn, "(objectClass=*)", SearchScope.OneLevel, new[] { "1.1" }) { SizeLimit = 1 };
        try
        {
            return ((SearchResponse)_conn.SendRequest(req)).Entries.Count > 0;
        }
        catch (DirectoryOperationException ex) when (ex.Response is SearchResponse limited && limited.ResultCode == ResultCode.SizeLimitExceeded)
        {
            return true;
        }
    }

    public string Move(string dn, string newParentDn)
    {
        InvalidateGpoNamesIfPolicy(dn);
        // The RDN is kept unchanged; only the parent changes.
        var rdn = FirstRdnPair(dn);
        // Looks for the object's name in the target container, excluding the object itself.
        RefuseNameTaken("newParent", AdDn.RdnValue(dn), newParentDn, dn);
        try
        {
            // Only an access-denied failure triggers the protection check, to replace it with a
            // clearer refusal. If the object is not protected, or the check cannot run, the
            // original exception is rethrown.
            _conn.SendRequest(new ModifyDNRequest(dn, newParentDn, rdn));
        }
        catch (DirectoryOperationException ex) when (AdErrorMap.IsAccessDenied(ex))
        {
            // A protected object cannot be moved either - say so.
            if (Ask("protection", () => IsProtectedFromDeletion(dn)).GetValueOrDefault())
                throw new AdRefusalException(AdErrorMap.Protected(dn, true), ex);
            throw;
        }
        // For example, moving "CN=A,OU=X,DC=example,DC=com" to "OU=Y,DC=example,DC=com" returns
        // "CN=A,OU=Y,DC=example,DC=com".
        return rdn + "," + newParentDn;
    }

    public string Rename(string dn, string newName)
    {
        InvalidateGpoNamesIfPolicy(dn);
        // The RDN type (CN, OU, ...) is kept; an unreadable type falls back to CN.
        var type = AdDn.RdnType(dn);
        if (type.Length == 0) type = "CN";
        var parent = AdDn.ParentOf(dn);
        if (parent.Length == 0)
            throw new ArgumentException("'" + dn + "' has no parent container, so it cannot be renamed here.");
        var attribute = type.ToLowerInvariant();
        // Length is checked only for cn and ou names; other RDN types go straight to the clash
        // check.
        if (attribute == "cn" || attribute == "ou")
            RefuseTooLong("name", newName, attribute);
        RefuseNameTaken("name", newName, parent, dn);
        // For example, renaming "CN=Old,OU=Staff,DC=example,DC=com" to "New" sends RDN "CN=New"
        // and returns "CN=New,OU=Staff,DC=example,DC=com".
        var rdn = type + "=" + EscapeRdn(newName);
        _conn.SendRequest(new ModifyDNRequest(dn, parent, rdn));
        return rdn + "," + parent;
    }

    /// <summary>
    /// A new instance is created on each access; SecurityIdentifier compares by value, so the ==
    /// tests in HasDeny still match.
    /// </summary>
    private static SecurityIdentifier Everyone => new(WellKnownSidType.WorldSid, null);

    private static SecurityIdentifier Self => new(WellKnownSidType.SelfSid, null);

    private CommonSecurityDescriptor ReadDacl(string dn)
    {
        // The flag control limits the descriptor to its DACL, so reading it and writing it back
        // leaves owner, group and SACL alone.
        var req = new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, new[] { "nTSecurityDescriptor" });
        req.Controls.Add(new SecurityDescriptorFlagControl(SecurityMasks.Dacl));
        var resp = (SearchResponse)_conn.SendRequest(req);
        if (resp.Entries.Count == 0 || !resp.Entries[0].Attributes.Contains("nTSecurityDescriptor"))
            throw new InvalidOperationException("The directory did not return a security descriptor for " + dn);
        var bytes = (byte[])resp.Entries[0].Attributes["nTSecurityDescriptor"][0];
        // Parsed as a container and as a directory-object descriptor, so that object ACEs are
        // read.
        return new CommonSecurityDescriptor(true, true, bytes, 0);
    }

    private void WriteDacl(string dn, CommonSecurityDescriptor sd)
    {
        // The whole DACL is serialized and replaced in one write, under the same DACL-only
        // control.
        var bytes = new byte[sd.BinaryLength];
        sd.GetBinaryForm(bytes, 0);
        var mod = new DirectoryAttributeModification { Name = "nTSecurityDescriptor", Operation = DirectoryAttributeOperation.Replace };
        mod.Add(bytes);
        var req = new ModifyRequest(dn, Array.Empty<DirectoryAttributeModification>());
        req.Modifications.Add(mod);
        req.Controls.Add(new SecurityDescriptorFlagControl(SecurityMasks.Dacl));
        _conn.SendRequest(req);
    }

    /// <summary>
    /// One deny ACE must hold every bit of mask; an ACE denying Delete alone does not satisfy
    /// Delete | DeleteTree.
    /// </summary>
    private static bool HasDeny(CommonSecurityDescriptor sd, SecurityIdentifier who, int mask)
    {
        foreach (var ace in sd.DiscretionaryAcl.OfType<CommonAce>())
            if (ace.AceType == AceType.AccessDenied && ace.SecurityIdentifier == who && (ace.AccessMask & mask) == mask)
                return true;
        return false;
    }

    /// <summary>
    /// Only object-type deny ACEs whose object type is present and equals right count.
    /// </summary>
    private static bool HasDeniedRight(CommonSecurityDescriptor sd, SecurityIdentifier who, Guid right)
    {
        foreach (var ace in sd.DiscretionaryAcl.OfType<ObjectAce>())
            if (ace.AceType == AceType.AccessDeniedObject && ace.SecurityIdentifier == who &&
                (ace.ObjectAceFlags & ObjectAceFlags.ObjectAceTypePresent) != 0 && ace.ObjectAceType == right)
                return true;
        return false;
    }

    /// <summary>Protected from accidental deletion: Everyone is denied
    /// Delete and Delete Subtree on the object.</summary>
    public bool IsProtectedFromDeletion(string dn)
        => HasDeny(ReadDacl(dn), Everyone, RightDelete | RightDeleteTree);

    /// <summary>
    /// Sets or clears the protection, the way the console does: the
    /// parent also denies Everyone Delete Child while any of its
    /// children is protected.
    /// </summary>
    public string SetProtectedFromDeletion(string dn, bool on)
    {
        // ParentOf returns an empty string for a DN without a parent, and the parent step is then
        // skipped.
        var parent = ParentOf(dn);
        var sd = ReadDacl(dn);
        if (on)
        {
            // The deny is merged into the DACL. The parent then gets Delete Child denied to
            // Everyone, unless it already has it.
            sd.DiscretionaryAcl.AddAccess(AccessControlType.Deny, Everyone, RightDelete | RightDeleteTree, InheritanceFlags.None, PropagationFlags.None);
            WriteDacl(dn, sd);
            if (!string.IsNullOrEmpty(parent))
            {
                var parentSd = ReadDacl(parent);
                if (!HasDeny(parentSd, Everyone, RightDeleteChild))
                {
                    parentSd.DiscretionaryAcl.AddAccess(AccessControlType.Deny, Everyone, RightDeleteChild, InheritanceFlags.None, PropagationFlags.None);
                    WriteDacl(parent, parentSd);
                }
            }
            return "protected";
        }

        // Removes exactly the Delete | DeleteTree deny for Everyone.
        sd.DiscretionaryAcl.RemoveAccess(AccessControlType.Deny, Everyone, RightDelete | RightDeleteTree, InheritanceFlags.None, PropagationFlags.None);
        WriteDacl(dn, sd);
        if (string.IsNullOrEmpty(parent)) return "unprotected";
        // The parent's Delete Child deny is removed only when no other child is known to be
        // protected. Any doubt (some protected, unreadable, too many) keeps it.
        switch (OtherProtectedChildren(parent, dn))
        {
            case ProtectedScan.None:
            {
                var parentSd = ReadDacl(parent);
                parentSd.DiscretionaryAcl.RemoveAccess(AccessControlType.Deny, Everyone, RightDeleteChild, InheritanceFlags.None, PropagationFlags.None);
                WriteDacl(parent, parentSd);
                return "unprotected";
            }
            case ProtectedScan.Some:
                return "unprotected (the parent still protects other objects, so its rule stays)";
            case ProtectedScan.Unreadable:
                return "unprotected (an object in the parent could not be checked, so its rule stays)";
            default:
                return "unprotected (too many objects in the parent to check, so its rule stays)";
        }
    }

    private ProtectedScan OtherProtectedChildren(string parent, string except)
    {
        // Asking for 251 entries against a limit of 250 tells "more than 250" apart from exactly
        // 250. The object being unprotected is among the children and counts toward that total.
        var children = PagedSearch(parent, "(objectClass=*)", SearchScope.OneLevel, new[] { "distinguishedName" }, 251);
        if (children.Count > 250) return ProtectedScan.TooMany;
        var unreadable = false;
        foreach (var child in children)
        {
            if (string.Equals(child.DistinguishedName, except, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                // Each child's DACL is a separate read. The first protected child ends the scan;
                // an unreadable one is remembered, and the scan goes on.
                if (IsProtectedFromDeletion(child.DistinguishedName)) return ProtectedScan.Some;
            }
            catch
            {
                unreadable = true;
            }
        }
        return unreadable ? ProtectedScan.Unreadable : ProtectedScan.None;
    }

    /// <summary>"User cannot change password": both Everyone and Self
    /// are denied the Change Password right.</summary>
    public bool CannotChangePassword(string dn)
    {
        // Both denies are required; a deny for only one of Everyone and Self reads as false.
        var sd = ReadDacl(dn);
        return HasDeniedRight(sd, Everyone, ChangePasswordRight) && HasDeniedRight(sd, Self, ChangePasswordRight);
    }

    public void SetCannotChangePassword(string dn, bool on)
    {
        var sd = ReadDacl(dn);
        foreach (var who in new[] { Everyone, Self })
        {
            // For each principal, every existing allow and deny object ACE for the right is
            // removed and exactly one is added. Repeated calls therefore leave a single ACE each.
            sd.DiscretionaryAcl.RemoveAccess(AccessControlType.Allow, who, RightControlAccess, InheritanceFlags.None, PropagationFlags.None,
                ObjectAceFlags.ObjectAceTypePresent, ChangePasswordRight, Guid.Empty);
            sd.DiscretionaryAcl.RemoveAccess(AccessControlType.Deny, who, RightControlAccess, InheritanceFlags.None, PropagationFlags.None,
                ObjectAceFlags.ObjectAceTypePresent, ChangePasswordRight, Guid.Empty);
            sd.DiscretionaryAcl.AddAccess(on ? AccessControlType.Deny : AccessControlType.Allow, who, RightControlAccess,
                InheritanceFlags.None, PropagationFlags.None, ObjectAceFlags.ObjectAceTypePresent, ChangePasswordRight, Guid.Empty);
        }
        WriteDacl(dn, sd);
    }

    private static string ParentOf(string dn) => AdDn.ParentOf(dn);

    public void SetProxyAddresses(string dn, IReadOnlyList<string> values)
        => SetAttribute(dn, "proxyAddresses", values);

    /// <summary>Makes an address the primary SMTP address: the old
    /// primary becomes a secondary one.</summary>
    public List<string> PromoteProxyPrimary(string dn, string address)
    {
        // Example: ["SMTP:a@x", "smtp:b@x"] with address "b@x" becomes ["smtp:a@x", "SMTP:b@x"].
        // The old primary is lowered, the secondary copy of the address is dropped, and the new
        // primary is appended.
        var values = new List<string>();
        foreach (var value in ReadMulti(dn, "proxyAddresses"))
        {
            // The prefix test is case-sensitive: only an uppercase "SMTP:" marks the primary.
            if (value.StartsWith("SMTP:", StringComparison.Ordinal))
                values.Add("smtp:" + value.Substring(5));
            else if (!value.Equals("smtp:" + address, StringComparison.OrdinalIgnoreCase))
                values.Add(value);
        }
        // Also removes the old primary when it was this same address, since it was just lowered to
        // "smtp:" and the comparison ignores case, so the address is not listed twice.
        values.RemoveAll(v => v.Equals("SMTP:" + address, StringComparison.OrdinalIgnoreCase));
        values.Add("SMTP:" + address);
        SetAttribute(dn, "proxyAddresses", values);
        return values;
    }

    /// <summary>
    /// One modification per ModifyRequest; failures propagate as DirectoryOperationException.
    /// </summary>
    private void Modify(string dn, DirectoryAttributeModification mod)
    {
        var req = new ModifyRequest(dn, Array.Empty<DirectoryAttributeModification>());
        req.Modifications.Add(mod);
        _conn.SendRequest(req);
    }

    private void ReplaceAttr(string dn, string name, string value)
    {
        var mod = new DirectoryAttributeModification { Name = name, Operation = DirectoryAttributeOperation.Replace };
        mod.Add(value);
        Modify(dn, mod);
    }

    private static string FirstRdnPair(string dn) => AdDn.FirstRdnPair(dn);

    private static string EscapeRdn(string name) => AdDn.EscapeRdn(name);

    private void InvalidateGpoNamesIfPolicy(string dn)
    {
        // A match anywhere in the DN counts, so objects below a policy container also invalidate
        // the cached names.
        if (!string.IsNullOrEmpty(dn) && dn.IndexOf("CN=Policies,CN=System,", StringComparison.OrdinalIgnoreCase) >= 0)
            InvalidateGpoNames();
    }

    /// <summary>
    /// The write half of copying a user: the new account, its copied
    /// attributes, the password permission, memberships and the primary
    /// group. Each step is reported as it is taken.
    /// </summary>
    internal void ExecuteCopyUser(AdCopyPolicy.CopyUserPlan plan, string password,
        Action<AdCopyPolicy.CopyStep> onStep, Func<Exception, bool> connectionLost)
    {
        // Any failure here throws before a single step is reported, including the cleanup outcome
        // carried by AdPartialWriteException.
        var newDn = CreateUserCore(plan.ParentDn, plan.Name, plan.Sam, plan.Upn, password,
            plan.Enabled, new NewUserDetails
            {
                GivenName = plan.GivenName ?? string.Empty, Surname = plan.Surname ?? string.Empty, Initials = plan.Initials ?? string.Empty,
                MustChangePassword = plan.MustChange, PasswordNeverExpires = plan.NeverExpires,
            }, plan.AddUac, plan.Attributes);
        onStep(new AdCopyPolicy.CopyStep
        {
            Step = "create", Result = "ok", Target = newDn, Name = plan.Name,
            Reason = plan.HasPassword ? string.Empty : "no-password",
        });
        // The attribute step reports how many attributes went into the add and which ones the plan
        // had already set aside.
        onStep(AdCopyPolicy.AttributesStep(newDn, plan.Attributes.Count, plan.AttributesFailed));
        if (plan.NotCopyable.Count > 0)
            onStep(new AdCopyPolicy.CopyStep { Step = "attributes", Result = "skipped", Target = newDn,
                                               Name = string.Join(",", plan.NotCopyable), Reason = "not-copyable" });
        if (plan.CannotChange)
        {
            // A failure here is reported as a failed step rather than thrown, so memberships are
            // still copied.
            try
            {
                SetCannotChangePassword(newDn, true);
                onStep(new AdCopyPolicy.CopyStep { Step = "cannot-change-password", Result = "ok", Target = newDn });
            }
            catch (Exception ex)
            {
                onStep(Failed("cannot-change-password", newDn, string.Empty, ex,
                    connectionLost, StepError("set-cannot-change-password", ex, ("dn", newDn))));
            }
        }
        // Memberships come before the primary group. SetPrimaryGroup adds the membership itself
        // only when the account is not yet listed in the group.
        CopyMemberships(newDn, plan.Groups, onStep, connectionLost);
        if (plan.Primary != null)
            CopyPrimaryGroup(newDn, plan.Primary, onStep, connectionLost);
    }

    /// <summary>
    /// The write half of copying a group: the new group, its memberships
    /// and, last, its members in batches.
    /// </summary>
    internal void ExecuteCopyGroup(AdCopyPolicy.CopyGroupPlan plan,
        Action<AdCopyPolicy.CopyStep> onStep, Func<Exception, bool> connectionLost)
    {
        // A failed group create throws; nothing else has been written at that point.
        var newDn = CreateGroupCore(plan.ParentDn, plan.Name, plan.Sam, plan.GroupType, plan.Attributes);
        onStep(new AdCopyPolicy.CopyStep { Step = "create", Result = "ok", Target = newDn, Name = plan.Name });
        CopyMemberships(newDn, plan.Groups, onStep, connectionLost);
        // AddMembersInBatches receives the batch write, the single-member write, the stop test and
        // the error text builder; the member-less text is used when no single member is named.
        if (plan.Members != null && plan.Members.Count > 0)
            AdCopyPolicy.AddMembersInBatches(newDn, plan.Members,
                batch => AddMembers(newDn, batch), member => AddMember(newDn, member),
                ex => StopsCopy(ex, connectionLost),
                (member, ex) => member == null
                    ? StepError("add-member", ex, ("dn", newDn))
                    : StepError("add-member", ex, ("dn", newDn), ("member", member)),
                onStep, AdCopyPolicy.MemberBatchSize, AdCopyPolicy.MaxFailedMembers);
    }

    /// <summary>
    /// The planned memberships, one step each: one failing does not take
    /// the others with it.
    /// </summary>
    private void CopyMemberships(string newDn, IReadOnlyList<AdCopyPolicy.PlannedGroup> groups,
                                 Action<AdCopyPolicy.CopyStep> onStep, Func<Exception, bool> connectionLost)
    {
        // Each planned group is one step. A skip is reported with its reason, and a failure is
        // reported without stopping the loop.
        foreach (var g in groups)
        {
            if (g.Skip != null)
            { onStep(new AdCopyPolicy.CopyStep { Step = "member-of", Result = "skipped", Target = g.Dn, Name = g.Name, Reason = g.Skip }); continue; }
            try
            {
                // AddMember's own answer - whether a membership was
                // written this time - keeps an existing one from
                // reporting "added".
                var added = AddMember(g.Dn, newDn);
                // AddMember's false, meaning the account was already a member, is reported as
                // "already" rather than "ok".
                onStep(new AdCopyPolicy.CopyStep { Step = "member-of", Result = added ? "ok" : "already", Target = g.Dn, Name = g.Name });
            }
            catch (Exception ex)
            {
                onStep(Failed("member-of", g.Dn, g.Name, ex, connectionLost,
                    StepError("add-member", ex, ("dn", g.Dn), ("member", newDn))));
            }
        }
    }

    /// <summary>
    /// The primary group, taken over from the template.
    /// </summary>
    private void CopyPrimaryGroup(string newDn, AdCopyPolicy.PlannedPrimary primary,
                                  Action<AdCopyPolicy.CopyStep> onStep, Func<Exception, bool> connectionLost)
    {
        // A skip is reported with its reason. An unresolved DN is reported as failed, naming the
        // template's RID. Only a resolved group is written.
        if (primary.Skip != null)
        { onStep(new AdCopyPolicy.CopyStep { Step = "primary-group", Result = "skipped", Target = primary.Dn ?? string.Empty, Name = primary.Name, Reason = primary.Skip }); return; }
        if (primary.Dn == null)
        { onStep(new AdCopyPolicy.CopyStep { Step = "primary-group", Result = "failed", Name = primary.Name,
                                             Error = "The primary group of the template (RID " + primary.Rid.ToString(CultureInfo.InvariantCulture) + ") could not be found, so it was not copied." }); return; }
        // Collects the memberships SetPrimaryGroup writes, so that a failed step can still report
        // them.
        var added = new List<string>();
        try
        {
            SetPrimaryGroup(newDn, primary.Dn, added, out var previousNotKept);
            // previousNotKept, when set, supplies the group that could not be kept and the short
            // reason.
            onStep(AdCopyPolicy.PrimaryStep(primary, added, previousNotKept?.Group,
                previousNotKept == null ? null : AdErrorMap.ShortReason(previousNotKept.Value.Error)));
        }
        catch (Exception ex)
        {
            // The failed step carries the memberships already added before the failure.
            var failed = Failed("primary-group", primary.Dn, primary.Name, ex, connectionLost,
                StepError("set-primary-group", ex, ("dn", newDn), ("group", primary.Dn)));
            failed.MembershipsAdded = added;
            onStep(failed);
        }
    }

    /// <summary>
    /// One step carrying its failure, and whether the connection was lost.
    /// </summary>
    private static AdCopyPolicy.CopyStep Failed(string step, string target, string name,
                                                Exception ex, Func<Exception, bool> connectionLost, string error)
        => new()
        {
            Step = step,
            Result = "failed",
            Target = target,
            Name = name,
            Error = error,
            Failure = ex,
            ConnectionLost = connectionLost(ex),
        };

    /// <summary>The error map's sentence for an action and its parameters,
    /// or the exception's own message.</summary>
    private static string StepError(string action, Exception ex, params (string Key, string Value)[] parameters)
    {
        // A repeated key keeps its last value.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in parameters)
            values[key] = value;
        // Falls back to the exception's own message when the error map has no sentence for the
        // action.
        return AdErrorMap.Describe(new AdErrorMap.AdRequest(action, values), ex) ?? ex.Message;
    }

    /// <summary>Whether a failure ends the copy: a lost connection, or a
    /// busy, unavailable, down, timed-out or unreachable server.</summary>
    private static bool StopsCopy(Exception ex, Func<Exception, bool> connectionLost)
    {
        // A lost connection stops the copy first. An exception whose code AdErrorMap cannot read
        // does not stop it.
        if (connectionLost(ex)) return true;
        if (!AdErrorMap.TryRead(ex, out var code, out _)) return false;
        // The result codes listed here are the ones the summary names; any other code lets the
        // copy continue.
        return code == 51 || code == 52 || code == 81 || code == 85 || code == 91;
    }

    /// <summary>The attribute write behind one batch of member additions.</summary>
    private void AddMembers(string groupDn, IReadOnlyList<string> members)
    {
        // All members go into one Modify, which the directory applies all or nothing, so a single
        // bad member fails the whole batch.
        var op = new DirectoryAttributeModification { Name = "member", Operation = DirectoryAttributeOperation.Add };
        foreach (var m in members) op.Add(m);
        Modify(groupDn, op);
    }

    /// <summary>The first object other than excludeDn that the search
    /// finds, or null. At most two are asked for.</summary>
    private static string FirstOtherHolder(LdapConnection conn, string baseDn, string filter, SearchScope scope,
                                           string excludeDn, bool domainScope)
    {
        // SizeLimit 2 is enough to find one holder besides excludeDn. The DomainScope control
        // keeps the server from generating referrals to other domains.
        var req = new SearchRequest(baseDn, filter, scope, new[] { "1.1" }) { SizeLimit = 2 };
        if (domainScope)
            req.Controls.Add(new SearchOptionsControl(SearchOption.DomainScope));
        SearchResultEntryCollection entries;
        try
        {
            // Bounded by PrecheckTimeout (15 seconds).
            entries = ((SearchResponse)conn.SendRequest(req, PrecheckTimeout)).Entries;
        }
        catch (DirectoryOperationException ex) when (ex.Response is SearchResponse limited && limited.ResultCode == ResultCode.SizeLimitExceeded)
        {
            entries = limited.Entries;
        }
        // SameDn ignores case and never matches a null or empty DN, so with excludeDn null the
        // first entry found is the holder.
        foreach (SearchResultEntry e in entries)
            if (!SameDn(e.DistinguishedName, excludeDn))
                return e.DistinguishedName;
        return null;
    }

    /// <summary>
    /// The SAM is escaped for the filter and searched across the whole domain.
    /// </summary>
    internal string SamHolder(string sam, string excludeDn)
        => FirstOtherHolder(_conn, BaseDn, "(sAMAccountName=" + AdReadPolicy.EscapeFilterValue(sam) + ")",
            SearchScope.Subtree, excludeDn, true);

    /// <summary>UPNs are unique forest-wide, so the global catalog is
    /// asked when there is one; otherwise this domain.</summary>
    internal string UpnHolder(string upn, string excludeDn)
    {
        // The UPN is escaped for the filter.
        var filter = "(userPrincipalName=" + AdReadPolicy.EscapeFilterValue(upn) + ")";
        var gc = GlobalCatalog();
        if (gc == null)
            return FirstOtherHolder(_conn, BaseDn, filter, SearchScope.Subtree, excludeDn, true);
        // An empty base on the global catalog searches every partition it holds; domainScope is
        // off here.
        return FirstOtherHolder(gc, string.Empty, filter, SearchScope.Subtree, excludeDn, false);
    }

    internal string NameHolder(string parentDn, string name, string excludeDn)
        => FirstOtherHolder(_conn, parentDn, "(name=" + AdReadPolicy.EscapeFilterValue(name) + ")",
            SearchScope.OneLevel, excludeDn, false);

    /// <summary>The global catalog connection, bound once when this
    /// controller is one; null when it is not or the bind failed.</summary>
    private LdapConnection GlobalCatalog()
    {
        // Decided once per manager; later calls return the stored connection or null.
        if (!_gcReady.HasValue)
        {
            try
            {
                // Only a RootDSE isGlobalCatalogReady of "TRUE" counts; any read failure means no
                // global catalog.
                _gcReady = string.Equals(ReadRootDseValue(_conn, "isGlobalCatalogReady"), "TRUE", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                _gcReady = false;
                Note?.Invoke("could not read isGlobalCatalogReady (" + AdErrorMap.ShortReason(ex) + "); logon names are checked in this domain only");
            }
            // The DNS host name is preferred when it differs from Server and is bound as fully
            // qualified; otherwise Server is bound directly.
            if (_gcReady.GetValueOrDefault())
            {
                var host = GcHostName();
                try
                {
                    _gc = host != null ? BindGlobalCatalog(host, true) : BindGlobalCatalog(Server, false);
                }
                catch (Exception ex) when (host != null)
                {
                    try
                    {
                        _gc = BindGlobalCatalog(Server, false);
                    }
                    catch (Exception retry)
                    {
                        _gcReady = false;
                        Note?.Invoke($"the global catalog on {Server} did not accept a bind ({AdErrorMap.ShortReason(ex)}; " +
                                     $"by {Server}: {AdErrorMap.ShortReason(retry)}); logon names are checked in this domain only");
                    }
                }
                catch (Exception ex)
                {
                    _gcReady = false;
                    Note?.Invoke($"the global catalog on {Server} did not accept a bind ({AdErrorMap.ShortReason(ex)}); logon names are checked in this domain only");
                }
            }
        }
        // Null when the controller is not a global catalog or every bind failed; _gcReady is then
        // false, so no rebind is tried.
        return _gc;
    }

    private LdapConnection BindGlobalCatalog(string host, bool fullyQualified)
    {
        // Port 3268 (global catalog), connection-oriented, fully qualified only when bound by the
        // DNS host name.
        var id = new LdapDirectoryIdentifier(host, 3268, fullyQualified, false);
        var conn = _cred == null ? new LdapConnection(id) : new LdapConnection(id, _cred);
        try
        {
            conn.AuthType = AuthType.Negotiate;
            conn.SessionOptions.ProtocolVersion = 3;
            conn.SessionOptions.Signing = true;
            conn.SessionOptions.Sealing = true;
            // Referrals are not chased, and every request on this connection uses PrecheckTimeout.
            conn.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
            conn.Timeout = PrecheckTimeout;
            conn.Bind();
            return conn;
        }
        catch
        {
            // Any failure disposes the new connection before rethrowing, so no half-bound
            // connection is kept.
            conn.Dispose();
            throw;
        }
    }

    /// <summary>The controller's DNS name when it differs from the server
    /// bound to; null otherwise.</summary>
    private string GcHostName()
    {
        try
        {
            var host = ReadRootDseValue(_conn, "dnsHostName");
            // Null when RootDSE names no host or names Server itself, so the caller binds Server
            // directly.
            return host.Length > 0 && !string.Equals(host, Server, StringComparison.OrdinalIgnoreCase) ? host : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The rangeUpper of the name attributes in this forest's
    /// schema, read once.</summary>
    private IReadOnlyDictionary<string, int> SchemaLimits()
    {
        // After the first call the result is reused, even when it is empty because the read
        // failed.
        if (_schemaLimits != null) return _schemaLimits;
        var limits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var schemaNc = ReadRootDseValue(_conn, "schemaNamingContext");
            if (schemaNc.Length > 0)
            {
                // One OR filter over every base-limit attribute. For names cn and sn it reads
                // "(&(objectClass=attributeSchema)(|(lDAPDisplayName=cn)(lDAPDisplayName=sn)))".
                var names = string.Concat(AdNamePolicy.BaseSchemaLimits.Keys
                    .Select(a => "(lDAPDisplayName=" + AdReadPolicy.EscapeFilterValue(a) + ")"));
                var req = new SearchRequest(schemaNc, "(&(objectClass=attributeSchema)(|" + names + "))",
                    SearchScope.OneLevel, new[] { "lDAPDisplayName", "rangeUpper" });
                foreach (SearchResultEntry e in ((SearchResponse)_conn.SendRequest(req, PrecheckTimeout)).Entries)
                {
                    var name = GetString(e, "lDAPDisplayName");
                    // Entries without a parsable rangeUpper are left out of the dictionary.
                    if (name.Length > 0 && int.TryParse(GetString(e, "rangeUpper"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var upper))
                        limits[name] = upper;
                }
            }
        }
        catch (Exception ex)
        {
            Note?.Invoke("could not read the schema limits (" + AdErrorMap.ShortReason(ex) + "); the base-schema limits apply");
        }
        _schemaLimits = limits;
        return limits;
    }

    /// <summary>The length limit of an attribute: the base schema's when
    /// the value fits it, else the forest's own.</summary>
    internal int? LimitOf(string attribute, string value)
    {
        // The schema is read only when the value is longer than the base limit. With a base limit
        // of 64, for example, a 40-character value returns 64 without any directory read, while a
        // 70-character value triggers SchemaLimits.
        var baseLimit = AdNamePolicy.LimitOf(attribute, null);
        if (baseLimit.HasValue && (value == null || value.Length <= baseLimit.Value))
            return baseLimit;
        return AdNamePolicy.LimitOf(attribute, SchemaLimits());
    }

    /// <summary>
    /// Ran is false only when the lookup threw; Holder null with Ran true means the name is free.
    /// </summary>
    private (bool Ran, string Holder) Probe(string what, Func<string> lookup)
    {
        try
        {
            return (true, lookup());
        }
        catch (Exception ex)
        {
            Note?.Invoke($"pre-check '{what}' could not run ({AdErrorMap.ShortReason(ex)}); the directory decides");
            return (false, null);
        }
    }

    /// <summary>
    /// Null means the question could not be answered; callers decide what an unknown answer means.
    /// </summary>
    private bool? Ask(string what, Func<bool> question)
    {
        try
        {
            return question();
        }
        catch (Exception ex)
        {
            Note?.Invoke($"pre-check '{what}' could not run ({AdErrorMap.ShortReason(ex)}); the directory decides");
            return null;
        }
    }

    /// <summary>
    /// A purely local check of form and length; no directory read.
    /// </summary>
    private static void RefuseBadSam(string field, string sam, int max)
    {
        var problem = AdNamePolicy.CheckSam(sam, max);
        if (problem != null)
            throw new AdRefusalException(AdErrorMap.SamInvalid(field, sam, problem), null);
    }

    private void RefuseTooLong(string field, string value, string attribute)
    {
        // An empty value is not checked.
        if (string.IsNullOrEmpty(value)) return;
        var limit = LimitOf(attribute, value);
        if (AdNamePolicy.TooLong(value, limit))
            throw new AdRefusalException(AdErrorMap.TooLong(field, limit), null);
    }

    /// <summary>
    /// Refused only when the lookup ran and found a holder; a failed lookup lets the write proceed.
    /// </summary>
    private void RefuseSamTaken(string field, string sam, string excludeDn)
    {
        var (ran, holder) = Probe("sAMAccountName", () => SamHolder(sam, excludeDn));
        if (ran && holder != null)
            throw new AdRefusalException(AdErrorMap.SamTaken(field, sam, holder), null);
    }

    private void RefuseUpnTaken(string field, string upn, string excludeDn)
    {
        if (string.IsNullOrWhiteSpace(upn)) return;
        var (ran, holder) = Probe("userPrincipalName", () => UpnHolder(upn, excludeDn));
        if (ran && holder != null)
            throw new AdRefusalException(AdErrorMap.UpnTaken(field, upn, holder), null);
    }

    private void RefuseNameTaken(string field, string name, string parentDn, string excludeDn)
    {
        // Without a parent there is no container to search, so the check is skipped.
        if (string.IsNullOrEmpty(parentDn)) return;
        var (ran, holder) = Probe("name", () => NameHolder(parentDn, name, excludeDn));
        if (ran && holder != null)
            throw new AdRefusalException(AdErrorMap.NameTaken(field, name, parentDn, holder), null);
    }

    /// <summary>
    /// Unlike the Refuse methods, the Check methods return a verdict instead of throwing: Invalid,
    /// TooLong, Taken, Free, or Unknown when the lookup could not run.
    /// </summary>
    internal AdNamePolicy.NameVerdict CheckSam(string sam, int max, string excludeDn)
    {
        var problem = AdNamePolicy.CheckSam(sam, max);
        if (problem != null) return AdNamePolicy.NameVerdict.Invalid(problem);
        return Verdict(Probe("sAMAccountName", () => SamHolder(sam, excludeDn)));
    }

    internal AdNamePolicy.NameVerdict CheckUpn(string upn, string excludeDn)
    {
        // An empty UPN is reported as an "empty" problem before any length or directory check.
        if (string.IsNullOrWhiteSpace(upn))
            return AdNamePolicy.NameVerdict.Invalid(new AdNamePolicy.SamProblem("empty", null, null));
        var limit = LimitOf("userPrincipalName", upn);
        if (AdNamePolicy.TooLong(upn, limit)) return AdNamePolicy.NameVerdict.TooLong(limit.Value);
        return Verdict(Probe("userPrincipalName", () => UpnHolder(upn, excludeDn)));
    }

    internal AdNamePolicy.NameVerdict CheckName(string parentDn, string name, string rdnAttribute, string excludeDn)
    {
        if (string.IsNullOrWhiteSpace(name))
            return AdNamePolicy.NameVerdict.Invalid(new AdNamePolicy.SamProblem("empty", null, null));
        var limit = LimitOf(rdnAttribute, name);
        if (AdNamePolicy.TooLong(name, limit)) return AdNamePolicy.NameVerdict.TooLong(limit.Value);
        // A valid name with no parent is Unknown, since no container can be searched.
        if (string.IsNullOrWhiteSpace(parentDn)) return AdNamePolicy.NameVerdict.Unknown();
        return Verdict(Probe("name", () => NameHolder(parentDn, name, excludeDn)));
    }

    private static AdNamePolicy.NameVerdict Verdict((bool Ran, string Holder) probe)
    {
        // Unknown when the probe did not run, Free when it found no holder, Taken otherwise.
        if (!probe.Ran) return AdNamePolicy.NameVerdict.Unknown();
        return probe.Holder == null ? AdNamePolicy.NameVerdict.Free() : AdNamePolicy.NameVerdict.Taken(probe.Holder);
    }

    private void DisposeNameChecks()
    {
        // A dispose failure is ignored. The stored credential is cleared together with the
        // connection, and _gcReady keeps its answer, so no new bind follows.
        try { _gc?.Dispose(); } catch { }
        _gc = null;
        _cred = null;
    }
}
