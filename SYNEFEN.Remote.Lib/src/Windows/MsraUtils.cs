using System.Text.RegularExpressions;

namespace SYNEFEN.Remote.Lib.Windows;

/// <summary>
/// Reads what the Remote Assistance helper writes about its invitation.
/// </summary>
public static class MsraUtils
{
    private static readonly Regex Listener = new Regex("<L\\b[^>]*>", RegexOptions.Compiled);
    private static readonly Regex Port = new Regex("\\bP=\"(\\d+)\"", RegexOptions.Compiled);
    private static readonly Regex Address = new Regex("\\bN=\"([^\"]+)\"", RegexOptions.Compiled);

    /// <summary>
    /// Takes the listener address and port from an invitation's connection string, whose
    /// <c>&lt;L P="port" N="address"/&gt;</c> elements list where the session listens; an IPv4
    /// address wins over IPv6. ("", 0) when it names none.
    /// </summary>
    public static (string addr, int port) ParseConnectionString(string connectionString)
    {
        (string addr, int port) found = ("", 0);
        foreach (Match element in Listener.Matches(connectionString ?? ""))
        {
            var p = Port.Match(element.Value);
            var n = Address.Match(element.Value);
            if (!p.Success || !n.Success || !int.TryParse(p.Groups[1].Value, out int port)) { continue; }

            bool ipv4 = !n.Groups[1].Value.Contains(':');
            if (found.port == 0 || ipv4) { found = (n.Groups[1].Value, port); }
            if (ipv4) { break; }
        }
        return found;
    }
}
