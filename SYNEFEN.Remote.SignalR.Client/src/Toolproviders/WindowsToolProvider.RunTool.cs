using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using SYNEFEN.Remote.Lib;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Audit;
using SYNEFEN.Remote.Lib.Windows;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>The Windows dispatcher, the body every recorded write runs, and the agent's lifecycle hooks.</summary>
    public partial class WindowsToolProvider : ToolProvider
    {
        /// <summary>The write ids whose handlers stand in this provider; the catalog's others have no Windows code.</summary>
        internal static readonly HashSet<string> WindowsWrites = new HashSet<string>(StringComparer.Ordinal)
        {
            "local-user-add", "local-user-delete", "local-user-enable", "local-user-disable", "local-user-unlock", "local-user-set-password",
            "local-group-add", "local-group-delete", "local-group-add-member", "local-group-remove-member",
            "share-add", "share-delete", "share-session-close", "open-file-close",
            "disk-set-letter", "disk-format", "task-run", "task-enable", "task-disable",
        };

        /// <summary>
        /// Whether a request is a write this provider runs through the change log: a planned write
        /// that is wrapped (registry, explorer), action-gated (dns, dhcp, wsus, group-policy) or handled here.
        /// </summary>
        internal static bool RunsAudited(string toolId, ToolAuditPlan plan) =>
            plan != null && (plan.Mode == ToolAuditMode.Wrapped
                             || ToolAuditCatalog.ActionGatedTools.Contains(toolId)
                             || WindowsWrites.Contains(toolId));

        public override List<AgentToolResultChunk> RunTool(string toolId, Dictionary<string, string> parameters)
        {
            var p = parameters ?? new Dictionary<string, string>();
            var plan = ToolAuditCatalog.PlanFor(toolId, p);
            if (RunsAudited(toolId, plan))
                return AuditedToolWrite(toolId, plan, p);
            return WriteBody(toolId, p);
        }

        /// <summary>What a request runs: the body of a Deferred write inside the audit flow, or a read.</summary>
        private List<AgentToolResultChunk> WriteBody(string toolId, Dictionary<string, string> p)
        {
            switch (toolId)
            {
                case "local-users": return BuildLocalUsers();
                case "local-groups": return BuildLocalGroups();
                case "local-group-members": return BuildLocalGroupMembers(p);
                case "shares": return BuildShares();
                case "share-sessions": return BuildShareSessions();
                case "open-files": return BuildOpenFiles();
                case "volumes": return BuildVolumes();
                case "physical-disks": return BuildPhysicalDisks();
                case "devices": return BuildDevices();
                case "printers": return BuildPrinters();
                case "monitors": return BuildMonitors();
                case "event-viewer": return BuildEventViewer(p);
                case "scheduled-tasks":
                    return string.Equals(p.GetValueOrDefault("action"), "detail", StringComparison.OrdinalIgnoreCase)
                        ? BuildScheduledTaskDetails(p) : BuildScheduledTasks();
                case "registry": return BuildRegistry(p);
                case "group-policy": return BuildGroupPolicy(p);
                case "group-policy-result": return BuildGroupPolicyResult(p);
                case "dns": return BuildDns(p);
                case "dhcp": return BuildDhcp(p);
                case "wsus": return BuildWsus(p);
                case "active-directory": return BuildActiveDirectory(p);
                case "change-log": return BuildChangeLogTool(p);

                case "local-user-add":
                case "local-user-delete":
                case "local-user-enable":
                case "local-user-disable":
                case "local-user-unlock":
                case "local-user-set-password":
                    return new List<AgentToolResultChunk> { ControlLocalUser(toolId, p) };
                case "local-group-add":
                case "local-group-delete":
                case "local-group-add-member":
                case "local-group-remove-member":
                    return new List<AgentToolResultChunk> { ControlLocalGroup(toolId, p) };
                case "share-add":
                case "share-delete":
                    return new List<AgentToolResultChunk> { ControlShare(toolId, p) };
                case "share-session-close": return new List<AgentToolResultChunk> { ControlShareSession(toolId, p) };
                case "open-file-close": return new List<AgentToolResultChunk> { ControlOpenFile(toolId, p) };
                case "disk-set-letter":
                case "disk-format":
                    return new List<AgentToolResultChunk> { ControlVolume(toolId, p) };
                case "task-run":
                case "task-enable":
                case "task-disable":
                    return new List<AgentToolResultChunk> { ControlScheduledTask(toolId, p) };
                default:
                    return base.RunTool(toolId, p);
            }
        }

        /// <summary>A volume's drive letter or format, through DiskUtility; the volume is named by its letter or device id.</summary>
        private AgentToolResultChunk ControlVolume(string toolId, Dictionary<string, string> p)
        {
            if (ReadOnlyAccess())
                throw new UnauthorizedAccessException(NO_ACCESS_ERROR);
            string volume = (p.GetValueOrDefault("volume") ?? string.Empty).Trim();
            if (volume.Length == 0)
                return ActionResult(toolId, null, "A volume is required.");
            try
            {
                if (toolId == "disk-set-letter")
                {
                    DiskUtility.SetDriveLetter(volume, p.GetValueOrDefault("letter"));
                    return ActionResult(toolId, $"The drive letter of '{volume}' was changed.");
                }
                DiskUtility.FormatVolume(volume, p.GetValueOrDefault("fileSystem"), p.GetValueOrDefault("label"),
                    !string.Equals(p.GetValueOrDefault("quick"), "false", StringComparison.OrdinalIgnoreCase));
                return ActionResult(toolId, $"'{volume}' was formatted.");
            }
            catch (Exception ex)
            {
                log.Warn($"{sessionId}: {toolId} on '{volume}' failed", ex);
                ToolAuditScope.Failed(ex);
                return ActionResult(toolId, null, ex.Message);
            }
        }

        public override void CreateLocalTempUser(string username, string password, bool admin)
        {
            string name = !string.IsNullOrWhiteSpace(username) && !LocalUserManager.UserExists(username)
                ? username
                : TempUserNames.Candidates(sessionId).FirstOrDefault(n => !LocalUserManager.UserExists(n))
                  ?? throw new InvalidOperationException("Every temporary account name for this session is taken.");
            var user = new LocalUserManager(name);
            user.CreateUser(password, "SYNEFEN Remote", "Temporary account for session " + sessionId, true, true);
            tempUser = user;
            user.AddToGroup(admin ? WellKnownSidType.BuiltinAdministratorsSid : WellKnownSidType.BuiltinUsersSid);
            if (LocalUserManager.NeedsToBeAddedToRdpGroup(name))
                user.AddToGroup(WellKnownSidType.BuiltinRemoteDesktopUsersSid);
            // An account left behind stops working a day later.
            user.SetAccountExpirationDate(DateTime.Now.AddDays(1));
            user.CreateProfile();
            user.UpdateProfileRegistry();
            log.Info($"{sessionId}: created the temporary local user '{name}'{(admin ? " (administrator)" : string.Empty)}");
            if (!string.Equals(name, username, StringComparison.OrdinalIgnoreCase))
                SignalRClient.GetInstance?.ShowErrorMessageWebsupporter($"The temporary account was created as '{name}'.");
        }

        /// <summary>Runs a command line as the desktop user (as the agent when it already is that user); true when it exits 0.</summary>
        public override Task<bool> Execute(string command) => Task.Run(() =>
        {
            using var user = DesktopUser();
            if (user == null)
            {
                using var process = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + command) { UseShellExecute = false, CreateNoWindow = true });
                process.WaitForExit();
                return process.ExitCode == 0;
            }
            var result = UserProcess.Run("cmd.exe /c " + command, user.Handle, "Default", Array.Empty<byte>(), TimeSpan.FromMinutes(5));
            return !result.TimedOut && result.ExitCode == 0;
        });

        /// <summary>Ends every held sign-in and directory connection and removes the session's temporary account; neither may outlive it.</summary>
        public override void Cleanup()
        {
            DisposeAdCredential("the session ended");
            DisposeDnsCredential("the session ended");
            DisposeDhcpCredential("the session ended");
            DisposeWsusCredential("the session ended");
            if (tempUser == null) return;
            try
            {
                tempUser.CloseUserSession();
                tempUser.DeleteProfile();
                tempUser.Delete();
            }
            catch (Exception e)
            {
                log.Warn($"{sessionId}: the temporary local user '{tempUser.Username}' could not be removed", e);
            }
            tempUser = null;
        }

        /// <summary>Ends in-session helpers an earlier agent left behind.</summary>
        public override void StartupCleanup()
        {
            using var self = Process.GetCurrentProcess();
            // An agent that is itself orphaned would count among the leftovers.
            if (OrphanProcessUtility.IsOrphaned(self)) return;
            int killed = OrphanProcessUtility.KillOrphansRunningFrom(AppContext.BaseDirectory, Path.GetFileNameWithoutExtension(Compat.ProcessPath));
            if (killed > 0) log.Info($"{sessionId}: ended {killed} orphaned helper(s)");
        }

        /// <summary>Shows the file selected in Explorer, in the desktop user's session.</summary>
        internal override void OpenFileLocation(string fileLocation)
        {
            string commandLine = $"explorer.exe /select,\"{fileLocation}\"";
            if (ShouldImpersonate)
                ImpersonationHelper.CreateNewProcess(commandLine, EffectiveUser, "Default", Path.GetDirectoryName(fileLocation), false)?.Dispose();
            else
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{fileLocation}\"") { UseShellExecute = false })?.Dispose();
        }

        /// <summary>Opens the session's chat window, the program's chat command, in the desktop user's session.</summary>
        internal void StartChatWindow()
        {
            string arguments = "chat --ChatSessionId " + sessionId;
            try
            {
                if (ShouldImpersonate)
                    ImpersonationHelper.CreateNewProcess($"\"{Compat.ProcessPath}\" {arguments}", GetResolvedDesktopUser(), "Default", AppContext.BaseDirectory, false)?.Dispose();
                else
                    Process.Start(new ProcessStartInfo(Compat.ProcessPath, arguments) { UseShellExecute = false })?.Dispose();
            }
            catch (Exception e)
            {
                log.Warn(sessionId + ": the chat window could not be started", e);
            }
        }
    }
}
