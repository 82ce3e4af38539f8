/*
 * Reads the machine's Plug and Play devices and printers through WMI and turns each result into a
 * flat entry of display strings and flags. Both readers follow the same path: run one SELECT,
 * convert each returned object inside its own try so that a failure drops only that entry, and
 * dispose every object in a finally. When the query as a whole fails, the error is logged as a
 * warning and the method returns whatever it had collected, so callers get a partial or empty list
 * instead of an exception. Numeric WMI codes become operator text through two private lookup
 * switches.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.Versioning;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Marks the class as Windows-only, since System.Management and WMI exist only there; the
    /// platform analyzer warns on calls from code that is not guarded for Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class DeviceUtility
    {
        /// <summary>
        /// One named log4net logger shared by both readers; it is used only for the warning when a
        /// whole query fails.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("DeviceUtility");

        /// <summary>
        /// One row per PnP device as shown to the operator; each string starts as "" and GetDevices
        /// fills every one with a non-null value, so consumers need no null checks.
        /// </summary>
        public class DeviceEntry
        {
            public string Name { get; set; } = "";
            public string Manufacturer { get; set; } = "";
            public string DeviceClass { get; set; } = "";
            public string Status { get; set; } = "";
            public string Problem { get; set; } = "";
        }

        /// <summary>
        /// One row per printer; every string ends up non-null because GetPrinters coalesces each
        /// WMI string to "" and the status comes from a literal or a switch.
        /// </summary>
        public class PrinterEntry
        {
            public string Name { get; set; } = "";
            public string Driver { get; set; } = "";
            public string Port { get; set; } = "";
            public string Status { get; set; } = "";
            public bool Default { get; set; }
            public bool Shared { get; set; }
            public bool Network { get; set; }
        }

        public static List<DeviceEntry> GetDevices()
        {
            List<DeviceEntry> list = new List<DeviceEntry>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, Manufacturer, PNPClass, ConfigManagerErrorCode FROM Win32_PnPEntity"))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        // This inner try means one object with an unexpected property value drops
                        // only that device, and the finally disposes the object on every path,
                        // including the continue for a blank name.
                        try
                        {
                            string name = obj["Name"] as string;
                            // Devices with no usable name are left out rather than listed blank;
                            // the continue still runs the finally, so the object is disposed.
                            if (string.IsNullOrWhiteSpace(name)) continue;
                            // A code of 0 gives Status "OK" and an empty Problem; any other value
                            // gives "Problem" with text from ProblemText, e.g. 22 gives "Device is
                            // disabled" and an unmapped 99 gives "Problem code 99".
                            uint problemCode = WmiConvert.ToUInt(obj["ConfigManagerErrorCode"]);
                            list.Add(new DeviceEntry
                            {
                                Name = name,
                                Manufacturer = obj["Manufacturer"] as string ?? "",
                                DeviceClass = obj["PNPClass"] as string ?? "Other",
                                Status = problemCode == 0 ? "OK" : "Problem",
                                Problem = problemCode == 0 ? "" : ProblemText(problemCode)
                            });
                        }
                        catch
                        {
                        }
                        finally
                        {
                            obj.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when the query or its enumeration fails; the devices added before the
                // failure are still returned.
                log.Warn("Could not enumerate PnP devices", ex);
            }
            return list;
        }

        public static List<PrinterEntry> GetPrinters()
        {
            List<PrinterEntry> list = new List<PrinterEntry>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, DriverName, PortName, Default, Shared, Network, WorkOffline, PrinterStatus FROM Win32_Printer"))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        // Unlike GetDevices, a printer whose Name is null is kept, with Name set
                        // to "", and a failure on one object drops only that printer.
                        try
                        {
                            // WorkOffline takes priority: when it is true the Status is "Offline"
                            // whatever PrinterStatus says; otherwise PrinterStatusText maps the
                            // code, e.g. 4 gives "Printing".
                            bool offline = WmiConvert.ToBool(obj["WorkOffline"]);
                            list.Add(new PrinterEntry
                            {
                                Name = obj["Name"] as string ?? "",
                                Driver = obj["DriverName"] as string ?? "",
                                Port = obj["PortName"] as string ?? "",
                                Status = offline ? "Offline" : PrinterStatusText(WmiConvert.ToUInt(obj["PrinterStatus"])),
                                Default = WmiConvert.ToBool(obj["Default"]),
                                Shared = WmiConvert.ToBool(obj["Shared"]),
                                Network = WmiConvert.ToBool(obj["Network"])
                            });
                        }
                        catch
                        {
                        }
                        finally
                        {
                            obj.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Same handling as for devices: the warning is logged and the printers read so far
                // are returned.
                log.Warn("Could not enumerate printers", ex);
            }
            return list;
        }

        /// <summary>
        /// Only called for non-zero codes; a code without its own case falls to the default, which
        /// still shows the number so the operator can look it up.
        /// </summary>
        private static string ProblemText(uint code)
        {
            switch (code)
            {
                case 1: return "Device is not configured correctly";
                case 3: return "Driver may be corrupted, or the system is low on memory";
                case 10: return "Device cannot start";
                case 12: return "Not enough free resources";
                case 14: return "Device needs a restart to work properly";
                case 16: return "Windows cannot identify all the resources this device uses";
                case 18: return "Reinstall the drivers for this device";
                case 19: return "Registry configuration is corrupt";
                case 21: return "Windows is removing this device";
                case 22: return "Device is disabled";
                case 24: return "Device is not present, not working, or does not have all its drivers installed";
                case 28: return "Drivers are not installed";
                case 29: return "Device is disabled (firmware did not provide resources)";
                case 31: return "Device is not working properly (driver could not load)";
                case 32: return "Driver (service) is disabled";
                case 33: return "Windows cannot determine which resources are required";
                case 34: return "Manual configuration required";
                case 35: return "System firmware does not include enough information";
                case 36: return "Device is requesting a PCI interrupt but is configured for ISA (or vice versa)";
                case 37: return "Driver returned a failure when initializing the device";
                case 38: return "A previous instance of the driver is still in memory";
                case 39: return "Driver is corrupted or missing";
                case 40: return "Service key information in the registry is missing or incorrect";
                case 41: return "Driver loaded but Windows cannot find the device";
                case 42: return "A duplicate device is already running";
                case 43: return "Windows stopped this device because it reported problems";
                case 44: return "An application or service shut down this device";
                case 45: return "Device is not connected";
                case 46: return "Device is not available (system is shutting down)";
                case 47: return "Windows is preparing to remove this device";
                case 48: return "Software for this device has been blocked from starting";
                case 49: return "System hive has exceeded its size limit";
                case 50: return "Windows cannot apply all of this device's properties";
                case 51: return "Device is waiting on another device to start";
                case 52: return "Windows cannot verify the digital signature for this device's drivers";
                default: return $"Problem code {code}";
            }
        }

        /// <summary>
        /// Values 1 through 7 each have their own text, and every other value, 0 included, is shown
        /// as "Idle".
        /// </summary>
        private static string PrinterStatusText(uint status)
        {
            switch (status)
            {
                case 1: return "Other";
                case 2: return "Unknown";
                case 3: return "Idle";
                case 4: return "Printing";
                case 5: return "Warming up";
                case 6: return "Stopped printing";
                case 7: return "Offline";
                default: return "Idle";
            }
        }
    }
}
