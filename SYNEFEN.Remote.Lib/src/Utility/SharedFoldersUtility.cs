using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SYNEFEN.Remote.Lib.Windows;
using SYNEFEN.Remote.Lib.Windows.Interop;

namespace SYNEFEN.Remote.Lib.Utility;

/// <summary>
/// This machine's SMB shares, the sessions connected to them and the files they hold open: what
/// the "Shared Folders" console shows, read and changed through the NetShare, NetSession and
/// NetFile calls.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SharedFoldersUtility
{
    private const uint MAX_PREFERRED_LENGTH = 0xFFFFFFFF;
    private const uint STYPE_DISKTREE = 0;
    private const uint STYPE_SPECIAL = 0x80000000;
    private const uint STYPE_TEMPORARY = 0x40000000;

    public sealed class ShareEntry
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Type { get; set; }
        public int Connections { get; set; }
        public string Description { get; set; }
    }

    public sealed class ShareSessionEntry
    {
        public string Computer { get; set; }
        public string User { get; set; }
        public int OpenFiles { get; set; }
        public string Connected { get; set; }
        public string Idle { get; set; }
    }

    public sealed class OpenFileEntry
    {
        public uint Id { get; set; }
        public string Path { get; set; }
        public string User { get; set; }
        public int Locks { get; set; }
        public string Access { get; set; }
    }

    public static List<ShareEntry> GetShares()
    {
        var resume = 0U;
        var status = NETAPI32.NetShareEnum(null, 2, out var buffer, MAX_PREFERRED_LENGTH, out var read, out _, ref resume);
        return ReadBuffer(status, buffer, read, (NETAPI32.SHARE_INFO_2 s) => new ShareEntry
        {
            Name = s.shi2_netname ?? "",
            Path = s.shi2_path ?? "",
            Type = ShareTypeName(s.shi2_type),
            Connections = (int) s.shi2_current_uses,
            Description = s.shi2_remark ?? ""
        });
    }

    public static List<ShareSessionEntry> GetSessions()
    {
        var resume = 0U;
        var status = NETAPI32.NetSessionEnum(null, null, null, 502, out var buffer, MAX_PREFERRED_LENGTH, out var read, out _,
            ref resume);
        return ReadBuffer(status, buffer, read, (NETAPI32.SESSION_INFO_502 s) => new ShareSessionEntry
        {
            Computer = s.sesi502_cname ?? "",
            User = s.sesi502_username ?? "",
            OpenFiles = (int) s.sesi502_num_opens,
            Connected = Duration(s.sesi502_time),
            Idle = Duration(s.sesi502_idle_time)
        });
    }

    public static List<OpenFileEntry> GetOpenFiles()
    {
        var status = NETAPI32.NetFileEnum(null, null, null, 3, out var buffer, MAX_PREFERRED_LENGTH, out var read, out _,
            IntPtr.Zero);
        return ReadBuffer(status, buffer, read, (NETAPI32.FILE_INFO_3 f) => new OpenFileEntry
        {
            Id = f.fi3_id,
            Path = f.fi3_pathname ?? "",
            User = f.fi3_username ?? "",
            Locks = (int) f.fi3_num_locks,
            Access = AccessName(f.fi3_permissions)
        });
    }

    /// <summary>Shares an existing folder with unlimited connections.</summary>
    /// <exception cref="DirectoryNotFoundException">The folder does not exist.</exception>
    /// <exception cref="UnauthorizedAccessException">The agent may not create shares.</exception>
    public static void AddShare(string name, string path, string description)
    {
        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException($"The folder '{path}' does not exist.");
        var info = new NETAPI32.SHARE_INFO_2
        {
            shi2_netname = name,
            shi2_type = STYPE_DISKTREE,
            shi2_remark = description ?? "",
            shi2_max_uses = -1,
            shi2_path = path
        };
        Check(NETAPI32.NetShareAdd(null, 2, ref info, out _), $"create the share '{name}'");
    }

    public static void DeleteShare(string name) => Check(NETAPI32.NetShareDel(null, name, 0), $"stop sharing '{name}'");

    /// <summary>
    /// Ends the sessions of a client computer, of a user, or of that user from that computer; an
    /// empty value stands for any.
    /// </summary>
    public static void CloseSession(string client, string user)
    {
        // NetSessionDel takes the client in UNC form.
        var unc = string.IsNullOrWhiteSpace(client) ? null : @"\\" + client.Trim().TrimStart('\\');
        Check(NETAPI32.NetSessionDel(null, unc, string.IsNullOrWhiteSpace(user) ? null : user.Trim()),
            "close the session");
    }

    public static void CloseFile(uint id) => Check(NETAPI32.NetFileClose(null, id), $"close file {id}");

    /// <summary>The console's type column: Disk, Printer, Device or IPC, with "(special)" for the
    /// administrative shares and "(temporary)" for a share that goes on restart.</summary>
    internal static string ShareTypeName(uint type)
    {
        var name = (type & 0xFF) switch
        {
            0 => "Disk",
            1 => "Printer",
            2 => "Device",
            3 => "IPC",
            _ => "Unknown"
        };
        if ((type & STYPE_SPECIAL) != 0) name += " (special)";
        if ((type & STYPE_TEMPORARY) != 0) name += " (temporary)";
        return name;
    }

    /// <summary>The access a file was opened with (PERM_FILE_READ, _WRITE, _CREATE).</summary>
    internal static string AccessName(uint permissions)
    {
        var parts = new List<string>();
        if ((permissions & 0x1) != 0) parts.Add("Read");
        if ((permissions & 0x2) != 0) parts.Add("Write");
        if ((permissions & 0x4) != 0) parts.Add("Create");
        return parts.Count == 0 ? "None" : string.Join(", ", parts);
    }

    /// <summary>Seconds as hours:minutes:seconds; hours are not folded into days.</summary>
    internal static string Duration(uint seconds)
        => string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", seconds / 3600, seconds / 60 % 60, seconds % 60);

    private static List<TEntry> ReadBuffer<TInfo, TEntry>(int status, IntPtr buffer, int read, Func<TInfo, TEntry> map)
    {
        // ERROR_MORE_DATA (234) cannot come back with MAX_PREFERRED_LENGTH; any other failure is thrown.
        Check(status, "list the shared folders");
        var result = new List<TEntry>(read);
        try
        {
            var size = Marshal.SizeOf<TInfo>();
            for (var i = 0; i < read; i++)
                result.Add(map(Marshal.PtrToStructure<TInfo>(buffer + i * size)));
        }
        finally
        {
            if (buffer != IntPtr.Zero) NETAPI32.NetApiBufferFree(buffer);
        }
        return result;
    }

    private static void Check(int status, string what)
    {
        if (status == 0) return;
        // Access denied is the one failure the callers tell apart; every other code keeps its number.
        var message = $"Could not {what}: {new Win32Exception(status).Message} (error {status})";
        if (status == 5) throw new UnauthorizedAccessException(message);
        throw new NetApiException(status, message);
    }
}
