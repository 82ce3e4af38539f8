/*
 * Carries a host and port override, defaulting to empty and -1.
 */
namespace SYNEFEN.Remote.Lib
{
    public class ConnectionPoint
    {
        public string hostOverride { get; set; } = string.Empty;
        public int portOverride { get; set; } = -1;
    }
}
