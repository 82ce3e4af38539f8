namespace SYNEFEN.Remote.Lib.AgentTools
{
    /// <summary>
    /// One monitor of the desktop, in virtual-screen pixels.
    /// </summary>
    public class MonitorInfo
    {
        public int Index { get; set; }
        public string DeviceName { get; set; }
        public bool IsPrimary { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int HostVirtualWidth { get; set; }
        public int HostVirtualHeight { get; set; }
    }

    /// <summary>
    /// A monitor's make and size as its EDID reports them.
    /// </summary>
    public class MonitorDetail
    {
        public string DeviceName { get; set; }
        public string FriendlyName { get; set; }
        public string Manufacturer { get; set; }
        public string Serial { get; set; }
        public string ProductCode { get; set; }
        public bool Active { get; set; }
        public int WidthCm { get; set; }
        public int HeightCm { get; set; }
    }
}
