using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using log4net;
using SYNEFEN.Remote.Lib.Windows.Interop;

namespace SYNEFEN.Remote.Lib.Windows;

/// <summary>
/// Reads the local user accounts and local groups of this machine via the Win32
/// NetUserEnum / NetLocalGroupEnum APIs.
/// </summary>
[SupportedOSPlatform("windows")]
public static class LocalAccountsUtility
{
    private static readonly ILog log = LogManager.GetLogger("LocalAccountsUtility");

    /// <summary>
    /// Enumerates all local user accounts with their state flags. Uses NetUserEnum level 20
    /// with a fallback to level 1 (no full name).
    /// </summary>
    public static List<LocalUserEntry> GetLocalUsers()
    {
        var resumeHandle = 0U;

        // Passing null as the server name targets the local machine, and a preferred length of
        // 0xFFFFFFFF (MAX_PREFERRED_LENGTH) asks for every entry in a single buffer, so the resume
        // handle is never passed back for a second call.
        var status = NETAPI32.NetUserEnum(null, 20, 2, out var buffer, 0xFFFFFFFF, out var entriesRead, out _, ref resumeHandle);
        if (status == 0)
        {
            var result = new List<LocalUserEntry>();
            try
            {
                var dataSize = Marshal.SizeOf<NETAPI32.USER_INFO_20>();
                for (var i = 0; i < entriesRead; i++)
                {
                    // Entries sit back to back in the buffer, so entry i starts at buffer + i *
                    // sizeof(struct); with a 32-byte struct, entry 3 starts at offset 96.
                    var info = Marshal.PtrToStructure<NETAPI32.USER_INFO_20>(buffer + i * dataSize);

                    result.Add(new LocalUserEntry
                    {
                        Name = info.usri20_name ?? "",
                        FullName = info.usri20_full_name ?? "",
                        Description = info.usri20_comment ?? "",
                        Disabled = (info.usri20_flags & 0x2) != 0,
                        LockedOut = (info.usri20_flags & 0x10) != 0,
                        PasswordNeverExpires = (info.usri20_flags & 0x10000) != 0
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure while reading returns the users read up to that point, not an empty
                // list.
                log.Warn("Could not read the local user list", ex);
            }
            finally
            {
                // The buffer is allocated by the API and must be released with NetApiBufferFree,
                // even when marshalling throws halfway; the entries added before the exception are
                // still returned.
                NETAPI32.NetApiBufferFree(buffer);
            }

            return result;
        }
        else if (status == 124) // ERROR_INVALID_LEVEL - level 20 not supported, fall back
        {
            log.Warn("NetUserEnum level 20 not supported, falling back to level 1 (no full name)");
            // Only this status leads to the level 1 path; every other failure is logged and gives
            // an empty list.
            return GetLocalUsersLevel1();
        }
        else
        {
            // Win32Exception is only used to turn the status code into a system message; it is
            // never thrown.
            log.Warn($"NetUserEnum failed: {new System.ComponentModel.Win32Exception(status).Message} ({status})");
        }

        return new List<LocalUserEntry>();
    }

    /// <summary>
    /// Fallback enumeration with level 1 (no full name) for the case that
    /// level 20 is not supported by the system.
    /// </summary>
    private static List<LocalUserEntry> GetLocalUsersLevel1()
    {
        var result = new List<LocalUserEntry>();

        var resumeHandle = 0U;

        var status = NETAPI32.NetUserEnum(null, 1, 2, out var buffer, 0xFFFFFFFF, out var entriesRead, out _, ref resumeHandle);
        if (status != 0)
        {
            log.Warn($"NetUserEnum (level 1) failed: {new System.ComponentModel.Win32Exception(status).Message} ({status})");
            return result;
        }

        try
        {
            var dataSize = Marshal.SizeOf<NETAPI32.USER_INFO_1>();
            for (var i = 0; i < entriesRead; i++)
            {
                var info = Marshal.PtrToStructure<NETAPI32.USER_INFO_1>(buffer + i * dataSize);

                result.Add(new LocalUserEntry
                {
                    Name = info.usri1_name ?? "",
                    FullName = "",
                    Description = info.usri1_comment ?? "",
                    Disabled = (info.usri1_flags & 0x2) != 0,
                    LockedOut = (info.usri1_flags & 0x10) != 0,
                    PasswordNeverExpires = (info.usri1_flags & 0x10000) != 0
                });
            }
        }
        catch (Exception ex)
        {
            log.Warn("Could not read the local user list (level 1)", ex);
        }
        finally
        {
            NETAPI32.NetApiBufferFree(buffer);
        }

        return result;
    }

    /// <summary>
    /// Enumerates all local groups including member count.
    /// </summary>
    public static List<LocalGroupEntry> GetLocalGroups()
    {
        var result = new List<LocalGroupEntry>();

        // NetLocalGroupEnum takes a pointer-sized resume handle, unlike the uint used by
        // NetUserEnum.
        var resumeHandle = IntPtr.Zero;

        var status = NETAPI32.NetLocalGroupEnum(null, 1, out var buffer, 0xFFFFFFFF, out var entriesRead, out _, ref resumeHandle);
        if (status != 0)
        {
            log.Warn($"NetLocalGroupEnum failed: {new System.ComponentModel.Win32Exception(status).Message} ({status})");
            return result;
        }

        try
        {
            var dataSize = Marshal.SizeOf<NETAPI32.LOCALGROUP_INFO_1>();
            for (var i = 0; i < entriesRead; i++)
            {
                var info = Marshal.PtrToStructure<NETAPI32.LOCALGROUP_INFO_1>(buffer + i * dataSize);
                var groupName = info.lgrpi1_name ?? "";

                result.Add(new LocalGroupEntry
                {
                    Name = groupName,
                    Description = info.lgrpi1_comment ?? "",
                    MemberCount = CountGroupMembers(groupName)
                });
            }
        }
        catch (Exception ex)
        {
            log.Warn("Could not read the local group list", ex);
        }
        finally
        {
            NETAPI32.NetApiBufferFree(buffer);
        }

        return result;
    }

    /// <summary>
    /// Enumerates all members of a local group (display name + SID usage type).
    /// </summary>
    public static List<LocalGroupMemberEntry> GetGroupMembers(string groupName)
    {
        var result = new List<LocalGroupMemberEntry>();

        // Blank names return an empty list without calling the API, so nothing is logged for them.
        if (string.IsNullOrWhiteSpace(groupName))
        {
            return result;
        }

        var status = NETAPI32.NetLocalGroupGetMembers(null, groupName, 1, out var buffer, 0xFFFFFFFF, out var entriesRead, out _, IntPtr.Zero);
        if (status != 0)
        {
            log.Warn($"NetLocalGroupGetMembers('{groupName}') failed: {new System.ComponentModel.Win32Exception(status).Message} ({status})");
            return result;
        }

        try
        {
            var dataSize = Marshal.SizeOf<NETAPI32.LOCALGROUP_MEMBERS_INFO_1>();
            for (var i = 0; i < entriesRead; i++)
            {
                // Level 1 gives the SID usage next to the name; the SID value itself is not read.
                var info = Marshal.PtrToStructure<NETAPI32.LOCALGROUP_MEMBERS_INFO_1>(buffer + i * dataSize);

                result.Add(new LocalGroupMemberEntry
                {
                    Name = info.lgrmi1_name ?? "",
                    Kind = SidUsageName(info.lgrmi1_sidusage)
                });
            }
        }
        catch (Exception ex)
        {
            log.Warn($"Could not read members of group '{groupName}'", ex);
        }
        finally
        {
            NETAPI32.NetApiBufferFree(buffer);
        }

        return result;
    }

    /// <summary>
    /// Enumerates all members of a local group as "DOMAIN\name" / "COMPUTER\name" strings
    /// (NetLocalGroupGetMembers level 3 - qualified name only, no SID lookup).
    /// </summary>
    public static List<string> GetGroupMemberNames(string groupName)
    {
        var result = new List<string>();

        if (string.IsNullOrWhiteSpace(groupName))
        {
            return result;
        }

        var status = NETAPI32.NetLocalGroupGetMembers(null, groupName, 3, out var buffer, 0xFFFFFFFF, out var entriesRead, out _, IntPtr.Zero);
        if (status != 0)
        {
            log.Warn($"NetLocalGroupGetMembers('{groupName}', 3) failed: {new System.ComponentModel.Win32Exception(status).Message} ({status})");
            return result;
        }

        try
        {
            var dataSize = Marshal.SizeOf<NETAPI32.LOCALGROUP_MEMBERS_INFO_3>();
            for (var i = 0; i < entriesRead; i++)
            {
                var info = Marshal.PtrToStructure<NETAPI32.LOCALGROUP_MEMBERS_INFO_3>(buffer + i * dataSize);
                // Null or empty qualified names are skipped, so the result can be shorter than
                // entriesRead.
                if (!string.IsNullOrEmpty(info.lgrmi3_domainandname))
                {
                    result.Add(info.lgrmi3_domainandname);
                }
            }
        }
        catch (Exception ex)
        {
            log.Warn($"Could not read members of group '{groupName}'", ex);
        }
        finally
        {
            NETAPI32.NetApiBufferFree(buffer);
        }

        return result;
    }

    /// <summary>
    /// Counts the members of a local group (NetLocalGroupGetMembers level 0 - count only).
    /// </summary>
    private static int CountGroupMembers(string groupName)
    {
        // Level 0 is requested only for totalEntries; a nonzero status, such as a group removed
        // between enumerating and counting, reports 0 members instead of failing the whole group
        // list.
        if (NETAPI32.NetLocalGroupGetMembers(null, groupName, 0, out var buffer, 0xFFFFFFFF, out _, out var totalEntries, IntPtr.Zero) != 0)
        {
            return 0;
        }

        NETAPI32.NetApiBufferFree(buffer);

        return (int)totalEntries;
    }

    /// <summary>
    /// Translates a SID usage value to a readable name.
    /// </summary>
    private static string SidUsageName(int sidUsage)
    {
        // The keys are SID_NAME_USE values; any value not listed, including 3 (domain) and 7
        // (invalid), maps to "Other".
        return sidUsage switch
        {
            1 => "User",
            2 => "Group",
            4 => "Alias",
            5 => "Well-known group",
            6 => "Deleted account",
            8 => "Unknown",
            9 => "Computer",
            _ => "Other"
        };
    }

    /// <summary>
    /// Strings default to empty so that callers never see null, matching the ?? "" on each field
    /// read from the API.
    /// </summary>
    public class LocalUserEntry
    {
        public string Name { get; set; } = "";
        public string FullName { get; set; } = "";
        public string Description { get; set; } = "";
        public bool Disabled { get; set; }
        public bool LockedOut { get; set; }
        public bool PasswordNeverExpires { get; set; }
    }

    public class LocalGroupEntry
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public int MemberCount { get; set; }
    }

    public class LocalGroupMemberEntry
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
    }
}
