using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SYNEFEN.Remote.SignalR.Client.Platform
{
    /// <summary>
    /// Secures the change log's folder before it is written: inheritance cut, and full control for
    /// its owners only. Each call answers null when the folder is secured, else the problem.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static class ChangeLogFolderAcl
    {
        private const string LocalSystem = "S-1-5-18";
        private const string Administrators = "S-1-5-32-544";

        /// <summary>The machine-wide folder: SYSTEM and the administrators only.</summary>
        internal static string Secure(string dir, Action<string> info) =>
            Apply(dir, info, () => new SecurityIdentifier(LocalSystem), () => new SecurityIdentifier(Administrators));

        /// <summary>A user's own folder: that user and SYSTEM only.</summary>
        internal static string SecureUserFolder(string dir) =>
            Apply(dir, null, () => { using var me = WindowsIdentity.GetCurrent(); return me.User; }, () => new SecurityIdentifier(LocalSystem));

        private static string Apply(string dir, Action<string> info, params Func<SecurityIdentifier>[] owners)
        {
            try
            {
                var folder = Directory.CreateDirectory(dir);
                if ((folder.Attributes & FileAttributes.ReparsePoint) != 0)
                    return $"the change log folder {dir} is a link, not a folder";
                var security = new DirectorySecurity();
                security.SetAccessRuleProtection(true, false);
                foreach (var sid in owners)
                    security.AddAccessRule(new FileSystemAccessRule(sid(), FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                folder.SetAccessControl(security);
                info?.Invoke($"secured {dir}");
                return null;
            }
            catch (SystemException e)
            {
                return $"the change log folder {dir} could not be secured ({e.GetType().Name}: {e.Message})";
            }
        }
    }
}
