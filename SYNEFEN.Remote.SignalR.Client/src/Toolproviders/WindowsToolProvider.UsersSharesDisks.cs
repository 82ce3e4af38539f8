/*
 * Provides the Windows agent's tools for local users and groups, shared folders, share sessions,
 * open files and disks. The Build methods enumerate system data into string rows and pass them to
 * ChunkTable with a source id and column headers. The Control methods make changes and return one
 * ActionResult chunk. Each Control method first throws if access is read-only, then checks its
 * parameters and records audit facts about the state before the change through ToolAuditScope. In
 * most cases it calls Begin right before the call that makes the change. Any exception after the
 * access check is logged, marked as failed on the audit scope, and returned as an error result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.ServiceProcess;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.Lib.Utility;
using SYNEFEN.Remote.Lib.Windows;
using SYNEFEN.Remote.SignalR.Client.Audit;
using ServiceController = System.ServiceProcess.ServiceController;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    public partial class WindowsToolProvider : ToolProvider
    {
        /// <summary>
        /// Builds the local user groups grid (the "local-groups" source).
        /// </summary>
        private List<AgentToolResultChunk> BuildLocalGroups()
        {
            // If enumeration throws partway through, the rows added so far are kept, and the catch
            // only logs. The caller therefore gets a partial or empty table rather than an error.
            List<List<string>> rows = new List<List<string>>();
            try
            {
                foreach (LocalAccountsUtility.LocalGroupEntry g in LocalAccountsUtility.GetLocalGroups())
                    rows.Add(new List<string> { g.Name, g.MemberCount.ToString(), g.Description });
            }
            catch (Exception ex) { log.Warn(sessionId + ": Could not enumerate local groups", ex); }

            // Sorts case-insensitively by group name (column 0), so "admins" and "Admins" sort
            // together regardless of the order the enumeration returned.
            rows = rows
                .OrderBy(r => r[0], StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Each row holds the same three cells in the same order as these headers: name, member
            // count and description.
            return ChunkTable(
                "local-groups",
                new List<string> { "Group", "Members", "Description" },
                rows
            );
        }

        /// <summary>
        /// Builds the members grid for the selected local group (the
        /// "local-group-members" source).
        /// </summary>
        private List<AgentToolResultChunk> BuildLocalGroupMembers(Dictionary<string, string> parameters)
        {
            // A missing or blank "group" parameter is not an error here. It skips enumeration and
            // yields an empty members table.
            string group = parameters.GetValueOrDefault("group") ?? "";
            List<List<string>> rows = new List<List<string>>();
            if (!string.IsNullOrWhiteSpace(group))
            {
                try
                {
                    foreach (LocalAccountsUtility.LocalGroupMemberEntry m in LocalAccountsUtility.GetGroupMembers(group))
                        rows.Add(new List<string> { m.Name, m.Kind });
                }
                catch (Exception ex)
                {
                    // The group name is included in the warning so a failure can be traced to the
                    // specific group that was requested.
                    log.Warn(sessionId + ": Could not enumerate members of group '" + group + "'", ex);
                }
            }

            // Members are ordered case-insensitively by name, just like the group list.
            rows = rows
                .OrderBy(r => r[0], StringComparer.OrdinalIgnoreCase)
                .ToList();
            return ChunkTable(
                "local-group-members",
                new List<string> { "Member", "Kind" },
                rows
            );
        }

        /// <summary>
        /// Handles the local user account actions: add (creates the account), delete, enable/disable, unlock and
        /// password reset.
        /// </summary>
        private AgentToolResultChunk ControlLocalUser(string toolId, Dictionary<string, string> parameters)
        {
            // This check sits outside the try block. The UnauthorizedAccessException therefore
            // reaches the caller instead of becoming an error result, and no audit failure is
            // recorded here.
            if (ReadOnlyAccess())
                throw new UnauthorizedAccessException(NO_ACCESS_ERROR);

            try
            {
                // The add action is handled before the shared username read below. Unlike the
                // other actions, it never builds a LocalUserManager before validating, and it
                // reads its own fullName and password parameters.
                if (toolId == "local-user-add")
                {
                    // The username is trimmed, so "  bob " creates "bob". The full name and
                    // password are used exactly as given.
                    string newUser = (parameters.GetValueOrDefault("username") ?? "").Trim();
                    string fullName = parameters.GetValueOrDefault("fullName") ?? "";
                    // An empty password is passed straight through to CreateUser. Only the
                    // set-password action rejects an empty password.
                    string password = parameters.GetValueOrDefault("password") ?? "";

                    if (string.IsNullOrWhiteSpace(newUser))
                        return ActionResult(toolId, null, "A username is required.");

                    // An existing name produces a refused result with reason "exists" instead of
                    // an error. This check runs before any audit Begin, so nothing is recorded as
                    // started.
                    if (LocalUserManager.UserExists(newUser))
                        return RefusedResult(toolId, "A user named '" + newUser + "' already exists.", "exists");

                    LocalUserManager addMgr = new LocalUserManager(newUser);
                    // Begin marks the audited change as started immediately before the account is
                    // created. A failure in CreateUser then lands in the catch block as a failure
                    // of a started action.
                    ToolAuditScope.Begin();
                    addMgr.CreateUser(password, fullName, "", true, false);
                    // The SID is read after creation, since the account does not exist before
                    // CreateUser returns.
                    ToolAuditScope.Fact("sid", addMgr.UserSid);
                    log.Info(sessionId + ": Created local user '" + newUser + "'");
                    return ActionResult(toolId, "User '" + newUser + "' was created.");
                }

                // Every action below this point needs a username. A blank one returns an error
                // result before any account lookup.
                string username = (parameters.GetValueOrDefault("username") ?? "").Trim();
                if (string.IsNullOrWhiteSpace(username))
                    return ActionResult(toolId, null, "A username is required.");

                LocalUserManager mgr = new LocalUserManager(username);
                switch (toolId)
                {
                    case "local-user-delete":
                        // User info is loaded before the audit snapshot is taken and before the
                        // account is deleted.
                        mgr.PopulateUserInfo();
                        // The full pre-delete snapshot (SID, names, flags, groups) is captured
                        // only when an audit scope is active. The delete itself runs either way.
                        if (ToolAuditScope.Active)
                            ReportAccountBeforeDelete(mgr);
                        ToolAuditScope.Begin();
                        mgr.Delete();
                        return ActionResult(toolId, "User '" + username + "' was deleted.");

                    case "local-user-enable":
                    case "local-user-disable":
                        {
                            // One case serves both actions. The toolId decides the target state:
                            // enable is true only for "local-user-enable".
                            bool enable = toolId == "local-user-enable";
                            // Reads the current flags and tests the disable bit to find the state
                            // before any change. This value is also reported as the "enabled"
                            // fact.
                            bool disabledNow = (mgr.ReadAccountFlags() & LocalUserManager.UF_ACCOUNTDISABLE) != 0;
                            ToolAuditScope.Fact("sid", LocalUserManager.TryGetSid(username));
                            ToolAuditScope.Fact("enabled", disabledNow ? "false" : "true");
                            // The state already matches the request when the account is disabled
                            // and disable was asked for, or enabled and enable was asked for. For
                            // example, with enable true and disabledNow false, false == false
                            // holds, so the action is recorded as a no-op and SetAccountEnabled is
                            // never called.
                            if (disabledNow == !enable)
                            {
                                ToolAuditScope.NoOp(enable ? "already enabled: nothing was changed"
                                    : "already disabled: nothing was changed");
                            }
                            else
                            {
                                // Begin is called only on the path that actually changes the
                                // account. On the no-op path the audit records NoOp instead.
                                ToolAuditScope.Begin();
                                mgr.SetAccountEnabled(enable);
                                if (ToolAuditScope.Active)
                                {
                                    // Flags are re-read after the change, so the audit records the
                                    // state the system reports, not the state that was requested.
                                    bool enabledAfter = (mgr.ReadAccountFlags() &
                                        LocalUserManager.UF_ACCOUNTDISABLE) == 0;
                                    ToolAuditScope.Fact("enabledAfter", enabledAfter ? "true" : "false");
                                }
                            }
                            // The success message is the same whether or not anything changed, so
                            // a no-op still reports "was enabled" or "was disabled".
                            return ActionResult(toolId,
                                enable ? "User '" + username + "' was enabled."
                                    : "User '" + username + "' was disabled.");
                        }

                    case "local-user-unlock":
                        {
                            // The lockout bit is read before unlocking to decide whether the audit
                            // records a started change or a no-op.
                            bool lockedOut = (mgr.ReadAccountFlags() &
                                LocalUserManager.UF_LOCKOUT) != 0;
                            ToolAuditScope.Fact("sid", LocalUserManager.TryGetSid(username));
                            ToolAuditScope.Fact("locked", lockedOut ? "true" : "false");
                            if (lockedOut)
                                ToolAuditScope.Begin();
                            else
                                ToolAuditScope.NoOp("was not locked out: nothing was changed");
                            // Unlock runs in both branches. Only the audit marking depends on
                            // whether the account was locked out.
                            mgr.Unlock();
                            return ActionResult(toolId, "User '" + username + "' is no longer locked out.");
                        }

                    case "local-user-set-password":
                        {
                            string newPassword = parameters.GetValueOrDefault("password") ?? "";
                            // Only an empty string is rejected. A whitespace-only password passes
                            // this check and is handed to SetPassword.
                            if (newPassword.Length == 0)
                                return ActionResult(toolId, null, "A new password is required.");
                            // TryGetSid is used here, as in the enable, disable and unlock
                            // actions, to record the SID before the change.
                            ToolAuditScope.Fact("sid", LocalUserManager.TryGetSid(username));
                            ToolAuditScope.Begin();
                            mgr.SetPassword(newPassword);
                            return ActionResult(toolId, "Password for '" + username + "' was reset.");
                        }

                    default:
                        // Unknown toolIds return an error result instead of throwing, so an
                        // unrecognised action is reported to the caller like any other failure.
                        return ActionResult(toolId, null, "Unsupported user action '" + toolId + "'.");
                }
            }
            catch (Exception ex)
            {
                // Every failure in the actions above goes through this path: log a warning, mark
                // the audit scope failed, and return the exception message as an error result.
                log.Warn(sessionId + ": user action '" + toolId + "' failed", ex);
                ToolAuditScope.Failed(ex);
                return ActionResult(toolId, null, ex.Message);
            }
        }

        /// <summary>
        /// Captures the pre-mutation state of an account before its deletion.
        /// </summary>
        private static void ReportAccountBeforeDelete(LocalUserManager mgr)
        {
            // The SID is recorded first, before the existence check, so it is in the audit even
            // when no account info can be read.
            ToolAuditScope.Fact("sid", mgr.UserSid);
            // ReadAccountInfo returns a nullable tuple. A null result is reported as "exists"
            // false and ends the snapshot.
            var info = mgr.ReadAccountInfo();
            ToolAuditScope.Fact("exists", info != null ? "true" : "false");
            if (info == null)
                return;
            // From how the facts are labelled, Item1 is the full name, Item2 the description and
            // Item3 the account flag bits.
            ToolAuditScope.Fact("fullName", info.Value.Item1);
            ToolAuditScope.Fact("description", info.Value.Item2);
            // The account counts as enabled when the disable bit is clear in Item3.
            ToolAuditScope.Fact("enabled", (info.Value.Item3 & LocalUserManager.UF_ACCOUNTDISABLE) == 0
                ? "true" : "false");
            List<string> groups = mgr.ReadLocalGroups();
            // Group memberships are joined with newlines into one fact. The fact is omitted
            // entirely when the account belongs to no groups.
            if (groups.Count > 0)
                ToolAuditScope.Fact("groups", string.Join("\n", groups));
        }

        /// <summary>
        /// Handles the local user group actions: create, remove, add member and remove member.
        /// </summary>
        private AgentToolResultChunk ControlLocalGroup(string toolId, Dictionary<string, string> parameters)
        {
            if (ReadOnlyAccess())
                throw new UnauthorizedAccessException(NO_ACCESS_ERROR);

            // The group name is read and trimmed once, before the switch, for all four group
            // actions. Each case still checks it for blanks on its own.
            string group = (parameters.GetValueOrDefault("group") ?? "").Trim();
            try
            {
                switch (toolId)
                {
                    case "local-group-add":
                        if (string.IsNullOrWhiteSpace(group))
                            return ActionResult(toolId, null, "A group name is required.");
                        ToolAuditScope.Begin();
                        // The description is passed untrimmed, and defaults to an empty string
                        // when it is absent.
                        LocalUserManager.CreateLocalGroup(group,
                            parameters.GetValueOrDefault("description") ?? "");
                        return ActionResult(toolId, "Group '" + group + "' was created.");

                    case "local-group-delete":
                        if (string.IsNullOrWhiteSpace(group))
                            return ActionResult(toolId, null, "A group name is required.");
                        // The description and member names are captured only when auditing is
                        // active, and always before DeleteLocalGroup removes them.
                        if (ToolAuditScope.Active)
                        {
                            ToolAuditScope.Fact("description", LocalUserManager.ReadGroupDescription(group));
                            List<string> members = LocalAccountsUtility.GetGroupMemberNames(group);
                            // An empty member list adds no "members" fact rather than an empty
                            // one.
                            if (members.Count > 0)
                                ToolAuditScope.Fact("members", string.Join("\n", members));
                        }
                        ToolAuditScope.Begin();
                        LocalUserManager.DeleteLocalGroup(group);
                        return ActionResult(toolId, "Group '" + group + "' was deleted.");

                    case "local-group-add-member":
                        {
                            string member = (parameters.GetValueOrDefault("member") ?? "").Trim();
                            // Both the group and the member must be non-blank. The member name is
                            // trimmed the same way as the group name.
                            if (string.IsNullOrWhiteSpace(group) || string.IsNullOrWhiteSpace(member))
                                return ActionResult(toolId, null, "A group and a member are required.");
                            ToolAuditScope.Begin();
                            LocalUserManager.AddGroupMember(group, member);
                            return ActionResult(toolId, "'" + member + "' was added to '" + group + "'.");
                        }

                    case "local-group-remove-member":
                        {
                            string member = (parameters.GetValueOrDefault("member") ?? "").Trim();
                            // This uses the same validation as add-member. A member that is not in
                            // the group is left for RemoveGroupMember to report, and that error
                            // arrives in the catch block.
                            if (string.IsNullOrWhiteSpace(group) || string.IsNullOrWhiteSpace(member))
                                return ActionResult(toolId, null, "A group and a member are required.");
                            ToolAuditScope.Begin();
                            LocalUserManager.RemoveGroupMember(group, member);
                            return ActionResult(toolId, "'" + member + "' was removed from '" + group + "'.");
                        }

                    default:
                        // Unsupported group toolIds return an error result, matching the behaviour
                        // of the user actions.
                        return ActionResult(toolId, null, "Unsupported group action '" + toolId + "'.");
                }
            }
            catch (Exception ex)
            {
                log.Warn(sessionId + ": group action '" + toolId + "' failed", ex);
                ToolAuditScope.Failed(ex);
                return ActionResult(toolId, null, ex.Message);
            }
        }

        /// <summary>
        /// Builds the shares grid (the "shares" source).
        /// </summary>
        private List<AgentToolResultChunk> BuildShares()
        {
            List<List<string>> rows = new List<List<string>>();
            try
            {
                // Each row follows the header order: name, path, type, connection count and
                // description.
                foreach (SharedFoldersUtility.ShareEntry s in SharedFoldersUtility.GetShares())
                    rows.Add(new List<string>
                        { s.Name, s.Path, s.Type, s.Connections.ToString(), s.Description });
            }
            catch (Exception ex) { log.Warn(sessionId + ": Could not enumerate shares", ex); }

            // Shares are sorted case-insensitively by share name.
            rows = rows
                .OrderBy(r => r[0], StringComparer.OrdinalIgnoreCase)
                .ToList();
            return ChunkTable(
                "shares",
                new List<string> { "Share", "Path", "Type", "Connections", "Description" },
                rows
            );
        }

        /// <summary>
        /// Builds the sharing sessions grid (the "share-sessions" source).
        /// </summary>
        private List<AgentToolResultChunk> BuildShareSessions()
        {
            // Session rows are not sorted. They stay in the order GetSessions returns them.
            List<List<string>> rows = new List<List<string>>();
            try
            {
                foreach (SharedFoldersUtility.ShareSessionEntry s in SharedFoldersUtility.GetSessions())
                    rows.Add(new List<string>
                        { s.Computer, s.User, s.OpenFiles.ToString(), s.Connected, s.Idle });
            }
            catch (Exception ex) { log.Warn(sessionId + ": Could not enumerate share sessions", ex); }

            // The columns match the session fields in order: computer, user, open file count,
            // connected time and idle time.
            return ChunkTable(
                "share-sessions",
                new List<string> { "Computer", "User", "Open Files", "Connected", "Idle" },
                rows
            );
        }

        /// <summary>
        /// Builds the open files grid (the "open-files" source).
        /// </summary>
        private List<AgentToolResultChunk> BuildOpenFiles()
        {
            // Open-file rows also keep enumeration order. The file id in column 0 is the value a
            // close-file request sends back as "fileId".
            List<List<string>> rows = new List<List<string>>();
            try
            {
                foreach (SharedFoldersUtility.OpenFileEntry f in SharedFoldersUtility.GetOpenFiles())
                    rows.Add(new List<string>
                        { f.Id.ToString(), f.Path, f.User, f.Locks.ToString(), f.Access });
            }
            catch (Exception ex) { log.Warn(sessionId + ": Could not enumerate open files", ex); }

            return ChunkTable(
                "open-files",
                new List<string> { "ID", "Path", "Accessed By", "Locks", "Access" },
                rows
            );
        }

        /// <summary>
        /// Handles the share actions: create (add) and remove.
        /// </summary>
        private AgentToolResultChunk ControlShare(string toolId, Dictionary<string, string> parameters)
        {
            if (ReadOnlyAccess())
                throw new UnauthorizedAccessException(NO_ACCESS_ERROR);

            try
            {
                switch (toolId)
                {
                    case "share-add":
                        {
                            // The name and path are both trimmed and both required. The
                            // description is optional and passed untrimmed.
                            string shareName = (parameters.GetValueOrDefault("name") ?? "").Trim();
                            string sharePath = (parameters.GetValueOrDefault("path") ?? "").Trim();
                            if (string.IsNullOrWhiteSpace(shareName) || string.IsNullOrWhiteSpace(sharePath))
                                return ActionResult(toolId, null, "A share name and a folder path are required.");
                            ToolAuditScope.Begin();
                            SharedFoldersUtility.AddShare(shareName, sharePath,
                                parameters.GetValueOrDefault("description") ?? "");
                            return ActionResult(toolId, "Share '" + shareName + "' was created.");
                        }

                    case "share-delete":
                        {
                            string shareName = (parameters.GetValueOrDefault("name") ?? "").Trim();
                            if (string.IsNullOrWhiteSpace(shareName))
                                return ActionResult(toolId, null, "A share name is required.");
                            if (ToolAuditScope.Active)
                            {
                                // The current shares are listed again so the audit can record what
                                // is about to be removed. The name match ignores case.
                                SharedFoldersUtility.ShareEntry matched = SharedFoldersUtility.GetShares()
                                    .FirstOrDefault(s => string.Equals(s.Name, shareName,
                                        StringComparison.OrdinalIgnoreCase));
                                // When no share matches, no facts are recorded, but DeleteShare is
                                // still called and its failure, if any, is handled in the catch
                                // block.
                                if (matched != null)
                                {
                                    ToolAuditScope.Fact("path", matched.Path);
                                    ToolAuditScope.Fact("description", matched.Description);
                                    // Invariant culture keeps the audited connection count free of
                                    // culture-specific number formatting.
                                    ToolAuditScope.Fact("connections", matched.Connections.ToString(
                                        CultureInfo.InvariantCulture));
                                }
                            }
                            ToolAuditScope.Begin();
                            SharedFoldersUtility.DeleteShare(shareName);
                            return ActionResult(toolId, "Share '" + shareName + "' was stopped.");
                        }

                    default:
                        return ActionResult(toolId, null, "Unsupported share action '" + toolId + "'.");
                }
            }
            catch (Exception ex)
            {
                log.Warn(sessionId + ": share action '" + toolId + "' failed", ex);
                // Refuse is recorded before Failed, so the audit carries a reason: "not-found" for
                // any action that throws DirectoryNotFoundException, and "protected" only for an
                // access error during share-add.
                if (ex is DirectoryNotFoundException)
                    ToolAuditScope.Refuse("not-found");
                else if (ex is UnauthorizedAccessException && toolId == "share-add")
                    ToolAuditScope.Refuse("protected");
                ToolAuditScope.Failed(ex);
                return ActionResult(toolId, null, ex.Message);
            }
        }

        /// <summary>
        /// Handles the close-session action: disconnect all of a client computer's sessions, or one user's session.
        /// </summary>
        private AgentToolResultChunk ControlShareSession(string toolId, Dictionary<string, string> parameters)
        {
            if (ReadOnlyAccess())
                throw new UnauthorizedAccessException(NO_ACCESS_ERROR);

            try
            {
                // Unlike the other parameters in this file, client and user are not trimmed. At
                // least one of them must be non-blank.
                string client = parameters.GetValueOrDefault("client") ?? "";
                string user = parameters.GetValueOrDefault("user") ?? "";
                if (string.IsNullOrWhiteSpace(client) && string.IsNullOrWhiteSpace(user))
                    return ActionResult(toolId, null, "A client computer or user is required.");

                if (ToolAuditScope.Active)
                {
                    // Leading backslashes are stripped from both sides, so "\\PC1" matches a
                    // session listed as "PC1". An empty client matches any computer, and a blank
                    // user matches any user.
                    string bare = client.TrimStart('\\');
                    // FirstOrDefault audits only the first matching session, even if the client
                    // and user filters select several.
                    SharedFoldersUtility.ShareSessionEntry matched = SharedFoldersUtility.GetSessions()
                        .FirstOrDefault(x => (bare.Length == 0
                                || string.Equals(x.Computer.TrimStart('\\'), bare, StringComparison.OrdinalIgnoreCase))
                            && (string.IsNullOrWhiteSpace(user)
                                || string.Equals(x.User, user, StringComparison.OrdinalIgnoreCase)));
                    if (matched != null)
                    {
                        ToolAuditScope.Fact("openFiles", matched.OpenFiles.ToString(
                            CultureInfo.InvariantCulture));
                        ToolAuditScope.Fact("connected", matched.Connected);
                    }
                }
                ToolAuditScope.Begin();
                // The raw client value, backslashes included, is passed to CloseSession. Only the
                // audit lookup above uses the stripped form.
                SharedFoldersUtility.CloseSession(client, user);
                return ActionResult(toolId, "The session was closed.");
            }
            catch (Exception ex)
            {
                log.Warn(sessionId + ": close-session action failed", ex);
                ToolAuditScope.Failed(ex);
                return ActionResult(toolId, null, ex.Message);
            }
        }

        /// <summary>
        /// Handles the close-file action: forcibly close one open file.
        /// </summary>
        private AgentToolResultChunk ControlOpenFile(string toolId, Dictionary<string, string> parameters)
        {
            if (ReadOnlyAccess())
                throw new UnauthorizedAccessException(NO_ACCESS_ERROR);

            try
            {
                // The id must parse as an unsigned integer. Text such as "-1", "abc" or an empty
                // value returns an error result before any lookup.
                if (!uint.TryParse(parameters.GetValueOrDefault("fileId") ?? "", out uint fileId))
                    return ActionResult(toolId, null, "A valid file id is required.");
                if (ToolAuditScope.Active)
                {
                    // The audit snapshot looks up the file by exact id. When no file matches, no
                    // facts are recorded but the close is still attempted.
                    SharedFoldersUtility.OpenFileEntry matched = SharedFoldersUtility.GetOpenFiles()
                        .FirstOrDefault(x => x.Id == fileId);
                    if (matched != null)
                    {
                        ToolAuditScope.Fact("path", matched.Path);
                        ToolAuditScope.Fact("user", matched.User);
                        ToolAuditScope.Fact("locks", matched.Locks.ToString(CultureInfo.InvariantCulture));
                        ToolAuditScope.Fact("access", matched.Access);
                    }
                }
                ToolAuditScope.Begin();
                SharedFoldersUtility.CloseFile(fileId);
                // The success message echoes the parsed numeric id rather than the raw parameter
                // text.
                return ActionResult(toolId, "File " + fileId + " was closed.");
            }
            catch (Exception ex)
            {
                log.Warn(sessionId + ": close-file action failed", ex);
                ToolAuditScope.Failed(ex);
                return ActionResult(toolId, null, ex.Message);
            }
        }

        /// <summary>
        /// Builds the volumes grid (the "volumes" source).
        /// </summary>
        private List<AgentToolResultChunk> BuildVolumes()
        {
            List<List<string>> rows = new List<List<string>>();
            try
            {
                foreach (DiskUtility.VolumeEntry v in DiskUtility.GetVolumes())
                {
                    // A zero capacity shows "-" instead of dividing by zero. Otherwise the share
                    // is rounded to a whole percent: for example, 123 free of 500 gives 24.6,
                    // shown as "25%".
                    string pctFree = v.CapacityBytes > 0
                        ? (100.0 * v.FreeBytes / v.CapacityBytes).ToString("0") + "%"
                        : "-";
                    // The capacity and free columns are formatted with FormatBytes, while the
                    // percentage uses the raw byte values.
                    rows.Add(new List<string>
                        { v.Volume, v.Label, v.FileSystem, v.Type,
                          FormatBytes(v.CapacityBytes), FormatBytes(v.FreeBytes), pctFree });
                }
            }
            catch (Exception ex) { log.Warn(sessionId + ": Could not enumerate volumes", ex); }

            // Volumes are sorted case-insensitively by the volume column.
            rows = rows
                .OrderBy(r => r[0], StringComparer.OrdinalIgnoreCase)
                .ToList();
            return ChunkTable(
                "volumes",
                new List<string> { "Volume", "Label", "File System", "Type", "Capacity", "Free", "% Free" },
                rows
            );
        }

        /// <summary>
        /// Builds the physical disks grid (the "physical-disks" source).
        /// </summary>
        private List<AgentToolResultChunk> BuildPhysicalDisks()
        {
            List<List<string>> rows = new List<List<string>>();
            try
            {
                foreach (DiskUtility.PhysicalDiskEntry d in DiskUtility.GetPhysicalDisks())
                    rows.Add(new List<string>
                    {
                        d.Number.ToString(), d.Model, FormatBytes(d.SizeBytes),
                        d.Partitions.ToString(), d.Bus, d.Status
                    });
            }
            catch (Exception ex) { log.Warn(sessionId + ": Could not enumerate physical disks", ex); }

            // Disks are sorted numerically, so disk 10 comes after disk 2 rather than between 1
            // and 2 as a text sort would place it. Any number that fails to parse sorts last, via
            // int.MaxValue.
            rows = rows
                .OrderBy(r => int.TryParse(r[0], out int n) ? n : int.MaxValue)
                .ToList();
            // The Size column is the FormatBytes text of the disk's size, and Partitions is the
            // plain count.
            return ChunkTable(
                "physical-disks",
                new List<string> { "Disk #", "Model", "Size", "Partitions", "Bus", "Status" },
                rows
            );
        }
    }
}
