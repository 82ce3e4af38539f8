/*
 * Builds the change-log entries that record directory operations. PlanFor decides which attributes
 * of the target are read before and after a request. DescribeBegin fills an entry's object,
 * changes and notes from the request parameters and that earlier snapshot, and DescribeSuccess, or
 * Apply of a Classify outcome, completes it once the result is known. Copies of users and groups
 * get a begin description from a copy plan, a result entry from CopyAccountResult or
 * CopyAccountFailed, and extra entries per follow-up step from CopyStepLines. The later steps look
 * up and edit the Changes list the begin step made, so they rely on it having run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SYNEFEN.Remote.SignalR.Client.Audit;

// Describes the change a validated request makes: what it is about, what was changed, what
// the values were BEFORE, and what the object is called AFTER. A secret is never part of the
// before/after values: an operation that sets a credential is recorded without the secret.

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Holds only constants and a read-only list, so every method works solely on the entry,
    /// parameters and snapshots passed in.
    /// </summary>
    internal static class AdChangeDescriber
    {
        /// <summary>
        /// Attribute name under which the ACL-based settings (protected from deletion, cannot
        /// change password) are recorded; their values are written as name=true/false strings by
        /// State, not as the descriptor itself.
        /// </summary>
        internal const string DescriptorAttribute = "nTSecurityDescriptor";

        // The first words of the warning printed when a new organizational unit could not be
        // protected; the reason that follows them varies.
        internal const string OuNotProtectedPrefix = "Warning: the organizational unit was created, but it could not be protected from accidental deletion";

        /// <summary>
        /// Code given to an error sentence that ends with the [confirm:allowNoPassword] suffix;
        /// SplitMarker strips the suffix and reports this code in its place.
        /// </summary>
        internal const string ConfirmCode = "confirm:allowNoPassword";

        /// <summary>
        /// Read instructions for a snapshot: Dn is the object to read, null for creates and copies;
        /// Attributes are read before the write and PostRead after it.
        /// </summary>
        internal sealed class Plan
        {
            public string Dn { get; set; }
            public List<string> Attributes { get; } = new List<string>();
            public List<string> PostRead { get; } = new List<string>();

            /// <summary>
            /// Set for membership changes so that the snapshot can tell whether this member was
            /// already there, which ChangesOf turns into the before value of member.
            /// </summary>
            public string MemberToCheck { get; set; }
            /// <summary>
            /// Each flag asks for one derived fact that ChangesOf uses: ReadProtection for
            /// set-protected, ReadCannotChangePassword for set-cannot-change-password,
            /// CountMemberOf for delete.
            /// </summary>
            public bool ReadProtection { get; set; }
            public bool ReadCannotChangePassword { get; set; }
            public bool CountMemberOf { get; set; }
        }

        // What has to be read before (and after) an operation to describe it. Only the
        // attributes in the lists are read, so nothing secret is read.
        internal static Plan PlanFor(string action, IReadOnlyDictionary<string, string> p)
        {
            // For creates and copies the dn parameter names a container or a source rather than
            // the object being changed, so Dn stays null and nothing is read before them.
            string dn = IsCreate(action) ? null : Get(p, "dn");
            Plan plan = new Plan { Dn = dn };
            // Actions not listed here (move, rename, reset-password, the copies) leave the plan
            // with empty lists and no flags.
            switch (action)
            {
                case "enable":
                case "disable":
                case "set-uac-flag":
                    plan.Attributes.Add("userAccountControl");
                    break;

                case "unlock":
                    plan.Attributes.Add("lockoutTime");
                    break;

                case "set-attribute":
                    string attr = Get(p, "name");
                    // A secret attribute is never read, a base one is read anyway, and a
                    // missing name has nothing to read.
                    if (attr != null
                        && !ChangeLogPolicy.IsSecretAttribute(attr)
                        && !System.Linq.Enumerable.Contains(
                            BaseAttributes, attr, StringComparer.OrdinalIgnoreCase))
                    {
                        plan.Attributes.Add(attr);
                    }
                    break;

                case "set-proxy-addresses":
                    plan.Attributes.Add("proxyAddresses");
                    break;

                case "promote-proxy-primary":
                    plan.Attributes.Add("proxyAddresses");
                    // The value the operation actually wrote is read back afterwards.
                    plan.PostRead.Add("proxyAddresses");
                    break;

                // The request names the group by DN, not by its id, so the new primaryGroupID is
                // only known by reading it back after the write.
                case "set-primary-group":
                    plan.Attributes.Add("primaryGroupID");
                    plan.PostRead.Add("primaryGroupID");
                    break;

                case "remove-member":
                case "add-member":
                    plan.MemberToCheck = Get(p, "member");
                    break;

                case "set-protected":
                    plan.ReadProtection = true;
                    break;

                case "set-cannot-change-password":
                    plan.ReadCannotChangePassword = true;
                    break;

                // A delete keeps a trace of the removed object: its UPN, its description and how
                // many groups it belonged to; sAMAccountName is among BaseAttributes and so is not
                // added here.
                case "delete":
                    plan.Attributes.Add("userPrincipalName");
                    plan.Attributes.Add("description");
                    plan.CountMemberOf = true;
                    break;

                // Creates fill only PostRead: objectGUID identifies the new object, and
                // userAccountControl or groupType replace the values ChangesOf predicted from the
                // request.
                case "create-user":
                    plan.PostRead.Add("objectGUID");
                    plan.PostRead.Add("userAccountControl");
                    break;

                case "create-group":
                    plan.PostRead.Add("objectGUID");
                    plan.PostRead.Add("groupType");
                    break;

                case "create-ou":
                    plan.PostRead.Add("objectGUID");
                    break;
            }
            return plan;
        }

        /// <summary>
        /// Copies count as creates, so PlanFor reads nothing before them and DescribeSuccess treats
        /// them like new objects.
        /// </summary>
        internal static bool IsCreate(string action)
        {
            return action == "create-user" || action == "create-group" || action == "create-ou"
                || IsCopy(action);
        }

        internal static bool IsCopy(string action)
        {
            return action == "copy-user" || action == "copy-group";
        }

        /// <summary>
        /// Fills the begin part of an entry from the request and the before-snapshot, which may be
        /// null (DescribeDenied passes null). Note is always assigned, so any earlier note is
        /// replaced. Example: a copy-user of CN=A,OU=X whose snapshot lists member in Partial gets
        /// the note "copy of CN=A,OU=X; the value of member before the change was not read: ...".
        /// </summary>
        internal static void DescribeBegin(ChangeLogEntry e, string action, IReadOnlyDictionary<string, string> p, AdAuditSnapshot snap)
        {
            e.Object = ObjectOf(action, p, snap);
            e.Changes = ChangesOf(action, p, snap);

            List<string> notes = new List<string>();
            // A copy is a new object made from an existing one: the note says which one.
            if (IsCopy(action) && Get(p, "dn") != null)
            {
                notes.Add(CopyNote(Get(p, "dn")));
            }
            // A read error is reported and Partial and NotText are still listed, so one snapshot
            // may add several notes.
            if (snap != null && snap.Error != null)
            {
                notes.Add("the values before the change could not be read (" + snap.Error + ")");
            }
            if (snap != null)
            {
                foreach (string attr in snap.Partial)
                {
                    notes.Add("the value of " + attr + " before the change was not read: "
                              + "it has more values than one request returns");
                }
                foreach (string attr in snap.NotText)
                {
                    notes.Add("the value of " + attr + " before the change was not recorded: "
                              + "it is not text");
                }
            }
            e.Note = notes.Count > 0 ? string.Join("; ", notes) : null;
        }

        /// <summary>
        /// For creates the DN is the escaped name joined to the parent container in dn; for copies
        /// AdCopyPolicy.NewDnOf derives it from the source DN; when either parameter is missing Dn
        /// stays null. Example: create-ou with name Sales and dn DC=ex,DC=com gives
        /// OU=Sales,DC=ex,DC=com.
        /// </summary>
        internal static ChangeLogObject ObjectOf(string action, IReadOnlyDictionary<string, string> p, AdAuditSnapshot snap)
        {
            string targetName = Get(p, "name");

            // A create or a copy describes the new object, not the container or the source.
            if (action == "create-user")
            {
                return new ChangeLogObject {
                    Dn = targetName != null && Get(p, "dn") != null
                        ? "CN=" + AdDn.EscapeRdn(targetName) + "," + Get(p, "dn")
                        : null,
                    Class = "user",
                    Name = targetName,
                    Sam = Get(p, "sam"),
                };
            }
            if (action == "create-group")
            {
                return new ChangeLogObject {
                    Dn = targetName != null && Get(p, "dn") != null
                        ? "CN=" + AdDn.EscapeRdn(targetName) + "," + Get(p, "dn")
                        : null,
                    Class = "group",
                    Name = targetName,
                    Sam = Get(p, "sam"),
                };
            }
            if (action == "create-ou")
            {
                return new ChangeLogObject {
                    Dn = targetName != null && Get(p, "dn") != null
                        ? "OU=" + AdDn.EscapeRdn(targetName) + "," + Get(p, "dn")
                        : null,
                    Class = "organizationalUnit",
                    Name = targetName,
                };
            }
            if (action == "copy-user")
            {
                return new ChangeLogObject {
                    Dn = targetName != null && Get(p, "dn") != null
                        ? AdCopyPolicy.NewDnOf(Get(p, "dn"), targetName)
                        : null,
                    Class = "user",
                    Name = targetName,
                    Sam = Get(p, "sam"),
                };
            }
            if (action == "copy-group")
            {
                return new ChangeLogObject {
                    Dn = targetName != null && Get(p, "dn") != null
                        ? AdCopyPolicy.NewDnOf(Get(p, "dn"), targetName)
                        : null,
                    Class = "group",
                    Name = targetName,
                    Sam = Get(p, "sam"),
                };
            }

            // Any other action describes an existing object: GUID, class and names come from the
            // snapshot, and the name falls back to the value of the DN's first RDN when the
            // snapshot has none.
            string objectDn = Get(p, "dn");
            List<string> objectClasses = snap?.ValuesOf("objectClass");
            return new ChangeLogObject {
                Guid = snap?.Guid,
                Dn = objectDn,
                // The most specific class is the last one in the chain.
                Class = objectClasses != null && objectClasses.Count > 0
                    ? objectClasses[objectClasses.Count - 1] : null,
                Name = FirstValue(snap, "name")
                       ?? (objectDn != null ? NullIfEmpty(AdDn.RdnValue(objectDn)) : null),
                Sam = FirstValue(snap, "sAMAccountName"),
            };
        }

        /// <summary>
        /// Predicts each attribute's before and after value as text, with several values joined by
        /// newlines. A null new value marks one that is only known after the write, which
        /// DescribeSuccess or CopyAccountResult fill in through SetNew. Before values come from the
        /// snapshot through Attr, so with no snapshot they are null.
        /// </summary>
        internal static List<ChangeLogChange> ChangesOf(string action, IReadOnlyDictionary<string, string> p, AdAuditSnapshot snap)
        {
            List<ChangeLogChange> changes = new List<ChangeLogChange>();
            switch (action)
            {
                // The new value is computed from the old one by Uac, which gives null when the old
                // value was not read or is not a number, so the change is then recorded as
                // unknown.
                case "enable":
                    changes.Add(Change("userAccountControl", Attr("userAccountControl"),
                                       Uac(Attr("userAccountControl"), old => old & ~AdCopyPolicy.UacAccountDisable)));
                    break;

                case "disable":
                    changes.Add(Change("userAccountControl", Attr("userAccountControl"),
                                       Uac(Attr("userAccountControl"), old => old | AdCopyPolicy.UacAccountDisable)));
                    break;

                case "unlock":
                    // Unlocking writes lockoutTime 0, so the new value is known without reading it
                    // back.
                    changes.Add(Change("lockoutTime", Attr("lockoutTime"), "0"));
                    break;

                case "set-uac-flag":
                {
                    // An unknown flag name gives no bit and a null new value, yet the change is
                    // still recorded with its old value. Any value other than exactly "false",
                    // including a missing one, turns the bit on. Example: password-never-expires
                    // on 512 gives 512 | 0x10000 = 66048.
                    int? bit = UacBitOf(Get(p, "flag"));
                    bool on = Get(p, "value") != "false";
                    string existing = Attr("userAccountControl");
                    changes.Add(Change("userAccountControl", existing,
                        !bit.HasValue ? null : Uac(existing,
                            old => on ? old | (long)bit.Value : old & ~(long)bit.Value)));
                    break;
                }

                case "set-attribute":
                {
                    // A missing name becomes the empty string so that IsSecretAttribute and Add
                    // always get a non-null name.
                    string name = Get(p, "name") ?? string.Empty;
                    if (ChangeLogPolicy.IsSecretAttribute(name))
                    {
                        changes.Add(ChangeLogChange.SecretOf(name));
                        break;
                    }
                    // values is newline-separated text; empty lines are dropped and the rest
                    // rejoined with \n, so "a\r\n\r\nb" is recorded as "a\nb".
                    Add(name, Attr(name), Join(SplitValues(Get(p, "values"))));
                    break;
                }

                case "set-proxy-addresses":
                    Add("proxyAddresses", Attr("proxyAddresses"), Join(SplitValues(Get(p, "values"))));
                    break;

                case "promote-proxy-primary":
                    // The new value is read back after the write.
                    Add("proxyAddresses", Attr("proxyAddresses"), null);
                    break;

                case "create-user":
                {
                    // Whether any password was typed decides everything about the flags: without
                    // one the account stays at 514 whatever enabled or neverExpires say; with one
                    // the dont-expire bit may be added and the disable bit is cleared unless
                    // enabled is exactly "false".
                    bool securityEnabled = !string.IsNullOrEmpty(Get(p, "password"));
                    bool neverExpires = IsTrue(p, "neverExpires");
                    Add("cn", null, Get(p, "name"));
                    Add("sAMAccountName", null, Get(p, "sam"));
                    Add("userPrincipalName", null, Get(p, "upn"));
                    Add("displayName", null, Get(p, "name"));
                    Add("givenName", null, Get(p, "givenName"));
                    Add("sn", null, Get(p, "surname"));
                    Add("initials", null, Get(p, "initials"));
                    long uac = 514;          // NORMAL_ACCOUNT + ACCOUNTDISABLE
                    if (securityEnabled)
                    {
                        if (neverExpires)            uac |= AdCopyPolicy.UacDontExpirePassword;
                        if (Get(p, "enabled") != "false") uac &= ~AdCopyPolicy.UacAccountDisable;  // enabled: the bit is cleared
                    }
                    Add("userAccountControl", null, uac.ToString(CultureInfo.InvariantCulture));
                    if (securityEnabled)
                    {
                        changes.Add(ChangeLogChange.SecretOf("unicodePwd"));
                        // pwdLastSet=0 is set only when "User must change at next logon" is
                        // on AND the password may expire.
                        if (!neverExpires && IsTrue(p, "mustChange"))
                            Add("pwdLastSet", null, "0");
                    }
                    // A value left empty is not sent, and so it is not recorded either.
                    changes.RemoveAll(c => !c.Secret && string.IsNullOrEmpty(c.New));
                    break;
                }

                // From parameters alone a copy lists only the typed names; DescribeCopyUserBegin
                // builds the fuller list, with the template's copied attributes, from a copy plan.
                case "copy-user":
                    Add("cn", null, Get(p, "name"));
                    Add("sAMAccountName", null, Get(p, "sam"));
                    Add("userPrincipalName", null, Get(p, "upn"));
                    Add("displayName", null, Get(p, "name"));
                    Add("givenName", null, Get(p, "givenName"));
                    Add("sn", null, Get(p, "surname"));
                    Add("initials", null, Get(p, "initials"));
                    if (!string.IsNullOrEmpty(Get(p, "password")))
                        changes.Add(ChangeLogChange.SecretOf("unicodePwd"));
                    // A value left empty is not sent, and so it is not recorded either.
                    changes.RemoveAll(c => !c.Secret && string.IsNullOrEmpty(c.New));
                    break;

                // Only the marker for unicodePwd is recorded, never the password.
                case "reset-password":
                    changes.Add(ChangeLogChange.SecretOf("unicodePwd"));
                    break;

                case "move":
                {
                    // The new DN is the source's first RDN pair joined to newParent, for example
                    // CN=Ann,OU=Old,DC=ex moved to OU=New,DC=ex gives CN=Ann,OU=New,DC=ex; with
                    // either value missing it stays null.
                    string src = Get(p, "dn");
                    string np = Get(p, "newParent");
                    // Moving an object is changing its DN, so the DN is what is recorded.
                    Add("distinguishedName", src,
                        src != null && np != null ? AdDn.FirstRdnPair(src) + "," + np : null);
                    break;
                }

                case "rename":
                {
                    string src = Get(p, "dn");
                    string newName = Get(p, "name");
                    // The current name prefers the snapshot's name attribute and falls back to the
                    // value of the DN's first RDN.
                    string cur = FirstValue(snap, "name")
                                 ?? (src != null ? NullIfEmpty(AdDn.RdnValue(src)) : null);
                    Add("name", cur, newName);
                    string newDn = null;
                    // The new DN keeps the old RDN type (CN when none is found), escapes the new
                    // name and keeps the parent, so OU=Sales,DC=ex renamed to Sales2 gives
                    // OU=Sales2,DC=ex.
                    if (src != null && newName != null)
                    {
                        string type = AdDn.RdnType(src);
                        newDn = (type.Length > 0 ? type : "CN") + "=" + AdDn.EscapeRdn(newName)
                                + "," + AdDn.ParentOf(src);
                    }
                    Add("distinguishedName", src, newDn);
                    break;
                }

                case "remove-member":
                case "add-member":
                {
                    string member = Get(p, "member");
                    // The earlier value is known only when the group's membership was read.
                    string old = snap == null || !snap.MemberPresent.HasValue
                        ? null
                        : snap.MemberPresent.Value ? member : string.Empty;
                    // Member DN means present and the empty string means absent: add-member of an
                    // absent member records "" to the DN, remove-member of a present one records
                    // the DN to "".
                    Add("member", old, action == "add-member" ? member : string.Empty);
                    break;
                }

                case "set-primary-group":
                    // The new value is read back after the write.
                    Add("primaryGroupID", Attr("primaryGroupID"), null);
                    break;

                // Both sides are State strings such as "protected=true"; an unread before value
                // becomes the empty string, and any value other than "false" counts as turning the
                // setting on.
                case "set-protected":
                    Add(DescriptorAttribute,
                        State("protected", snap == null ? null : snap.Protected),
                        State("protected", Get(p, "value") != "false"));
                    break;

                case "set-cannot-change-password":
                    Add(DescriptorAttribute,
                        State("cannotChangePassword", snap?.CannotChangePassword),
                        State("cannotChangePassword", Get(p, "value") != "false"));
                    break;

                // The new values are null because the object is gone, and memberOf is recorded
                // only as a count of values.
                case "delete":
                    Add("sAMAccountName", Attr("sAMAccountName"), null);
                    Add("userPrincipalName", Attr("userPrincipalName"), null);
                    Add("description", Attr("description"), null);
                    int? memberOf = snap?.MemberOfCount;
                    if (memberOf.HasValue)
                        Add("memberOf", "(" + memberOf.Value.ToString(CultureInfo.InvariantCulture) + " values)", null);
                    // Values the object did not carry are not recorded.
                    changes.RemoveAll(c => string.IsNullOrEmpty(c.Old));
                    break;

                case "create-group":
                {
                    // Scope selects the groupType bit: universal 0x8, domainlocal 0x4, anything
                    // else including a missing scope 0x2 (global); the security bit is the top
                    // bit, set unless security is "false". Example: universal with security
                    // missing gives 0x80000008, written as the signed -2147483640.
                    string scope = (Get(p, "scope") ?? string.Empty).ToLowerInvariant();
                    int groupType = scope == "universal" ? 0x00000008
                                    : scope == "domainlocal" ? 0x00000004
                                    : 0x00000002;
                    if (Get(p, "security") != "false") groupType |= unchecked((int)0x80000000);
                    Add("cn", null, Get(p, "name"));
                    Add("sAMAccountName", null, Get(p, "sam"));
                    Add("groupType", null, groupType.ToString(CultureInfo.InvariantCulture));
                    // Creates have only new values, so empty ones are dropped; groupType is never
                    // empty and always stays.
                    changes.RemoveAll(c => string.IsNullOrEmpty(c.New));
                    break;
                }

                case "copy-group":
                    Add("cn", null, Get(p, "name"));
                    Add("sAMAccountName", null, Get(p, "sam"));
                    changes.RemoveAll(c => string.IsNullOrEmpty(c.New));
                    break;

                case "create-ou":
                    Add("ou", null, Get(p, "name"));
                    Add("description", null, Get(p, "description"));
                    // Recorded as the state the ACL is put into, not as the way it is written.
                    if (IsTrue(p, "protect"))
                        Add(DescriptorAttribute, null, "protected=true");
                    changes.RemoveAll(c => string.IsNullOrEmpty(c.New));
                    break;
            }
            return changes;

            // Local helpers that share changes and snap: Add appends to the list, Change only
            // builds an entry for the caller to add, Attr gives the snapshot's joined before value
            // or null.
            void Add(string attr, string oldValue, string newValue)
            {
                changes.Add(new ChangeLogChange(attr, oldValue, newValue));
            }
            ChangeLogChange Change(string attr, string oldValue, string newValue)
            {
                return new ChangeLogChange(attr, oldValue, newValue);
            }
            string Attr(string name)
            {
                return snap?.Joined(name);
            }
        }

        /// <summary>
        /// Completes an entry after a successful write. lines is the text the operation printed,
        /// whose first line is the resulting DN where there is one; post is the read-back snapshot
        /// of PlanFor's PostRead and may be null. Example: a move printing a DN sets Object.NewDn
        /// and the distinguishedName new value to it.
        /// </summary>
        internal static void DescribeSuccess(ChangeLogEntry e, string action, IReadOnlyList<string> lines,
                                             AdAuditSnapshot post)
        {
            e.Result = "ok";
            string trailingDn = lines.Count > 0 ? lines[0] : null;

            // An entry begun without an object still gets one, so that the DN and GUID can be set
            // on it.
            if (e.Object == null) e.Object = new ChangeLogObject();
            switch (action)
            {
                case "create-user":
                case "create-group":
                case "create-ou":
                    // The names typed may be stored differently (the CN is escaped), so the
                    // printed line is what the object is called.
                    if (!string.IsNullOrEmpty(trailingDn)) e.Object.Dn = trailingDn;
                    if (post?.Guid != null) e.Object.Guid = post.Guid;
                    // The values actually written may differ from the ones typed, so they
                    // are read back rather than guessed.
                    SetNew(e, "userAccountControl", post?.Joined("userAccountControl"));
                    // SetNew does nothing when the entry has no such change, so groupType is
                    // ignored for users and userAccountControl for groups and units.
                    SetNew(e, "groupType", post?.Joined("groupType"));
                    // An organizational unit that could not be protected did not get the
                    // recorded ACL change.
                    if (action == "create-ou" && lines.Any(IsOuNotProtectedLine))
                    {
                        e.Changes.RemoveAll(c => string.Equals(c.Attr, DescriptorAttribute, StringComparison.OrdinalIgnoreCase));
                    }
                    break;

                case "move":
                case "rename":
                    // Without a printed DN the predicted distinguishedName is kept.
                    if (string.IsNullOrEmpty(trailingDn)) break;
                    e.Object.NewDn = trailingDn;
                    SetNew(e, "distinguishedName", trailingDn);
                    break;

                case "set-primary-group":
                    SetNew(e, "primaryGroupID", post?.Joined("primaryGroupID"));
                    break;

                case "promote-proxy-primary":
                    SetNew(e, "proxyAddresses", post?.Joined("proxyAddresses"));
                    break;
            }

            // For set-protected and set-primary-group every printed line goes into the note;
            // for everything else the first line, the DN, is left out.
            IEnumerable<string> rest = action == "set-protected" || action == "set-primary-group"
                ? lines : System.Linq.Enumerable.Skip(lines, 1);
            // Blank lines are dropped and the rest joined with spaces, then appended after "; " to
            // any note the begin step left.
            string note = string.Join(" ", System.Linq.Enumerable.Where(rest, l => !string.IsNullOrWhiteSpace(l)));
            if (note.Length > 0)
                e.Note = string.IsNullOrEmpty(e.Note) ? note : e.Note + "; " + note;
        }

        /// <summary>
        /// Sets the new value of the first change with this attribute name, compared
        /// case-insensitively, but only with a non-empty value and never on a secret change; when
        /// no such change exists nothing is added.
        /// </summary>
        private static void SetNew(ChangeLogEntry e, string attr, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            ChangeLogChange change = e.Changes.FirstOrDefault(
                x => string.Equals(x.Attr, attr, StringComparison.OrdinalIgnoreCase));
            if (change != null && !change.Secret) change.New = value;
        }

        /// <summary>
        /// Attributes read for an object in any case; PlanFor does not repeat them, and
        /// CopyStepLines reads them to describe a group.
        /// </summary>
        internal static readonly IReadOnlyList<string> BaseAttributes =
            new[] { "objectGUID", "objectClass", "name", "sAMAccountName" };

        /// <summary>
        /// Builds the warning that IsOuNotProtectedLine later recognises; both rely on the same
        /// prefix, matched ordinally and so case-sensitively.
        /// </summary>
        internal static string OuNotProtectedLine(string reason)
        {
            return OuNotProtectedPrefix + " (" + reason + "). Protect it on its Object tab.";
        }

        internal static bool IsOuNotProtectedLine(string line)
        {
            return line != null && line.StartsWith(OuNotProtectedPrefix, System.StringComparison.Ordinal);
        }

        // A membership added on the account's behalf while its primary group was changed:
        // one entry per group, sharing the id of the begin entry.
        internal static ChangeLogEntry MembershipAdded(ChangeLogEntry begin,
                                                       string action,
                                                       IReadOnlyDictionary<string, string> p,
                                                       string groupDn,
                                                       AdAuditSnapshot group)
        {
            // The account and the new primary group are taken from the dn and group parameters of
            // the request.
            return MembershipAdded(begin, action, Get(p, "dn"), Get(p, "group"), groupDn, group);
        }

        internal static ChangeLogEntry MembershipAdded(ChangeLogEntry begin,
                                                       string action,
                                                       string accountDn,
                                                       string newPrimaryDn,
                                                       string groupDn,
                                                       AdAuditSnapshot group)
        {
            // A group equal to the new primary group (DNs compared case-insensitively) is the one
            // the account had to join; any other group is taken to be the previous primary group.
            bool newPrimary = string.Equals(groupDn, newPrimaryDn, System.StringComparison.OrdinalIgnoreCase);
            return MembershipLine(begin, action, accountDn, groupDn, group,
                newPrimary ? "an account has to be a member of its primary group"
                           : "the previous primary group, kept as an ordinary membership");
        }

        /// <summary>
        /// Builds a separate result entry about the group, not the account: member goes from "" to
        /// the account DN, every failure field is cleared so it reads as a success whatever the
        /// begin entry held, and the note names the action and reason, e.g. "added by
        /// set-primary-group of CN=Ann,...: an account has to be a member of its primary group".
        /// </summary>
        private static ChangeLogEntry MembershipLine(ChangeLogEntry begin,
                                                     string action,
                                                     string accountDn,
                                                     string groupDn,
                                                     AdAuditSnapshot group,
                                                     string why)
        {
            ChangeLogEntry e = begin.AsResult();
            List<string> classes = group?.ValuesOf("objectClass");
            e.Object = new ChangeLogObject {
                Guid = group?.Guid,
                Dn = groupDn,
                Class = classes != null && classes.Count > 0 ? classes[classes.Count - 1] : null,
                Name = FirstValue(group, "name") ?? NullIfEmpty(AdDn.RdnValue(groupDn)),
                Sam = FirstValue(group, "sAMAccountName"),
            };
            e.Changes = new List<ChangeLogChange> { new ChangeLogChange("member", "", accountDn) };
            e.Result = "ok";
            e.Error = null;
            e.Code = null;
            e.Ldap = null;
            e.Win32 = null;
            e.Note = string.Concat("added by ", action, " of ", accountDn, ": ", why);
            return e;
        }

        // The note every copy carries: it names the object the copy was made from.
        internal static string CopyNote(string sourceDn)
        {
            return "copy of " + sourceDn;
        }

        /// <summary>
        /// Describes a copy-user from its plan before anything is written: each non-empty planned
        /// value becomes a change with no before value, the password only as a marker, and
        /// cannot-change-password as a State string. Unlike ChangesOf, it also lists the attributes
        /// copied from the template, each rendered by AdCopyPolicy.LogValue.
        /// </summary>
        internal static void DescribeCopyUserBegin(ChangeLogEntry e, AdCopyPolicy.CopyUserPlan plan)
        {
            List<ChangeLogChange> changes = new List<ChangeLogChange>();
            NullAdd("cn", plan.Name);
            NullAdd("sAMAccountName", plan.Sam);
            NullAdd("userPrincipalName", plan.Upn);
            NullAdd("displayName", plan.Name);
            NullAdd("givenName", plan.GivenName);
            NullAdd("sn", plan.Surname);
            NullAdd("initials", plan.Initials);
            NullAdd("userAccountControl",
                plan.AddUac.ToString(System.Globalization.CultureInfo.InvariantCulture));
            foreach (KeyValuePair<string, List<object>> pair in plan.Attributes)
                NullAdd(pair.Key, AdCopyPolicy.LogValue(pair.Value));
            if (plan.HasPassword) changes.Add(ChangeLogChange.SecretOf("unicodePwd"));
            if (plan.SetsMustChange) NullAdd("pwdLastSet", "0");
            if (plan.CannotChange)
                NullAdd(DescriptorAttribute, State("cannotChangePassword", true));
            e.Object = new ChangeLogObject {
                Dn = plan.NewDn,
                Class = plan.NewClass,
                Name = plan.Name,
                Sam = plan.Sam,
            };
            e.Changes = changes;
            e.Note = CopyNote(plan.SourceDn);

            // Empty or null values are skipped, matching the filter ChangesOf applies to creates.
            void NullAdd(string attr, string value)
            {
                if (!string.IsNullOrEmpty(value)) changes.Add(new ChangeLogChange(attr, null, value));
            }
        }

        /// <summary>
        /// Unlike the user version, values are listed even when empty, and there is no secret or
        /// descriptor change.
        /// </summary>
        internal static void DescribeCopyGroupBegin(ChangeLogEntry e, AdCopyPolicy.CopyGroupPlan plan)
        {
            List<ChangeLogChange> changes = new List<ChangeLogChange>
            {
                new ChangeLogChange("cn", null, plan.Name),
                new ChangeLogChange("sAMAccountName", null, plan.Sam),
                new ChangeLogChange("groupType", null, plan.GroupType.ToString(CultureInfo.InvariantCulture)),
            };
            foreach (KeyValuePair<string, List<object>> pair in plan.Attributes)
                changes.Add(new ChangeLogChange(pair.Key, null, AdCopyPolicy.LogValue(pair.Value)));
            e.Object = new ChangeLogObject {
                Dn = plan.NewDn,
                Class = plan.NewClass,
                Name = plan.Name,
                Sam = plan.Sam,
            };
            e.Changes = changes;
            e.Note = CopyNote(plan.SourceDn);
        }

        // The account result. The account read back is the outcome.
        internal static ChangeLogEntry CopyAccountResult(ChangeLogEntry begin, AdCopyPolicy.ICopyPlan plan,
                                                         AdAuditSnapshot post)
        {
            ChangeLogEntry e = begin.AsResult();
            if (e.Object == null) e.Object = new ChangeLogObject();
            e.Object.Dn = plan.NewDn;
            if (post?.Guid != null) e.Object.Guid = post.Guid;
            // What the create really produced may differ from what was typed.
            e.Changes.RemoveAll(c => string.Equals(c.Attr, DescriptorAttribute, StringComparison.OrdinalIgnoreCase));
            SetNew(e, "userAccountControl", post?.Joined("userAccountControl"));
            SetNew(e, "groupType", post?.Joined("groupType"));
            e.Result = "ok";
            List<string> notes = new List<string> { CopyNote(plan.SourceDn) };
            notes.AddRange(plan.ResultNotes);
            if (post != null && post.Error != null)
                notes.Add("the new object could not be read back (" + post.Error + ")");
            e.Note = string.Join("; ", notes);
            return e;
        }

        /// <summary>
        /// The descriptor change is dropped here as well, and the failure fields come from Classify
        /// of the copy action itself.
        /// </summary>
        internal static ChangeLogEntry CopyAccountFailed(ChangeLogEntry begin, string action,
                                                         IReadOnlyDictionary<string, string> p,
                                                         Exception ex, bool connectionLost)
        {
            ChangeLogEntry e = begin.AsResult();
            e.Changes.RemoveAll(c => string.Equals(c.Attr, DescriptorAttribute, StringComparison.OrdinalIgnoreCase));
            Apply(e, Classify(action, p, ex, connectionLost));
            return e;
        }

        // The entries for one step of a copy that follows the creation of the new object.
        internal static List<ChangeLogEntry> CopyStepLines(ChangeLogEntry begin, string action,
                                                           AdCopyPolicy.ICopyPlan plan,
                                                           AdCopyPolicy.CopyStep step, string newGuid,
                                                           System.Func<string, IReadOnlyCollection<string>, AdAuditSnapshot> read)
        {
            // A skipped step gives no entries; each known step gives one, and a primary-group step
            // one more per membership it added. read(dn, attributes) returns a snapshot of any
            // object and is used for the groups and for the new account.
            List<ChangeLogEntry> lines = new List<ChangeLogEntry>();
            if (step.Result == "skipped") return lines;

            switch (step.Step)
            {
                case "cannot-change-password":
                {
                    // The before value is taken as false because the object has just been created.
                    ChangeLogEntry e = Line(CopyNote(plan.SourceDn));
                    e.Changes.Add(new ChangeLogChange(DescriptorAttribute,
                        State("cannotChangePassword", false), State("cannotChangePassword", true)));
                    Finish(e, "set-cannot-change-password", new[] { ("dn", plan.NewDn) });
                    lines.Add(e);
                    break;
                }
                case "member-of":
                {
                    // The entry is about the group (step.Target) with the new object as its
                    // member, and the reason says where the membership came from.
                    string from = action == "copy-group"
                        ? "a membership of the source group " + plan.SourceDn
                        : "a membership of the template " + plan.SourceDn;
                    ChangeLogEntry e = MembershipLine(begin, action, plan.NewDn, step.Target,
                                                      read(step.Target, BaseAttributes), from);
                    if (step.Result == "already")
                    {
                        // The server already had the membership.
                        e.Changes[0].Old = plan.NewDn;
                        e.Note += "; it was a member already";
                    }
                    Finish(e, "add-member", new[] { ("dn", step.Target), ("member", plan.NewDn) });
                    lines.Add(e);
                    break;
                }
                case "primary-group":
                {
                    ChangeLogEntry e = Line("the primary group of the template");
                    // The primaryGroupID is read back only when the step succeeded or reports that
                    // it moved; otherwise the new value stays null. Example: a moved step reading
                    // 1105 records 513 to 1105.
                    string moved = step.Result == "ok" || step.PrimaryMoved
                        ? read(plan.NewDn, new[] { "primaryGroupID" }).Joined("primaryGroupID") : null;
                    // 513 (Domain Users) is the initial primaryGroupID of a new user.
                    e.Changes.Add(new ChangeLogChange("primaryGroupID", "513",
                                                      string.IsNullOrEmpty(moved) ? null : moved));
                    Finish(e, "set-primary-group", new[] { ("dn", plan.NewDn), ("group", step.Target) });
                    lines.Add(e);
                    // Each group the account was added to gets its own entry, explained by
                    // MembershipAdded with step.Target as the new primary group.
                    foreach (string groupDn in step.MembershipsAdded ?? new string[0])
                        lines.Add(MembershipAdded(begin, action, plan.NewDn, step.Target, groupDn,
                                                  read(groupDn, BaseAttributes)));
                    break;
                }
                case "members": // how many of them and, when the batch stopped, why
                {
                    // Example: members 1-50 of 120 with result ok and Count 50 gives the note
                    // "members 1-50 of 120 copied from" the source DN, then ": 50 added"; a
                    // stopped batch shows StopNote or a fixed sentence instead.
                    string why = step.Result == "ok"
                        ? step.Count.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) + " added"
                        : step.StopNote ?? "the batch could not be added";
                    ChangeLogEntry e = Line("members "
                        + step.First.ToString(CultureInfo.InvariantCulture) + "-"
                        + step.Last.ToString(CultureInfo.InvariantCulture) + " of "
                        + step.Total.ToString(CultureInfo.InvariantCulture) + " copied from " + plan.SourceDn + ": " + why);
                    // All DNs of the batch are recorded as one newline-joined new value.
                    e.Changes.Add(new ChangeLogChange("member", "", Join(step.Values ?? new string[0])));
                    Finish(e, "add-member", new[] { ("dn", plan.NewDn) });
                    lines.Add(e);
                    break;
                }
                case "member":
                {
                    string tail = step.StopNote != null ? "; " + step.StopNote : string.Empty;
                    ChangeLogEntry e = Line("member "
                        + step.First.ToString(CultureInfo.InvariantCulture) + " of "
                        + step.Total.ToString(CultureInfo.InvariantCulture) + " copied from " + plan.SourceDn + tail);
                    e.Changes.Add(new ChangeLogChange("member", "", step.Target));
                    Finish(e, "add-member", new[] { ("dn", plan.NewDn), ("member", step.Target) });
                    lines.Add(e);
                    break;
                }
            }
            return lines;

            // Starts a result entry about the new object, using the GUID passed in, because the
            // begin entry of a copy carries none.
            ChangeLogEntry Line(string note)
            {
                ChangeLogEntry e = begin.AsResult();
                e.Object = new ChangeLogObject {
                    Guid = newGuid, Dn = plan.NewDn, Class = plan.NewClass, Name = plan.Name, Sam = plan.Sam,
                };
                e.Changes = new List<ChangeLogChange>();
                e.Result = "ok";
                e.Note = note;
                return e;
            }
            // Only failed steps are changed. Without an exception only the step's error text is
            // kept; with one, Classify runs with the step's own action and parameters, such as
            // add-member with the group as dn, so the error is described as that single operation.
            void Finish(ChangeLogEntry e, string stepAction, (string, string)[] stepParams)
            {
                if (step.Result != "failed") return;
                if (step.Failure == null)
                {
                    Apply(e, new Outcome { Result = "failed", Error = step.Error });
                    return;
                }
                Dictionary<string, string> stepParameters = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach ((string key, string value) in stepParams) stepParameters[key] = value;
                Apply(e, Classify(stepAction, stepParameters, step.Failure, step.ConnectionLost));
            }
        }

        // Adds to an entry's note the groups the account was also made a member of.
        internal static void NoteMembershipsAdded(ChangeLogEntry e, IReadOnlyCollection<string> groups)
        {
            // Example: the note "Done." with groups A and B becomes "Done. Also added to the
            // members of A and B."; a note without a final period gets "; also ..." instead, and
            // an empty note becomes "Also ...".
            if (groups.Count == 0) return;
            string added = "added to the members of " + string.Join(" and ", groups);
            string note = e.Note;
            e.Note = string.IsNullOrEmpty(note) ? "Also " + added + "."
                : note.EndsWith(".", System.StringComparison.Ordinal) ? note + " Also " + added + "."
                : note + "; also " + added;
        }

        /// <summary>
        /// BindAs prefers the name the server resolved over the one typed, Dc prefers the
        /// controller reached over the requested server, and any error marks the sign-in failed.
        /// </summary>
        internal static void DescribeSignIn(ChangeLogEntry e, string typedUser, string server,
                                            string canonical, string dc, string error)
        {
            e.BindKind = "operator-credential";
            e.BindAs = canonical ?? typedUser;
            e.Dc = dc ?? server;
            e.Result = error == null ? "ok" : "failed";
            e.Error = error;
            // Records which credential ended up bound, never the secret.
            if (canonical != null && typedUser != null
                && !string.Equals(canonical, typedUser, System.StringComparison.OrdinalIgnoreCase))
            {
                e.Note = "signed in as '" + typedUser + "'";
            }
        }

        internal static void DescribeSignOut(ChangeLogEntry e, string bindAs, string dc, string note)
        {
            e.BindKind = "operator-credential";
            e.BindAs = bindAs;
            e.Dc = dc;
            e.Result = "ok";
            e.Note = note;
        }

        // A request that was refused before it was carried out. bindAs/dc are supplied only
        // when a session was open.
        internal static void DescribeDenied(ChangeLogEntry e, string action,
                                            IReadOnlyDictionary<string, string> p,
                                            bool signedIn, string bindAs, string dc, string error,
                                            string note)
        {
            // DescribeBegin runs with no snapshot, so before values are null and the object comes
            // from the parameters; its note is then replaced by the copy note, for copies,
            // followed by the caller's note.
            e.BindKind = signedIn ? "operator-credential" : null;
            e.BindAs = bindAs;
            e.Dc = dc;
            DescribeBegin(e, action, p, null);
            e.Result = "denied";
            e.Error = error;
            e.Note = IsCopy(action) && Get(p, "dn") != null
                     ? CopyNote(Get(p, "dn")) + (note != null ? "; " + note : string.Empty)
                     : note;
        }

        internal sealed class Outcome
        {
            /// <summary>
            /// Starts as failed, so an Outcome built without a result records a failure.
            /// </summary>
            public string Result { get; set; } = "failed";
            public int? Ldap { get; set; }
            public string Win32 { get; set; }
            public string Code { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// The error text is AdErrorMap's description of the exception for this request, or else
        /// the exception message, split into sentence and code. LDAP and Win32 codes come from the
        /// exception or its direct inner exception, whichever AdErrorMap can read. The result
        /// follows a fixed order: lost connection, refusal, access denied, directory or
        /// partial-write error, argument or invalid-operation error as refused, and anything else
        /// as failed.
        /// </summary>
        internal static Outcome Classify(string action, IReadOnlyDictionary<string, string> p,
                                         Exception ex, bool connectionLost)
        {
            string described = AdErrorMap.Describe(new AdErrorMap.AdRequest(action, p), ex);
            if (described == null) described = ex.Message;
            Outcome o = new Outcome();
            SplitMarker(described, out string sentence, out string code);
            o.Error = sentence;
            o.Code = code;

            Exception directory = null;
            // Only one level of InnerException is examined.
            if (AdErrorMap.TryRead(ex, out _, out _)) directory = ex;
            else if (ex.InnerException != null && AdErrorMap.TryRead(ex.InnerException, out _, out _))
                directory = ex.InnerException;
            if (directory != null && AdErrorMap.TryRead(directory, out int ldapCode, out string win32))
            {
                o.Ldap = ldapCode;
                o.Win32 = AdErrorMap.Win32Text(win32);
            }

            // A connection that dropped mid-write produced no response at all: the server
            // may still have applied the request, so the outcome is unknown.
            if (connectionLost) o.Result = "unknown";
            else if (ex is AdRefusalException) o.Result = "refused";
            else if (ex is UnauthorizedAccessException) o.Result = "denied";
            else if (directory != null || ex is AdPartialWriteException) o.Result = "failed";
            else if (ex is ArgumentException || ex is InvalidOperationException) o.Result = "refused";
            else o.Result = "failed";
            return o;
        }

        /// <summary>
        /// For refusals decided without an exception; the marker is split the same way as in
        /// Classify.
        /// </summary>
        internal static Outcome Refused(string error)
        {
            SplitMarker(error, out string sentence, out string code);
            return new Outcome { Result = "refused", Error = sentence, Code = code };
        }

        /// <summary>
        /// Overwrites all five outcome fields, so earlier values are cleared wherever the outcome
        /// holds null.
        /// </summary>
        internal static void Apply(ChangeLogEntry e, Outcome o)
        {
            e.Result = o.Result;
            e.Ldap = o.Ldap;
            e.Win32 = o.Win32;
            e.Code = o.Code;
            e.Error = o.Error;
        }

        // The marker AdErrorMap understands is read first; the "[confirm:allowNoPassword]"
        // suffix is understood as well.
        internal static void SplitMarker(string error, out string sentence, out string code)
        {
            // Null becomes empty text. Example: "The password is empty. [confirm:allowNoPassword]"
            // gives the sentence "The password is empty." and ConfirmCode, unless TryParseMarker
            // accepts the text first; text in neither form comes back trimmed with no code.
            string text = (error ?? string.Empty).Trim();
            if (AdErrorMap.TryParseMarker(text, out string s, out string c, out _))
            {
                sentence = s;
                code = c;
                return;
            }
            if (text.EndsWith("[confirm:allowNoPassword]", StringComparison.Ordinal))
            {
                sentence = text.Substring(0, text.Length - "[confirm:allowNoPassword]".Length).TrimEnd();
                code = ConfirmCode;
                return;
            }
            sentence = text;
            code = null;
        }

        private static string State(string name, bool? value)
        {
            // Renders a tri-state flag as "name=true" or "name=false", and an unknown value as the
            // empty string.
            return value.HasValue ? name + "=" + (value.Value ? "true" : "false") : string.Empty;
        }

        internal static List<string> SplitValues(string raw)
        {
            // CRLF is turned into LF first so that no CR stays on the values; a null input gives
            // an empty list.
            return (raw ?? string.Empty).Replace("\r\n", "\n")
                .Split('\n')
                .Where(s => s.Length > 0)
                .ToList();
        }

        internal static int? UacBitOf(string flag)
        {
            // Flag names are matched case-insensitively; any other name gives null, which
            // ChangesOf records as an unknown new value.
            switch ((flag ?? string.Empty).ToLowerInvariant())
            {
                case "password-never-expires": return 0x10000;   // ADS_UF_DONT_EXPIRE_PASSWD
                case "cannot-change-password": return 0x00000040; // ADS_UF_PASSWD_CANT_CHANGE
                case "disabled": return 0x00000002;               // ADS_UF_ACCOUNTDISABLE
            }
            return null;
        }

        private static string Uac(string old, Func<long, long> apply)
        {
            // A missing or non-integer old value gives null, so the new value is recorded as
            // unknown rather than computed from a guess.
            if (old == null || !long.TryParse(old, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
                return null;
            if (value == 0) value = AdCopyPolicy.UacNormalAccount;   // a value of 0 is taken as a normal account
            return apply(value).ToString(CultureInfo.InvariantCulture);
        }

        private static string Join(IEnumerable<string> values)
        {
            return string.Join("\n", values);
        }

        private static string FirstValue(AdAuditSnapshot snap, string attr)
        {
            List<string> values = snap?.ValuesOf(attr);
            // Only the first value counts, and an empty first value is treated as missing so that
            // callers fall back to the DN.
            return values != null && values.Count > 0 && !string.IsNullOrEmpty(values[0]) ? values[0] : null;
        }

        private static string Get(IReadOnlyDictionary<string, string> p, string key)
        {
            // Missing and whitespace-only parameters both read as null, so each presence check in
            // this class ignores blank input.
            return p.TryGetValue(key, out string v) && !string.IsNullOrWhiteSpace(v) ? v : null;
        }

        private static bool IsTrue(IReadOnlyDictionary<string, string> p, string key)
        {
            // Accepts "true" in any case or "1" after trimming; anything else, including a missing
            // value, is false.
            string v = Get(p, key)?.Trim();
            return string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) || v == "1";
        }

        private static string NullIfEmpty(string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }
    }
}
