/*
 * Lists the displays attached to the desktop, skipping mirroring drivers, by calling the Win32
 * display-device and display-settings APIs. Each display is returned as a MonitorInfo whose
 * position is shifted so the bounding box of all displays starts at 0,0. The primary display comes
 * first, then the rest by x and then y, and Index is the place in that order. The result is empty
 * when fewer than two displays qualify or when any step throws.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.Lib.Windows.Interop;

namespace SYNEFEN.Remote.Lib.Windows
{
    [SupportedOSPlatform("windows")]
    public static class MonitorEnumerator
    {
        public static List<MonitorInfo> EnumerateLocal()
        {
            var monitors = new List<MonitorInfo>();

            try
            {
                var displays = new List<(bool isPrimary, string deviceName, int x, int y, int w, int h)>();

                User32.DISPLAY_DEVICE dd = new();
                // The API reads cb to learn the struct size, so cb must be set before the first
                // call.
                dd.cb = Marshal.SizeOf(typeof(User32.DISPLAY_DEVICE));
                // The loop ends at the first index for which EnumDisplayDevices returns false.
                for (uint devIdx = 0; User32.EnumDisplayDevices(null, devIdx, ref dd, 0); devIdx++)
                {
                    bool attached = (dd.StateFlags & User32.DisplayDeviceStateFlags.AttachedToDesktop) != 0;
                    bool mirror = (dd.StateFlags & User32.DisplayDeviceStateFlags.MirroringDriver) != 0;

                    if (attached && !mirror)
                    {
                        User32.DEVMODE dm = new();
                        dm.dmSize = (short)Marshal.SizeOf(typeof(User32.DEVMODE));
                        if (User32.EnumDisplaySettings(dd.DeviceName, User32.ENUM_CURRENT_SETTINGS, ref dm))
                        {
                            // Displays that report a zero width or height are not counted.
                            if (dm.dmPelsWidth > 0 && dm.dmPelsHeight > 0)
                            {
                                bool isPrimary = (dd.StateFlags & User32.DisplayDeviceStateFlags.PrimaryDevice) != 0;
                                displays.Add((isPrimary, dd.DeviceName ?? string.Empty, dm.dmPositionX, dm.dmPositionY, dm.dmPelsWidth, dm.dmPelsHeight));
                            }
                        }
                    }

                    // A fresh struct with cb set again is made for each index, so no fields from
                    // the previous device are left over.
                    dd = new();
                    dd.cb = Marshal.SizeOf(typeof(User32.DISPLAY_DEVICE));
                }

                // With a single display the list stays empty.
                if (displays.Count < 2)
                    return monitors;

                // For example, a display at -1920,0 sized 1920x1080 and another at 0,0 sized
                // 2560x1440 give left -1920, top 0, width 0+2560-(-1920)=4480 and height 1440, and
                // the second display gets X 1920.
                int virtualLeft = displays.Min(d => d.x);
                int virtualTop = displays.Min(d => d.y);
                int hostVirtualWidth = displays.Max(d => d.x + d.w) - virtualLeft;
                int hostVirtualHeight = displays.Max(d => d.y + d.h) - virtualTop;

                // Descending order on a bool puts true first, so the primary display gets Index 0.
                var orderedDisplays = displays
                    .OrderByDescending(d => d.isPrimary)
                    .ThenBy(d => d.x)
                    .ThenBy(d => d.y)
                    .ToList();
                for (int i = 0; i < orderedDisplays.Count; i++)
                {
                    var d = orderedDisplays[i];
                    monitors.Add(new MonitorInfo
                    {
                        Index = i,
                        DeviceName = d.deviceName,
                        IsPrimary = d.isPrimary,
                        X = d.x - virtualLeft,
                        Y = d.y - virtualTop,
                        Width = d.w,
                        Height = d.h,
                        HostVirtualWidth = hostVirtualWidth,
                        HostVirtualHeight = hostVirtualHeight
                    });
                }
            }
            catch
            {
                return new List<MonitorInfo>();
            }

            return monitors;
        }
    }
}
