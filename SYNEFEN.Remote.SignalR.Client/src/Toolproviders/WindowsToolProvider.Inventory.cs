using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>The inventory lines that do not change while the agent runs, and the event viewer's log rows.</summary>
    public partial class WindowsToolProvider : ToolProvider
    {
        private void BuildStaticInventory(Action<string, string> add)
        {
            TryWmi("SELECT Caption, Version, BuildNumber, OSArchitecture FROM Win32_OperatingSystem", mo =>
            {
                add("Windows", Convert.ToString(mo["Caption"], CultureInfo.InvariantCulture)?.Trim());
                add("Windows version", $"{mo["Version"]} (build {mo["BuildNumber"]}, {mo["OSArchitecture"]})");
            });
            AppendInstallDate(add);
            TryWmi("SELECT Manufacturer, Model, Domain, DomainRole FROM Win32_ComputerSystem", mo =>
            {
                add("Manufacturer", MeaningfulOrEmpty(mo["Manufacturer"]));
                add("Model", MeaningfulOrEmpty(mo["Model"]));
                add("Domain", Convert.ToString(mo["Domain"], CultureInfo.InvariantCulture));
                add("Domain role", DomainRoleName(WmiProperty(mo, "DomainRole")));
            });
            TryWmi("SELECT SerialNumber, SMBIOSBIOSVersion FROM Win32_BIOS", mo =>
            {
                add("Serial number", MeaningfulOrEmpty(mo["SerialNumber"]));
                add("BIOS", MeaningfulOrEmpty(mo["SMBIOSBIOSVersion"]));
            });
            AppendProcessorInventory(add);
            AppendMemoryModuleInventory(add);
        }

        /// <summary>One row of the log list: the log, how many records it holds (empty when unreadable), its group.</summary>
        private static void AddLogRow(string log, string group, List<List<string>> rows)
        {
            string records = string.Empty;
            try
            {
                records = EventLogSession.GlobalSession.GetLogInformation(log, PathType.LogName).RecordCount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            }
            catch (Exception)
            {
                // A log that cannot be opened is still listed.
            }
            rows.Add(new List<string> { log, records, group });
        }
    }
}
