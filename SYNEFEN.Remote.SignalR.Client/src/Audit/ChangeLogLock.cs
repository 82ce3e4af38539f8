/*
 * Creates or opens a named Windows mutex that serves as the change log lock, and refuses a lock
 * whose owner is not an accepted account. ThisProcessIsTrusted checks the current account, and
 * Security builds an access list giving full control to SYSTEM and Administrators, plus one user
 * in the overload. Open and OpenForUser create the mutex with that list. When the name already
 * exists, they read its owner through OwnerOf and keep the handle only for an accepted owner.
 * Otherwise they dispose it and return null with the reason in refused.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace SYNEFEN.Remote.SignalR.Client.Audit
{
    [SupportedOSPlatform("windows")]
    internal static class ChangeLogLock
    {
        internal static bool ThisProcessIsTrusted()
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                // SYSTEM is accepted by its SID alone; any other account must hold the
                // Administrators group.
                if (identity.User?.Value == "S-1-5-18") return true;
                return new WindowsPrincipal(identity).IsInRole(new SecurityIdentifier("S-1-5-32-544"));
            }
            catch (Exception)
            {
                // An identity that cannot be read counts as untrusted, so Open then refuses.
                return false;
            }
        }

        internal static MutexSecurity Security()
        {
            var security = new MutexSecurity();
            // Nothing is inherited from the parent object here, or the lock would
            // carry whatever the folder it was created in happens to allow.
            security.SetAccessRuleProtection(true, false);
            const MutexRights rights = MutexRights.FullControl;
            security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier("S-1-5-18"), rights, AccessControlType.Allow));
            security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier("S-1-5-32-544"), rights, AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// Hands back the shared lock, or null with the reason: the caller then knows
        /// the log is not being written rather than writing an entry it cannot prove.
        /// </summary>
        internal static Mutex Open(string name, bool thisProcessIsTrusted, out string refused)
        {
            refused = null;
            if (!thisProcessIsTrusted)
            {
                refused = "this process does not run as SYSTEM or an administrator, so it cannot write the change log";
                return null;
            }
            // The security argument only takes effect when the mutex is new; an existing one keeps
            // its own access list, which is why its owner is checked next.
            var mutex = MutexAcl.Create(false, name, out var createdNew, Security());
            if (createdNew) return mutex;
            var owner = OwnerOf(mutex);
            if (owner == "S-1-5-18" || owner == "S-1-5-32-544") return mutex;
            // The handle is released before returning null, so a refused caller holds nothing.
            mutex.Dispose();
            refused = owner == null
                ? "the owner of the change log lock could not be read"
                : "the change log lock was made by " + owner + ", not by SYSTEM or Administrators";
            return null;
        }

        /// <summary>
        /// This is the SYSTEM and Administrators list with one more full-control entry for the
        /// given user SID.
        /// </summary>
        internal static MutexSecurity Security(string userSid)
        {
            var security = Security();
            const MutexRights rights = MutexRights.FullControl;
            security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(userSid), rights, AccessControlType.Allow));
            return security;
        }

        internal static Mutex OpenForUser(string name, string userSid, out string refused)
        {
            refused = null;
            var mutex = MutexAcl.Create(false, name, out var createdNew, Security(userSid));
            if (createdNew) return mutex;
            var owner = OwnerOf(mutex);
            // Owners are compared as SID strings, so userSid must be in the same string form that
            // OwnerOf returns.
            if (owner == userSid || owner == "S-1-5-18" || owner == "S-1-5-32-544")
                return mutex;
            mutex.Dispose();
            refused = owner == null
                ? "the owner of the change log lock could not be read"
                : "the change log lock was made by " + owner + ", not by this user, SYSTEM or Administrators";
            return null;
        }

        internal static string OwnerOf(Mutex mutex)
        {
            // Null, whether from a missing owner or a thrown error, makes both callers refuse the
            // lock.
            try { return mutex.GetAccessControl().GetOwner(typeof(SecurityIdentifier))?.Value; }
            catch (Exception) { return null; }
        }
    }
}
