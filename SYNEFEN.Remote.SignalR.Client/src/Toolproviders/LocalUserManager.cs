/*
 * Manages local Windows accounts, their group memberships, profiles and interactive sessions
 * through NetAPI32, USERENV and WTS interop calls. Each instance is bound to one username and
 * builds up state as it is used. CreateUser or PopulateUserInfo fill UserSid, and CreateProfile or
 * PopulateUserInfo fill HomeDirectory. AddToGroup, CreateProfile, UpdateProfileRegistry and
 * DeleteProfile check for those values first. Account flags are changed by reading the whole flag
 * word, editing one bit and writing the word back, so the other bits keep their values. Static
 * members act on any named account or group, and every buffer allocated with AllocHGlobal is
 * released with FreeHGlobal in a finally block.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Threading;
using SYNEFEN.Remote.Lib.Windows;
using SYNEFEN.Remote.Lib.Windows.Interop;
using NetApiException = SYNEFEN.Remote.Lib.Windows.NetApiException;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders;

[SupportedOSPlatform("windows")]
internal partial class LocalUserManager
{
    /// <summary>
    /// One logger, shared by every instance and by the static helpers, so all account operations
    /// log under the "LocalUserManager" name.
    /// </summary>
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger("LocalUserManager");
    /// <summary>
    /// Set only by the constructor; every instance call passes a null server with this name, so it
    /// always targets the local machine.
    /// </summary>
    public string Username { get; private set; }
    /// <summary>
    /// String form of the account SID. It stays empty until CreateUser or PopulateUserInfo resolves
    /// it, and AddToGroup and CreateProfile refuse to run without it.
    /// </summary>
    public string UserSid { get; private set; }
    /// <summary>
    /// Profile folder path, taken from the path USERENV returns in CreateProfile or from an
    /// existing folder found by PopulateUserInfo; UpdateProfileRegistry requires it and
    /// DeleteProfile skips without it.
    /// </summary>
    public string HomeDirectory { get; private set; }

    /// <summary>
    /// The expiration date of the user account. Null if the account does not expire.
    /// </summary>
    public DateTime? AccountExpirationDate { get; private set; }


    /// <summary>
    /// Only stores the name; nothing is looked up or created, so the SID and home directory stay
    /// unset until a later call fills them.
    /// </summary>
    public LocalUserManager(string username)
    {
        Username = username;
    }

    /// <summary>
    /// Adds the account at info level 1, then resolves its SID and optionally sets the full name.
    /// An add failure throws before any SID is stored, while a full-name failure is only logged by
    /// SetDisplayName.
    /// </summary>
    public void CreateUser(string password, string displayName, string description, bool passwordNeverExpires,
        bool userCannotChangePassword)
    {
        // Only the password length is logged, never its text.
        log.Debug($"Creating user '{Username}' with password length {password.Length}");

        // Example: with both options true the word becomes 0x0201 | 0x10000 | 0x0040 = 0x10241.
        uint userFlags = 0x0201; // UF_NORMAL_ACCOUNT | UF_SCRIPT

        if (passwordNeverExpires) userFlags |= 0x10000; // UF_DONT_EXPIRE_PASSWD

        if (userCannotChangePassword) userFlags |= 0x0040; // UF_PASSWD_CANT_CHANGE

        // Level 1 carries the name, password, privilege, comment and flags in one call, and the
        // description becomes the account comment. The full name is not part of this level, so it
        // needs the separate SetDisplayName step.
        var userInfo = new NETAPI32.USER_INFO_1
        {
            usri1_name = Username,
            usri1_password = password,
            usri1_priv = 1, // USER_PRIV_USER
            usri1_home_dir = null,
            usri1_comment = description,
            usri1_flags = userFlags,
            usri1_script_path = null
        };

        uint parmErr;
        // A null server name means the local machine; the parameter-error index is received but
        // not used.
        var result = NETAPI32.NetUserAdd(null, 1, ref userInfo, out parmErr);

        // Any nonzero status aborts before UserSid is set, so later group and profile calls on
        // this instance fail their SID precondition.
        if (result != 0)
        {
            var errorMessage = GetNetApiErrorMessage(result);
            log.Error($"Failed to create user '{Username}'. Error code: {result}, Error: {errorMessage}");
            throw new NetApiException(result, $"Failed to create user '{Username}': {errorMessage} (Error code: {result})");
        }

        log.Info($"Successfully created user '{Username}'");

        // Get user SID
        UserSid = GetUserSid(Username).ToString();
        log.Debug($"User SID: {UserSid}");

        // A null or empty display name skips the second call and leaves the full name blank.
        if (!string.IsNullOrEmpty(displayName)) SetDisplayName(displayName);
    }

    /// <summary>
    /// Writes only the full name, at info level 1011. Unlike CreateUser it does not throw on
    /// failure; it logs a warning and returns.
    /// </summary>
    public void SetDisplayName(string displayName)
    {
        log.Debug($"Setting display name for user '{Username}' to '{displayName}'");

        var userInfo = new NETAPI32.USER_INFO_1011
        {
            usri1011_full_name = displayName
        };

        // NetUserSetInfo takes a raw pointer here, so the struct is marshalled into unmanaged
        // memory, which the finally block frees whether or not the call succeeds.
        var bufPtr = Marshal.AllocHGlobal(Marshal.SizeOf(userInfo));
        try
        {
            // fDeleteOld is false because the freshly allocated buffer holds no earlier structure
            // to release.
            Marshal.StructureToPtr(userInfo, bufPtr, false);

            uint parmErr;
            // Level 1011 changes the full name alone and leaves the account's other fields as they
            // are.
            var result = NETAPI32.NetUserSetInfo(null, Username, 1011, bufPtr, out parmErr);

            if (result != 0) log.Warn($"Failed to set display name. Error code: {result}");
        }
        finally
        {
            Marshal.FreeHGlobal(bufPtr);
        }
    }

    /// <summary>
    /// Stores the requested date on the instance before writing it at level 1017. A failing call
    /// only logs a warning, and AccountExpirationDate still holds the requested value.
    /// </summary>
    public void SetAccountExpirationDate(DateTime expirationDate)
    {
        log.Debug($"Setting account expiration date for user '{Username}' to {expirationDate}");

        AccountExpirationDate = expirationDate;

        // USER_INFO_1017 stores the account expiration date as seconds since 1970
        var unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Local times are converted to UTC first. Example: a moment two days after the epoch gives
        // 172800 seconds, and the cast drops any fractional second.
        var expirationSeconds = (uint)(expirationDate.ToUniversalTime() - unixEpoch).TotalSeconds;

        var acctExpires = new NETAPI32.USER_INFO_1017
        {
            usri1017_acct_expires = expirationSeconds
        };

        // Same marshal-to-pointer pattern as SetDisplayName; the finally block also frees the
        // buffer on the early return below.
        var bufPtr = Marshal.AllocHGlobal(Marshal.SizeOf(acctExpires));
        try
        {
            Marshal.StructureToPtr(acctExpires, bufPtr, false);

            uint parmErr;
            var result = NETAPI32.NetUserSetInfo(null, Username, 1017, bufPtr, out parmErr);

            if (result != 0)
            {
                var errorMessage = GetNetApiErrorMessage(result);
                log.Warn($"Failed to set account expiration date. Error code: {result}, Error: {errorMessage}");
                return;
            }

            log.Debug($"Successfully set account expiration date to {expirationDate}");
        }
        finally
        {
            Marshal.FreeHGlobal(bufPtr);
        }
    }

    /// <summary>
    /// Turns a well-known group SID into the name that group has on this machine, then adds the
    /// account by that name.
    /// </summary>
    public void AddToGroup(WellKnownSidType groupsid)
    {
        AddToGroup(GetGroupNameFromSidType(groupsid));
    }

    /// <summary>
    /// Adds this instance's account by SID at member level 0, so UserSid must already be set.
    /// Failures throw a plain Exception rather than a NetApiException.
    /// </summary>
    public void AddToGroup(string groupName)
    {
        log.Debug($"Adding user '{Username}' to group '{groupName}'");

        if (string.IsNullOrEmpty(UserSid))
        {
            log.Error($"Cannot add user '{Username}' to group '{groupName}' - UserSid is null or empty");
            throw new InvalidOperationException("UserSid must be set before adding user to groups. Call CreateUser first.");
        }

        // LOCALGROUP_MEMBERS_INFO_0 holds a pointer to a binary SID, not a string, so the SID
        // string is converted and copied into unmanaged memory.
        var sid = new SecurityIdentifier(UserSid);
        var sidBytes = new byte[sid.BinaryLength];
        sid.GetBinaryForm(sidBytes, 0);

        var sidPtr = Marshal.AllocHGlobal(sidBytes.Length);
        try
        {
            Marshal.Copy(sidBytes, 0, sidPtr, sidBytes.Length);

            var members = new NETAPI32.LOCALGROUP_MEMBERS_INFO_0
            {
                lgrmi0_sid = sidPtr
            };

            // Level 0 with an entry count of 1 passes exactly this one SID.
            var result =
                NETAPI32.NetLocalGroupAddMembers(null, groupName, 0, ref members, 1);

            if (result != 0)
            {
                var errorMessage = GetNetApiErrorMessage(result);
                log.Warn($"Failed to add user '{Username}' to group '{groupName}'. Error code: {result}, Error: {errorMessage}");
                throw new Exception($"Failed to add user to group '{groupName}': {errorMessage}");
            }

            log.Debug($"Successfully added user '{Username}' to group '{groupName}'");
        }
        finally
        {
            // Freed only after NetLocalGroupAddMembers returns, because the struct points into
            // this buffer during the call.
            Marshal.FreeHGlobal(sidPtr);
        }
    }

    /// <summary>
    /// Deleting an account that is already gone counts as success, so repeated cleanup calls do not
    /// throw.
    /// </summary>
    public void Delete()
    {
        log.Debug($"Deleting user '{Username}'");
        var result = NETAPI32.NetUserDel(null, Username);

        // 0 = success; NERR_UserNotFound (2221) means the account is already gone.
        switch (result)
        {
            case 0:
            case 2221:
                log.Info($"Successfully deleted user '{Username}'");
                return;
        }

        // Every other status, including 5 for access denied, is thrown as a NetApiException
        // carrying the raw code.
        var errorMessage = GetNetApiErrorMessage(result);
        log.Error($"Failed to delete user '{Username}'. Error code: {result}, Error: {errorMessage}");
        throw new NetApiException(result, $"Failed to delete user '{Username}': {errorMessage}");
    }

    /// <summary>
    ///     Toggles the account's UF_ACCOUNTDISABLE (0x0002) flag.
    /// </summary>
    public void SetAccountEnabled(bool enabled)
    {
        // The full flag word is read first so the write below changes only the disable bit; level
        // 1008 replaces the whole word, so writing a bare value would clear every other flag.
        var flags = ReadAccountFlags();

        // Example: with enabled true, 0x0203 becomes 0x0201; with enabled false, 0x0201 becomes
        // 0x0203.
        if (enabled)
            flags &= ~UF_ACCOUNTDISABLE;
        else
            flags |= UF_ACCOUNTDISABLE;

        // The verb only shapes the error text, for example "Failed to disable account 'svc': ...".
        WriteAccountFlags(flags, enabled ? "enable" : "disable");
        log.Info($"{(enabled ? "Enabled" : "Disabled")} account '{Username}'");
    }

    /// <summary>
    ///     Clears the UF_LOCKOUT (0x0010) flag so a locked-out account can sign in again.
    /// </summary>
    public void Unlock()
    {
        // Same read-modify-write as SetAccountEnabled, but if the lockout bit is already clear no
        // write is made.
        var flags = ReadAccountFlags();

        if ((flags & UF_LOCKOUT) == 0)
        {
            log.Info($"Account '{Username}' was not locked, nothing to unlock");
            return;
        }

        // Example: 0x0211 becomes 0x0201 once bit 0x0010 is cleared.
        WriteAccountFlags(flags & ~UF_LOCKOUT, "unlock");
        log.Info($"Unlocked account '{Username}'");
    }

    /// <summary>
    /// Reads level 1 and returns only usri1_flags. Unlike ReadAccountInfo, a failed lookup throws a
    /// NetApiException.
    /// </summary>
    internal uint ReadAccountFlags()
    {
        var result = NETAPI32.NetUserGetInfo(null, Username, 1, out var bufPtr);
        if (result != 0)
            throw new NetApiException(result,
                $"Failed to read account '{Username}': {GetNetApiErrorMessage(result)}");

        try
        {
            var info = Marshal.PtrToStructure<NETAPI32.USER_INFO_1>(bufPtr);
            return info.usri1_flags;
        }
        finally
        {
            // The Net API allocated this buffer, so it is returned through NetApiBufferFree, not
            // FreeHGlobal.
            NETAPI32.NetApiBufferFree(bufPtr);
        }
    }

    /// <summary>
    /// Reads level 20 for the full name, comment and flags. Any nonzero status yields null instead
    /// of an exception, and null strings come back as empty strings.
    /// </summary>
    internal (string fullName, string description, uint flags)? ReadAccountInfo()
    {
        var result = NETAPI32.NetUserGetInfo(null, Username, 20, out var bufPtr);
        if (result != 0) return null;

        try
        {
            var info = Marshal.PtrToStructure<NETAPI32.USER_INFO_20>(bufPtr);
            return (info.usri20_full_name ?? string.Empty, info.usri20_comment ?? string.Empty,
                info.usri20_flags);
        }
        finally
        {
            NETAPI32.NetApiBufferFree(bufPtr);
        }
    }

    /// <summary>
    /// Any failure to translate the name, such as an unknown account, becomes null; GetUserSid
    /// instead logs the failure and rethrows it.
    /// </summary>
    internal static string TryGetSid(string username)
    {
        try
        {
            return new NTAccount(username).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the group comment read at level 1, or null for a blank name or any nonzero status.
    /// </summary>
    internal static string ReadGroupDescription(string groupName)
    {
        if (string.IsNullOrWhiteSpace(groupName)) return null;

        var result = NETAPI32.NetLocalGroupGetInfo(null, groupName, 1, out var bufPtr);
        if (result != 0) return null;

        try
        {
            var info = Marshal.PtrToStructure<NETAPI32.LOCALGROUP_INFO_1>(bufPtr);
            return info.lgrpi1_comment;
        }
        finally
        {
            NETAPI32.NetApiBufferFree(bufPtr);
        }
    }

    /// <summary>
    /// Writes the whole flag word at level 1008, so callers must pass the complete word they read,
    /// not a single bit.
    /// </summary>
    private void WriteAccountFlags(uint flags, string verb)
    {
        var userInfo = new NETAPI32.USER_INFO_1008
        {
            usri1008_flags = flags
        };

        var bufPtr = Marshal.AllocHGlobal(Marshal.SizeOf(userInfo));
        try
        {
            Marshal.StructureToPtr(userInfo, bufPtr, false);

            // The parameter-error index is discarded; only the status decides success.
            var result = NETAPI32.NetUserSetInfo(null, Username, 1008, bufPtr, out _);
            if (result != 0)
                throw new NetApiException(result,
                    $"Failed to {verb} account '{Username}': {GetNetApiErrorMessage(result)}");
        }
        finally
        {
            Marshal.FreeHGlobal(bufPtr);
        }
    }

    /// <summary>
    ///     Sets a new password on the account (USER_INFO_1003).
    /// </summary>
    public void SetPassword(string password)
    {
        // A null password is sent as an empty string at level 1003. Whether the account policy
        // accepts it is up to the API, and a rejection throws a NetApiException.
        var userInfo = new NETAPI32.USER_INFO_1003
        {
            usri1003_password = password ?? string.Empty
        };

        var bufPtr = Marshal.AllocHGlobal(Marshal.SizeOf(userInfo));
        try
        {
            Marshal.StructureToPtr(userInfo, bufPtr, false);

            var result = NETAPI32.NetUserSetInfo(null, Username, 1003, bufPtr, out _);
            if (result != 0)
                throw new NetApiException(result,
                    $"Failed to reset password for '{Username}': {GetNetApiErrorMessage(result)}");
        }
        finally
        {
            Marshal.FreeHGlobal(bufPtr);
        }

        // Reached only on success, because a failure has already thrown inside the try block.
        log.Info($"Reset password for account '{Username}'");
    }

    /// <summary>
    /// Creates a local group with a name and comment at level 1. A blank name throws before any API
    /// call, and the error text includes the parameter-error index the API returns.
    /// </summary>
    public static void CreateLocalGroup(string groupName, string description)
    {
        if (string.IsNullOrWhiteSpace(groupName))
            throw new ArgumentException("A group name is required.");

        var info = new NETAPI32.LOCALGROUP_INFO_1
        {
            lgrpi1_name = groupName,
            lgrpi1_comment = description ?? string.Empty
        };

        var result = NETAPI32.NetLocalGroupAdd(null, 1, ref info, out var parmErr);
        if (result != 0)
            throw new NetApiException(result,
                $"Failed to create group '{groupName}': {GetNetApiErrorMessage(result)} (parm {parmErr})");

        log.Info($"Created local group '{groupName}'");
    }

    /// <summary>
    /// Deletes a group by name. Unlike Delete for user accounts, no status is treated as already
    /// gone: every nonzero result throws.
    /// </summary>
    public static void DeleteLocalGroup(string groupName)
    {
        if (string.IsNullOrWhiteSpace(groupName))
            throw new ArgumentException("A group name is required.");

        var result = NETAPI32.NetLocalGroupDel(null, groupName);
        if (result != 0)
            throw new NetApiException(result,
                $"Failed to delete group '{groupName}': {GetNetApiErrorMessage(result)}");

        log.Info($"Deleted local group '{groupName}'");
    }

    /// <summary>
    /// Level 3 takes the member as a name string, such as "DOMAIN\name" or a bare local name, so
    /// the API resolves it rather than this code; one entry is passed.
    /// </summary>
    public static void AddGroupMember(string groupName, string member)
    {
        if (string.IsNullOrWhiteSpace(groupName) || string.IsNullOrWhiteSpace(member))
            throw new ArgumentException("A group and a member name are required.");

        var info = new NETAPI32.LOCALGROUP_MEMBERS_INFO_3
        {
            lgrmi3_domainandname = member
        };

        var result = NETAPI32.NetLocalGroupAddMembers(null, groupName, 3, ref info, 1);
        if (result != 0)
            throw new NetApiException(result,
                $"Failed to add '{member}' to group '{groupName}': {GetNetApiErrorMessage(result)}");

        log.Info($"Added '{member}' to group '{groupName}'");
    }

    /// <summary>
    /// Mirror of AddGroupMember using NetLocalGroupDelMembers at level 3. Any nonzero status
    /// throws, including 1387, which the error table labels "No such member".
    /// </summary>
    public static void RemoveGroupMember(string groupName, string member)
    {
        if (string.IsNullOrWhiteSpace(groupName) || string.IsNullOrWhiteSpace(member))
            throw new ArgumentException("A group and a member name are required.");

        var info = new NETAPI32.LOCALGROUP_MEMBERS_INFO_3
        {
            lgrmi3_domainandname = member
        };

        var result = NETAPI32.NetLocalGroupDelMembers(null, groupName, 3, ref info, 1);
        if (result != 0)
            throw new NetApiException(result,
                $"Failed to remove '{member}' from group '{groupName}': {GetNetApiErrorMessage(result)}");

        log.Info($"Removed '{member}' from group '{groupName}'");
    }

    /// <summary>
    /// Asks USERENV to create the profile for this SID and name, then records the returned folder
    /// as HomeDirectory. Requires UserSid from CreateUser or PopulateUserInfo.
    /// </summary>
    public void CreateProfile()
    {
        if (string.IsNullOrEmpty(UserSid))
            throw new InvalidOperationException("UserSid must be set before creating a profile. Call CreateUser first.");

        log.Debug($"Creating profile for user '{Username}' with SID {UserSid}");

        // The builder's capacity is passed as the buffer size, so the API can write at most 240
        // characters of path.
        var profilePath = new StringBuilder(240);
        var size = (uint)profilePath.Capacity;
        var result = USERENV.CreateProfile(UserSid, Username, profilePath, size);

        // The result is an HRESULT, so it is turned into an exception object for logging; if no
        // exception object results, the message falls back to "Unknown error".
        if (result != 0)
        {
            log.Error($"Error while creating profile. Error code: {result}");
            var e = Marshal.GetExceptionForHR(result);
            if (e != null)
            {
                log.Error(e.Message);
                log.Error(e.StackTrace);
            }

            throw new Exception($"Failed to create profile for user '{Username}': {e?.Message ?? "Unknown error"}");
        }

        HomeDirectory = profilePath.ToString();
        log.Info($"Successfully created profile at '{HomeDirectory}'");
    }

    /// <summary>
    /// Loads the user's registry hive, writes two values that suppress first-sign-in screens, and
    /// unloads it. It needs both UserSid and HomeDirectory, so it runs after CreateProfile.
    /// </summary>
    public void UpdateProfileRegistry()
    {
        if (string.IsNullOrEmpty(UserSid))
            throw new InvalidOperationException("UserSid must be set before updating registry. Call CreateUser first.");

        if (string.IsNullOrEmpty(HomeDirectory))
            throw new InvalidOperationException(
                "HomeDirectory must be set before updating registry. Call CreateProfile first.");

        log.Debug($"Updating registry for user '{Username}'");

        try
        {
            RegistryUtility.UpgradeProcessToken();

            // Once loaded, the hive sits under HKEY_USERS with the SID as its key name, which is
            // why both paths below start with UserSid.
            RegistryUtility.LoadUserRegistry(UserSid, HomeDirectory);

            // Disable microsoft privacy settings experience key
            var regKeyOOBE = Microsoft.Win32.Registry.Users.CreateSubKey(
                UserSid + "\\Software\\Policies\\Microsoft\\Windows\\OOBE");
            regKeyOOBE.SetValue("DisablePrivacyExperience", 1, Microsoft.Win32.RegistryValueKind.DWord);
            regKeyOOBE.Close();
            log.Debug("Disabled microsoft privacy settings experience");

            // Disable first logon animation
            var regKey = Microsoft.Win32.Registry.Users.OpenSubKey(
                UserSid + "\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon", true);
            // Unlike the OOBE policy key, this key is opened rather than created, so it must
            // already exist in the loaded profile. The writable flag passed to OpenSubKey is what
            // allows SetValue.
            regKey.SetValue("EnableFirstLogonAnimation", 0, Microsoft.Win32.RegistryValueKind.DWord);
            regKey.Close();
            log.Debug("Disabled first logon animation");

            // Runs after both keys are closed, since open key handles into the hive would keep it
            // in use.
            RegistryUtility.UnloadUserRegistry(UserSid);

            log.Info("Successfully updated registry settings");
        }
        catch (Exception ex)
        {
            log.Warn($"Error updating registry: {ex.Message}");
            // A bare throw keeps the original stack, so callers see the registry failure itself.
            throw;
        }
    }

    /// <summary>
    /// Deletes the user profile from disk and registry.
    ///
    /// Retries the profile removal when an attempt fails with a
    /// Win32 sharing violation (error 32 / ERROR_SHARING_VIOLATION).
    /// </summary>
    public void DeleteProfile()
    {
        // With these limits the loop sleeps at most nine times, about nine seconds, before giving
        // up.
        const int maxAttempts = 10;
        const int delayMilliseconds = 1000;

        // USERENV.DeleteProfile needs both values; without them the method returns quietly instead
        // of throwing.
        if (string.IsNullOrEmpty(UserSid))
        {
            log.Warn("Cannot delete profile - UserSid is not set");
            return;
        }

        if (string.IsNullOrEmpty(HomeDirectory))
        {
            log.Warn("Cannot delete profile - HomeDirectory is not set");
            return;
        }

        log.Debug($"Deleting profile for user '{Username}' with SID {UserSid}");

        const int ERROR_SHARING_VIOLATION = 0x20;

        var lastError = 0;
        // Only a sharing violation, meaning a profile file is still held open, is retried; any
        // other error ends the loop at once.
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            if (USERENV.DeleteProfile(UserSid, HomeDirectory, null))
            {
                log.Info("Successfully deleted profile");
                return;
            }

            // Read straight after the failing call, before any logging, so the code belongs to
            // DeleteProfile.
            lastError = Marshal.GetLastWin32Error();
            // Example: attempts 1 to 9 fail with 32 and each sleeps; attempt 10 fails and breaks
            // out without a further sleep.
            if (lastError != ERROR_SHARING_VIOLATION || attempt >= maxAttempts)
                break;

            log.Warn($"Error code {lastError} (sharing violation) while deleting profile. " +
                     $"Retry attempt {attempt} of {maxAttempts}");
            Thread.Sleep(delayMilliseconds);
        }

        // The final failure is only logged and the method returns normally, so callers get no
        // exception when the profile remains.
        log.Error($"Error while deleting profile after {maxAttempts} attempts. Final error code: {lastError}");
        var e = Marshal.GetExceptionForHR(lastError);
        if (e != null)
        {
            log.Error(e.Message);
            log.Error(e.StackTrace);
        }
    }
    
    /// <summary>
    /// Finds the first session whose user name equals Username and logs it off, then stops. The
    /// comparison uses ==, which is ordinal and case-sensitive.
    /// </summary>
    public void CloseUserSession()
    {
        log.Debug($"Closing session for user '{Username}'");

        var handlePointer = WTSAPI32.WTSOpenServer(Environment.MachineName);
        var sessionInfoPtr = IntPtr.Zero;
        var sessionCount = 0;
        // The reserved value 0 and version 1 are what the API expects. On success it returns a
        // contiguous array of sessionCount entries.
        var enumResult = WTSAPI32.WTSEnumerateSessions(handlePointer, 0, 1, ref sessionInfoPtr, ref sessionCount);
        var sessionInfoSize = Marshal.SizeOf(typeof(WTSAPI32.WTS_SESSION_INFO));
        // The array is walked by adding the struct size to a raw address, one entry per loop pass.
        var currentPtr = (long)sessionInfoPtr;
        if (enumResult != 0)
        {
            for (var index = 0; index < sessionCount; ++index)
            {
                var structure =
                    (WTSAPI32.WTS_SESSION_INFO)Marshal.PtrToStructure((IntPtr)currentPtr, typeof(WTSAPI32.WTS_SESSION_INFO));
                currentPtr += sessionInfoSize;
                if (GetUserNameForWindowsSession(handlePointer, structure.SessionID) == Username)
                {
                    // Passing false makes the call return without waiting for the logoff to
                    // finish.
                    WTSAPI32.WTSLogoffSession(handlePointer, structure.SessionID, false);
                    log.Info($"Logged off user '{Username}' from session {structure.SessionID}");
                    break;
                }
            }
            // Freed only when enumeration succeeded, since only then was a buffer returned; the
            // server handle is closed in both cases.
            WTSAPI32.WTSFreeMemory(sessionInfoPtr);
        }
        WTSAPI32.WTSCloseServer(handlePointer);
    }
    
    /// <summary>
    /// Queries one session's user name, which comes without a domain part, reads it as an ANSI
    /// string and trims it. The finally block frees the query buffer.
    /// </summary>
    private static string GetUserNameForWindowsSession(IntPtr server, uint sessionId)
    {
        var buffer = IntPtr.Zero;
        var str = string.Empty;
        try
        {
            WTSAPI32.WTSQuerySessionInformation(server, sessionId, WTSAPI32.WTS_INFO_CLASS.WTSUserName, out buffer,
                out _);
            str = Marshal.PtrToStringAnsi(buffer).Trim();
        }
        finally
        {
            WTSAPI32.WTSFreeMemory(buffer);
        }
        log.Debug("Got userName " + str + " for sessionId " + sessionId);
        return str;
    }

    /// <summary>
    /// The one-argument form checks the local machine.
    /// </summary>
    public static bool UserExists(string username)  => UserExists(null, username);

    /// <summary>
    /// Level 0 returns the least data and serves only as an existence probe. Every nonzero status,
    /// including access denied, reports false.
    /// </summary>
    public static bool UserExists(string servername, string username)
    {
        // Passing a null (or empty) servername queries the local machine.
        var result = NETAPI32.NetUserGetInfo(servername, username, 0, out var bufferPtr);
        if (result == 0)
        {
            // A buffer exists only on success, so only this branch frees it.
            NETAPI32.NetApiBufferFree(bufferPtr);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Fills UserSid and HomeDirectory for an account that already exists, so later group and
    /// profile calls pass their preconditions. Each step logs a failure and carries on rather than
    /// throwing.
    /// </summary>
    public void PopulateUserInfo()
    {
        log.Debug($"Populating user info for existing user '{Username}'");

        // Get user SID
        try
        {
            UserSid = GetUserSid(Username).ToString();
            log.Debug($"User SID: {UserSid}");
        }
        catch (Exception ex)
        {
            log.Warn($"Failed to get SID for user '{Username}': {ex.Message}");
        }

        // Try to get home directory
        try
        {
            // The home directory is guessed as a sibling of the current process's own profile
            // folder. For C:\Users\admin the parent is C:\Users, giving C:\Users\Username, which
            // is kept only if that folder exists.
            var userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var parentDir = Directory.GetParent(userProfilePath)?.FullName;
            var homeDirectory = Path.Combine(parentDir ?? "", Username);
            if (Directory.Exists(homeDirectory))
            {
                HomeDirectory = homeDirectory;
                log.Debug($"User HomeDirectory: {HomeDirectory}");
            }
            else
            {
                log.Debug($"Could not find home directory for user '{Username}'");
            }
        }
        catch (Exception ex)
        {
            log.Warn($"Failed to get home directory for user '{Username}': {ex.Message}");
        }
    }

    /// <summary>
    /// Translates the name to a SID through NTAccount; a failure is logged together with its
    /// exception and rethrown to the caller.
    /// </summary>
    private static SecurityIdentifier GetUserSid(string username)
    {
        try
        {
            var ntAccount = new NTAccount(username);
            return ntAccount.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
        }
        catch (Exception ex)
        {
            log.Error($"Failed to get SID for user '{username}'", ex);
            throw;
        }
    }

    /// <summary>
    /// Maps a few Net API and Win32 codes to short text for messages. Any unlisted code becomes a
    /// generic text; for example 2202 gives "Unknown error (2202)".
    /// </summary>
    private static string GetNetApiErrorMessage(int errorCode)
    {
        return errorCode switch
        {
            0 => "Success",
            5 => "Access denied",
            86 => "Invalid password",
            1387 => "No such member", // ERROR_NO_SUCH_MEMBER (member already not in group)
            2351 => "Invalid computer name",
            2226 => "Not a primary domain controller",
            2223 => "Group already exists",
            2224 => "User already exists",
            2245 => "Password too short",
            2221 => "User not found",
            _ => $"Unknown error ({errorCode})"
        };
    }

    /// <summary>
    /// Builds the well-known SID with no domain SID, translates it to an account name on this
    /// machine, and removes any authority prefix.
    /// </summary>
    public static string GetGroupNameFromSidType(WellKnownSidType sidType)
    {
        var sid = new SecurityIdentifier(sidType, null);

        var groupAccount = sid.Translate(typeof(NTAccount)) as NTAccount;

        // We only want the group name which is the second part of NT literal
        // e.g. BUILTIN\Administrators --> Administrators
        if (groupAccount.Value.Contains("\\")) 
        {
            // Splits on the backslash and takes index 1, the part after the first separator.
            return groupAccount.Value.Split('\\')[1];
        }
        else
        {
            // Return whole thing, if no prefix exists
            return groupAccount.Value;
        }
    }
    
    /// <summary>
    /// Static counterpart of AddToGroup for any named account. It resolves the SID with GetUserSid,
    /// which throws for an unknown name, then removes it at member level 0.
    /// </summary>
    internal static void RemoveFromGroup(string username, WellKnownSidType wellknownGroupSid)
    {
        log.Debug($"Removing user '{username}' from group with SID type {wellknownGroupSid}");

        var groupName = GetGroupNameFromSidType(wellknownGroupSid);

        log.Debug($"Removing user '{username}' from group '{groupName}'");
        var sid = GetUserSid(username);

        var sidBytes = new byte[sid.BinaryLength];
        sid.GetBinaryForm(sidBytes, 0);

        // The binary SID stays in unmanaged memory for the duration of the call and is freed in
        // finally afterwards.
        var sidPtr = Marshal.AllocHGlobal(sidBytes.Length);
        try
        {
            Marshal.Copy(sidBytes, 0, sidPtr, sidBytes.Length);

            var members = new NETAPI32.LOCALGROUP_MEMBERS_INFO_0
            {
                lgrmi0_sid = sidPtr
            };

            var result =
                NETAPI32.NetLocalGroupDelMembers(null, groupName, 0, ref members, 1);

            if (result != 0)
            {
                var errorMessage = GetNetApiErrorMessage(result);
                log.Warn($"Failed to remove user '{username}' from group '{groupName}'. Error code: {result}, Error: {errorMessage}");
                throw new Exception($"Failed to remove user from group '{groupName}': {errorMessage}");
            }

            log.Info($"Successfully removed user '{username}' from group '{groupName}'");
        }
        finally
        {
            Marshal.FreeHGlobal(sidPtr);
        }
    }

    /// <summary>
    /// Reads level 1 and compares usri1_priv with 2. A failed lookup is logged and reported as
    /// false, not thrown.
    /// </summary>
    public static bool HasAdminPrivileges(string servername, string username)
    {
        log.Debug($"Checking if user '{username}' has admin privileges");

        // Try to get user's privilege level
        var result = NETAPI32.NetUserGetInfo(servername, username, 1, out var bufferPtr);

        if (result != 0)
        {
            var errorMessage = GetNetApiErrorMessage(result);
            log.Warn($"Failed to get user info for '{username}'. Error code: {result}, Error: {errorMessage}");
            return false;
        }

        try
        {
            var userInfo = Marshal.PtrToStructure<NETAPI32.USER_INFO_1>(bufferPtr);

            // USER_PRIV_ADMIN (2) means the user is a local administrator
            var isAdmin = userInfo.usri1_priv == 2;

            log.Debug($"User '{username}' privilege level: {userInfo.usri1_priv}, Is admin: {isAdmin}");
            return isAdmin;
        }
        finally
        {
            NETAPI32.NetApiBufferFree(bufferPtr);
        }
    }

    /// <summary>
    /// Parses a username string and extracts the domain and username parts
    /// Supports formats: "domain\username" and "username@domain"
    /// </summary>
    /// <param name="username">Username string to parse (e.g. "DOMAIN\user", "user@DOMAIN")</param>
    /// <returns>Tuple of (domain, username) where domain is null if none is given, username is always populated</returns>
    internal static (string domain, string username) ParseUsername(string username)
    {
        // Check for domain\username format
        var backslashIndex = username.IndexOf('\\');
        if (backslashIndex > 0 && backslashIndex < username.Length - 1)
        {
            var domain = username.Substring(0, backslashIndex);
            var user = username.Substring(backslashIndex + 1);
            // The backslash form is checked first, so "a\b@c" becomes ("a", "b@c") and the @ is
            // never split.
            if (!string.IsNullOrWhiteSpace(domain) && !string.IsNullOrWhiteSpace(user))
            {
                return (domain, user);
            }
        }

        // Check for username@domain format (UPN)
        var atIndex = username.IndexOf('@');
        // Example: "user@corp" gives ("corp", "user"), while "@corp" and "user@" fall through to
        // the no-domain return.
        if (atIndex > 0 && atIndex < username.Length - 1)
        {
            var user = username.Substring(0, atIndex);
            var domain = username.Substring(atIndex + 1);
            if (!string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(domain))
            {
                return (domain, user);
            }
        }

        // No domain specified, return null for domain
        return (null, username);
    }
    
    /// <summary>
    /// Returns true only when the account exists, is not an administrator by privilege level, and
    /// is not yet in Remote Desktop Users. The checks run in that order and stop at the first one
    /// that answers.
    /// </summary>
    public static bool NeedsToBeAddedToRdpGroup(string username)
    {
        log.Debug($"Checking if user '{username}' needs to be added to Remote Desktop Group");

        // Check user exists
        if (!UserExists(username))
        {
            log.Debug($"User '{username}' does not exist on the machine, can't add it to Remote Desktop Group");
            return false;
        }

        // Check whether the user already has admin privileges,
        // in this case the Remote Desktop Group is not needed
        if (HasAdminPrivileges(null, username))
        {
            log.Debug($"User '{username}' already has admin privileges, does not need the Remote Desktop Group");
            return false;
        }

        // Check whether the user is already in the remote group
        var userSid = GetUserSid(username);
        // The SID from GetUserSid above is checked against the built-in Remote Desktop Users
        // group; GetUserSid rethrows if the name cannot be translated.
        if (IsInGroup(userSid, WellKnownSidType.BuiltinRemoteDesktopUsersSid))
        {
            log.Debug($"User '{username}' is already in the Remote Desktop Group and does not need to be added");
            return false;
        }
        
        log.Debug($"User '{username}' is NOT in the Remote Desktop Group, it needs to be added");
        return true;
    }
}
