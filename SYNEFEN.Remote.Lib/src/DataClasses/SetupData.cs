namespace SYNEFEN.Remote.Lib.DataClasses
{
    /// <summary>
    /// The server's word on how the session's remote view is to be set up.
    /// </summary>
    public class SetupData
    {
        public string Host { get; set; }
        /// <summary>ssh, vnc, vnc-rs, rdp or msra.</summary>
        public string Type { get; set; }
        public int Port { get; set; }
        public VncConfig VncConfig { get; set; }
        public MsraConfig MsraConfig { get; set; }

        public override string ToString() => $"Host={Host}, Type={Type}, Port={Port}, VncConfig={VncConfig}";
    }

    public class VncConfig
    {
        public string Password { get; set; }
        public int Port { get; set; }
        public bool AllowRemoteConnections { get; set; }
        public bool DynamicallyAssignPort { get; set; }

        /// <summary>The password is never printed.</summary>
        public override string ToString() =>
            $"Port={Port}, AllowRemoteConnections={AllowRemoteConnections}, DynamicallyAssignPort={DynamicallyAssignPort}";
    }

    public class MsraConfig
    {
    }
}
