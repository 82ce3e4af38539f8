using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using SYNEFEN.Remote.Lib.Windows;
using SYNEFEN.Remote.Lib.Windows.Interop;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders;

/// <summary>
/// The account flags the tool provider reads, the account's local groups, group membership by
/// SID and the domain controller lookup.
/// </summary>
internal partial class LocalUserManager
{
    /// <summary>The account is disabled.</summary>
    public const uint UF_ACCOUNTDISABLE = 0x0002;

    /// <summary>The account is locked out.</summary>
    public const uint UF_LOCKOUT = 0x0010;

    /// <summary>
    /// The local groups the account belongs to directly, by name; empty when the account cannot
    /// be read.
    /// </summary>
    internal List<string> ReadLocalGroups()
    {
        var groups = new List<string>();
        // Flags 0: direct memberships only, not those through a global group.
        var result = NETAPI32.NetUserGetLocalGroups(null, Username, 0, 0, out var bufPtr, 0xFFFFFFFF, out var read, out _);
        if (result != 0)
        {
            log.Debug($"Could not read the local groups of '{Username}': {GetNetApiErrorMessage(result)}");
            return groups;
        }

        try
        {
            var size = Marshal.SizeOf<NETAPI32.LOCALGROUP_USERS_INFO_0>();
            for (var i = 0; i < read; i++)
                groups.Add(Marshal.PtrToStructure<NETAPI32.LOCALGROUP_USERS_INFO_0>(bufPtr + i * size).lgrui0_name);
        }
        finally
        {
            NETAPI32.NetApiBufferFree(bufPtr);
        }
        return groups;
    }

    /// <summary>Whether the SID is a direct member of the well-known local group.</summary>
    internal static bool IsInGroup(SecurityIdentifier userSid, WellKnownSidType group)
    {
        var groupName = GetGroupNameFromSidType(group);
        var result = NETAPI32.NetLocalGroupGetMembers(null, groupName, 0, out var bufPtr, 0xFFFFFFFF, out var read, out _,
            IntPtr.Zero);
        if (result != 0)
            throw new NetApiException(result,
                $"Failed to read the members of '{groupName}': {GetNetApiErrorMessage(result)}");

        try
        {
            var size = Marshal.SizeOf<NETAPI32.LOCALGROUP_MEMBERS_INFO_0>();
            for (var i = 0; i < read; i++)
            {
                var member = Marshal.PtrToStructure<NETAPI32.LOCALGROUP_MEMBERS_INFO_0>(bufPtr + i * size);
                if (new SecurityIdentifier(member.lgrmi0_sid) == userSid) return true;
            }
        }
        finally
        {
            NETAPI32.NetApiBufferFree(bufPtr);
        }
        return false;
    }

    /// <summary>
    /// A domain controller of the domain as DsGetDcName names it ("\\dc01.corp.example"); null
    /// when none is found.
    /// </summary>
    internal static string GetDomainControllerName(string domain)
    {
        var result = NETAPI32.DsGetDcName(null, domain, IntPtr.Zero, null, 0, out var infoPtr);
        if (result != 0)
        {
            log.Debug($"No domain controller found for '{domain}': error {result}");
            return null;
        }

        try
        {
            return Marshal.PtrToStructure<NETAPI32.DOMAIN_CONTROLLER_INFO>(infoPtr).DomainControllerName;
        }
        finally
        {
            NETAPI32.NetApiBufferFree(infoPtr);
        }
    }
}
