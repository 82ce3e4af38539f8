using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using log4net;
using SYNEFEN.Remote.Lib.Windows.Interop;

namespace SYNEFEN.Remote.Lib.Windows;

/// <summary>
/// Mounts a user's profile hive (NTUSER.DAT) under HKEY_USERS\&lt;sid&gt; so the agent can write
/// that user's settings before the user first signs in, and unmounts it again.
/// </summary>
[SupportedOSPlatform("windows")]
public static class RegistryUtility
{
    private static readonly ILog log = LogManager.GetLogger("RegistryUtility");

    /// <summary>
    /// Enables SeBackupPrivilege and SeRestorePrivilege on this process's token; loading and
    /// unloading a hive needs both.
    /// </summary>
    public static void UpgradeProcessToken()
    {
        if (!ADVAPI32.OpenProcessToken(Process.GetCurrentProcess().Handle,
                ADVAPI32.TOKEN_ADJUST_PRIVILEGES | ADVAPI32.TOKEN_QUERY, out var token))
            throw new Win32Exception();
        try
        {
            foreach (var privilege in new[] { "SeBackupPrivilege", "SeRestorePrivilege" })
            {
                if (!ADVAPI32.LookupPrivilegeValue(null, privilege, out var luid))
                    throw new Win32Exception();
                var state = new ADVAPI32.TOKEN_PRIVILEGES
                {
                    PrivilegeCount = 1,
                    Luid = luid,
                    Attributes = ADVAPI32.SE_PRIVILEGE_ENABLED
                };
                // AdjustTokenPrivileges succeeds even when the privilege is not held; that case
                // is only reported through the last error (ERROR_NOT_ALL_ASSIGNED = 1300).
                if (!ADVAPI32.AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero)
                    || Marshal.GetLastWin32Error() == 1300)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not enable {privilege}");
            }
            log.Debug("Enabled the backup and restore privileges");
        }
        finally
        {
            ConPtyInterop.CloseHandle(token);
        }
    }

    /// <summary>Loads &lt;profileDir&gt;\NTUSER.DAT as HKEY_USERS\&lt;sid&gt;.</summary>
    public static void LoadUserRegistry(string sid, string profileDir)
    {
        var hive = Path.Combine(profileDir, "NTUSER.DAT");
        var result = ADVAPI32.RegLoadKey(ADVAPI32.HKEY_USERS, sid, hive);
        if (result != 0)
            throw new Win32Exception(result, $"Could not load the registry hive '{hive}' for {sid}");
        log.Debug($"Loaded the registry hive of {sid}");
    }

    /// <summary>Unloads HKEY_USERS\&lt;sid&gt;; every key opened under it must be closed first.</summary>
    public static void UnloadUserRegistry(string sid)
    {
        var result = ADVAPI32.RegUnLoadKey(ADVAPI32.HKEY_USERS, sid);
        if (result != 0)
            throw new Win32Exception(result, $"Could not unload the registry hive of {sid}");
        log.Debug($"Unloaded the registry hive of {sid}");
    }
}
