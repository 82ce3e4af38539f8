/*
 * Lists volumes and physical disks through WMI, and changes a volume's drive letter or formats it.
 * The two list methods query once, map each object to an entry and, on a failure, log a warning
 * and return the entries gathered so far. The two write methods first validate or default their
 * input, then find the target volume by drive letter or volume name through FindVolume and throw
 * if it is absent. On that path NotFound calls ToolAuditScope.Refuse; a found volume instead gets
 * ToolAuditScope.Begin just before the change is sent. The ManagementObject that FindVolume
 * returns is owned and disposed by the calling write method.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.Versioning;
using SYNEFEN.Remote.SignalR.Client.Audit;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    [SupportedOSPlatform("windows")]
    public static class DiskUtility
    {
        private static readonly ILog log = LogManager.GetLogger("DiskUtility");

        /// <summary>
        /// Sizes are raw byte counts; Volume holds the drive letter when there is one and otherwise
        /// the WMI volume Name.
        /// </summary>
        public class VolumeEntry
        {
            public string Volume { get; set; } = "";
            public string Label { get; set; } = "";
            public string FileSystem { get; set; } = "";
            public string Type { get; set; } = "";
            public ulong CapacityBytes { get; set; }
            public ulong FreeBytes { get; set; }
        }

        /// <summary>
        /// Number is the Win32_DiskDrive Index; Partitions is the partition count reported by WMI.
        /// </summary>
        public class PhysicalDiskEntry
        {
            public uint Number { get; set; }
            public string Model { get; set; } = "";
            public ulong SizeBytes { get; set; }
            public uint Partitions { get; set; }
            public string Bus { get; set; } = "";
            public string Status { get; set; } = "";
        }

        public static List<VolumeEntry> GetVolumes()
        {
            List<VolumeEntry> list = new List<VolumeEntry>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT DriveLetter, Name, Label, FileSystem, DriveType, Capacity, FreeSpace FROM Win32_Volume"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        uint driveType = WmiConvert.ToUInt(obj["DriveType"]);
                        if (driveType == 4 || driveType == 5) continue; // skip network and CD-ROM
                        string letter = obj["DriveLetter"] as string ?? "";
                        string name = obj["Name"] as string ?? "";
                        // Volume falls back to the WMI Name when DriveLetter is null or empty, so
                        // a volume without a letter is still listed and can be passed back to
                        // FindVolume, which matches on either.
                        list.Add(new VolumeEntry
                        {
                            Volume = !string.IsNullOrEmpty(letter) ? letter : name,
                            Label = obj["Label"] as string ?? "",
                            FileSystem = obj["FileSystem"] as string ?? "",
                            Type = DriveTypeName(driveType),
                            CapacityBytes = WmiConvert.ToUInt64(obj["Capacity"]),
                            FreeBytes = WmiConvert.ToUInt64(obj["FreeSpace"])
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Volumes added before the failure stay in the returned list.
                log.Warn("Could not enumerate volumes", ex);
            }
            return list;
        }

        public static void SetDriveLetter(string currentVolume, string newLetter)
        {
            // Normalizing first means a bad letter throws ArgumentException before any WMI query
            // runs and before NotFound could call ToolAuditScope.Refuse.
            string letter = NormalizeLetter(newLetter);
            // The using owns the object FindVolume hands over; on null, the throw expression
            // builds the exception through NotFound and throws it.
            using (ManagementObject volume = FindVolume(currentVolume) ?? throw NotFound(currentVolume))
            {
                volume["DriveLetter"] = letter;
                // Begin is called only after the volume was found and the new letter was set,
                // immediately before Put sends the change; if Put throws, the Info log is not
                // written.
                ToolAuditScope.Begin();
                volume.Put();
            }
            log.Info($"Changed drive letter of '{currentVolume}' to '{letter}'");
        }

        public static void FormatVolume(string currentVolume, string fileSystem, string label, bool quick)
        {
            // A null or blank file system defaults to "NTFS"; anything else is upper-cased and
            // passed on as given, e.g. "exfat" becomes "EXFAT".
            string fs = string.IsNullOrWhiteSpace(fileSystem) ? "NTFS" : fileSystem.ToUpperInvariant();
            using (ManagementObject volume = FindVolume(currentVolume) ?? throw NotFound(currentVolume))
            {
                // The parameter object comes from the volume's own Format method definition, and
                // each named field is filled on it before InvokeMethod.
                ManagementBaseObject parameters = volume.GetMethodParameters("Format");
                parameters["FileSystem"] = fs;
                parameters["QuickFormat"] = quick;
                parameters["ClusterSize"] = 0u;
                parameters["Label"] = label ?? "";
                parameters["EnableCompression"] = false;
                ToolAuditScope.Begin();
                using (ManagementBaseObject result = volume.InvokeMethod("Format", parameters, null))
                {
                    // Format reports failure through ReturnValue instead of an exception; a
                    // non-zero code is passed to ToolAuditScope.Note and then thrown as an
                    // Exception carrying that code, which also skips the success log.
                    uint ret = WmiConvert.ToUInt(result["ReturnValue"]);
                    if (ret != 0)
                    {
                        ToolAuditScope.Note($"WMI return code {ret}");
                        throw new Exception($"Format of '{currentVolume}' failed with WMI code {ret}.");
                    }
                }
            }
            log.Info($"Formatted volume '{currentVolume}' as {fs} (quick={quick})");
        }

        public static List<PhysicalDiskEntry> GetPhysicalDisks()
        {
            List<PhysicalDiskEntry> list = new List<PhysicalDiskEntry>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Index, Model, Size, Partitions, InterfaceType, Status FROM Win32_DiskDrive"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        list.Add(new PhysicalDiskEntry
                        {
                            Number = WmiConvert.ToUInt(obj["Index"]),
                            Model = (obj["Model"] as string)?.Trim() ?? "",
                            SizeBytes = WmiConvert.ToUInt64(obj["Size"]),
                            Partitions = WmiConvert.ToUInt(obj["Partitions"]),
                            Bus = obj["InterfaceType"] as string ?? "",
                            Status = obj["Status"] as string ?? ""
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn("Could not enumerate physical disks", ex);
            }
            return list;
        }

        /// <summary>
        /// Used only inside the throw expressions of the write methods; it calls
        /// ToolAuditScope.Refuse with "not-found" and returns, rather than throws, the exception so
        /// the caller's throw raises it.
        /// </summary>
        private static Exception NotFound(string volume)
        {
            ToolAuditScope.Refuse("not-found");
            return new Exception("Volume '" + volume + "' was not found.");
        }

        // Win32_Volume identifies by DriveLetter or by \\?\Volume{guid}\ path.
        private static ManagementObject FindVolume(string volume)
        {
            // Blank input matches nothing and returns null, which the callers turn into the
            // not-found error.
            if (string.IsNullOrWhiteSpace(volume)) return null;
            string normalized = volume.Trim();
            // Builds a drive-letter form of the input: "d" gets ":" appended to give "d:", and
            // "D:\" trims to "D:"; the comparison below ignores case.
            string asLetter = normalized.TrimEnd('\\');
            if (asLetter.Length == 1) asLetter += ":";

            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Volume"))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    string letter = obj["DriveLetter"] as string ?? "";
                    string name = obj["Name"] as string ?? "";
                    // A volume matches on its DriveLetter or on its Name with trailing backslashes
                    // removed from both sides, so "\\?\Volume{guid}" and "\\?\Volume{guid}\" find
                    // the same volume; the first match wins.
                    if (string.Equals(letter, asLetter, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name.TrimEnd('\\'), normalized.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    {
                        // The matching object is returned undisposed for the caller to dispose;
                        // each non-matching object is disposed before the loop moves on.
                        return obj;
                    }
                    obj.Dispose();
                }
                return null;
            }
        }

        private static string NormalizeLetter(string letter)
        {
            if (string.IsNullOrWhiteSpace(letter))
                throw new ArgumentException("A drive letter is required.");
            // Spaces are trimmed, then trailing backslashes and colons, e.g. " e:\ " gives "e",
            // which returns "E:"; "AB" or "1" fails the single-letter check and throws.
            string trimmed = letter.Trim().TrimEnd('\\', ':');
            if (trimmed.Length != 1 || !char.IsLetter(trimmed[0]))
                throw new ArgumentException("'" + letter + "' is not a valid drive letter.");
            return char.ToUpperInvariant(trimmed[0]) + ":";
        }

        private static string DriveTypeName(uint driveType)
        {
            switch (driveType)
            {
                case 2: return "Removable";
                case 3: return "Local Disk";
                case 4: return "Network";
                case 5: return "CD-ROM";
                case 6: return "RAM Disk";
                default: return "Unknown";
            }
        }
    }
}
