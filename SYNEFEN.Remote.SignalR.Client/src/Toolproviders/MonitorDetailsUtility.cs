/*
 * Reads monitor information from WMI in two independent ways. EnumerateLocal joins two root\wmi
 * classes on InstanceName: it first gathers physical sizes into a dictionary, then builds one
 * MonitorDetail per WmiMonitorID row and adds the size when a row matches. EnumerateBasic reads
 * the default namespace's Win32_DesktopMonitor, which yields only name, manufacturer and an active
 * flag. Both methods log their failures instead of throwing, log the count and return a list.
 * DecodeWmiString turns the EDID character arrays into text.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.Versioning;
using System.Text;
using log4net;
using SYNEFEN.Remote.Lib.AgentTools;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Reads monitor details (manufacturer, serial, EDID model code, physical size)
    /// from connected displays via WMI.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class MonitorDetailsUtility
    {
        private static readonly ILog log = LogManager.GetLogger("MonitorDetailsUtility");

        /// <summary>
        /// Enumerate monitors using WMI root\wmi.
        /// WmiMonitorID gives the EDID strings (ManufacturerName, UserFriendlyName, etc.),
        /// WmiMonitorBasicDisplayParams gives the physical size.
        /// </summary>
        public static List<MonitorDetail> EnumerateLocal()
        {
            var monitors = new List<MonitorDetail>();
            try
            {
                var scope = new ManagementScope(@"\\.\root\wmi");
                scope.Connect();

                // Index physical dimensions by InstanceName first, then fill in
                // the EDID strings from WmiMonitorID.
                var sizeByInstanceName = new Dictionary<string, (int WidthCm, int HeightCm)>(StringComparer.OrdinalIgnoreCase);
                // This inner try keeps a failed size query from stopping the ID query. In that
                // case the dictionary stays empty and no monitor gets a size.
                try
                {
                    using var query = new ManagementObjectSearcher(scope,
                        new ObjectQuery("SELECT * FROM WmiMonitorBasicDisplayParams"));
                    foreach (ManagementObject obj in query.Get())
                    {
                        var instanceName = obj["InstanceName"] as string ?? "";
                        // A row with no instance name could never be joined, so it is skipped.
                        if (!string.IsNullOrEmpty(instanceName))
                        {
                            sizeByInstanceName[instanceName] = (
                                WmiConvert.ToInt(obj["MaxHorizontalImageSize"]),
                                WmiConvert.ToInt(obj["MaxVerticalImageSize"]));
                        }
                        obj.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    log.Warn("Could not read WmiMonitorBasicDisplayParams", ex);
                }

                // WmiMonitorID carries manufacturer / product / serial as character arrays.
                using var idSearcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM WmiMonitorID"));
                foreach (ManagementObject obj in idSearcher.Get())
                {
                    // An empty instance name never finds a size, because empty keys are never
                    // stored.
                    var instanceName = obj["InstanceName"] as string ?? "";
                    var detail = new MonitorDetail
                    {
                        DeviceName   = instanceName,
                        FriendlyName = DecodeWmiString(obj["UserFriendlyName"]),
                        Manufacturer = DecodeWmiString(obj["ManufacturerName"]),
                        Serial       = DecodeWmiString(obj["SerialNumberID"]),
                        ProductCode  = DecodeWmiString(obj["ProductCodeID"]),
                        Active       = WmiConvert.ToBool(obj["Active"])
                    };

                    // Without a match, WidthCm and HeightCm keep whatever values MonitorDetail
                    // starts with.
                    if (sizeByInstanceName.TryGetValue(instanceName, out var size))
                    {
                        detail.WidthCm = size.WidthCm;
                        detail.HeightCm = size.HeightCm;
                    }

                    monitors.Add(detail);
                    obj.Dispose();
                }
            }
            catch (Exception ex)
            {
                log.Warn("Could not enumerate monitor EDID via root\\wmi", ex);
                // A failure here discards any monitors already gathered and returns a new empty
                // list. The result is all or nothing, unlike EnumerateBasic, which keeps a partial
                // list.
                return new List<MonitorDetail>();
            }

            log.Info($"MonitorDetailsUtility: WmiMonitorID returned {monitors.Count} monitor(s)");
            return monitors;
        }

        /// <summary>
        /// Enumerate monitors from Win32_DesktopMonitor (root\cimv2).
        /// </summary>
        public static List<MonitorDetail> EnumerateBasic()
        {
            var monitors = new List<MonitorDetail>();
            try
            {
                // No scope is given, so the searcher queries the default namespace.
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Name, MonitorManufacturer, Availability FROM Win32_DesktopMonitor");
                foreach (ManagementObject obj in searcher.Get())
                {
                    // Availability is read before the object is built so it can be tested against
                    // two values below.
                    var availability = WmiConvert.ToInt(obj["Availability"]);
                    monitors.Add(new MonitorDetail
                    {
                        FriendlyName = obj["Name"] as string ?? "Monitor",
                        Manufacturer = obj["MonitorManufacturer"] as string ?? "",
                        // Availability 0 (not reported) and 3 (Running/Full Power)
                        // both count as active.
                        Active       = availability == 0 || availability == 3
                    });
                    obj.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Monitors added before the failure are still returned.
                log.Warn("Could not enumerate Win32_DesktopMonitor", ex);
            }

            log.Info($"MonitorDetailsUtility: Win32_DesktopMonitor returned {monitors.Count} monitor(s)");
            return monitors;
        }

        /// <summary>
        /// Decode a WMI string property. Accepts ushort[] (UTF-16), byte[] (ANSI)
        /// and any other array of numeric character codes, stopping at the first zero.
        /// </summary>
        private static string DecodeWmiString(object? value)
        {
            // A null value gives an empty string, so every MonitorDetail text field is non-null.
            if (value == null) return "";
            var sb = new StringBuilder();
            // The ushort[] and byte[] cases must come before the general Array case. Every branch
            // stops at the first zero, which trims zero padding: for example, 65, 66, 0, 67
            // decodes to "AB".
            if (value is ushort[] uni)
            {
                foreach (var ch in uni)
                {
                    if (ch == 0) break;
                    sb.Append((char)ch);
                }
            }
            else if (value is byte[] ansi)
            {
                foreach (var b in ansi)
                {
                    if (b == 0) break;
                    // Each byte is cast directly to a char, so byte values become code points
                    // 0–255 without any code page.
                    sb.Append((char)b);
                }
            }
            else if (value is Array arr)
            {
                foreach (var item in arr)
                {
                    int code;
                    // An element that cannot convert to Int32 ends decoding, and the characters
                    // read so far are kept.
                    try { code = Convert.ToInt32(item); }
                    catch { break; }
                    if (code == 0) break;
                    sb.Append((char)code);
                }
            }
            // A value that is not an array falls through every branch and yields an empty string.
            return sb.ToString().Trim();
        }
    }
}
