namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.DhcpServer;

/// <summary>
/// "The DHCP management interface could not be reached" covers at least three different things,
/// and only one of them is a bug: the role is not installed at all, the service exists but is
/// stopped, or the service is up and the provider still will not answer (usually the agent's
/// service account is not in DHCP Administrators). Reporting all three identically sends the
/// operator to the wrong place.
///
/// <para>The wording lives here, separate from the backend, so it can be checked without a
/// live provider or a live service.</para>
/// </summary>
internal static class DhcpDiagnosis
{
    internal const string ServiceName = "DHCPServer";

    /// <summary>
    /// Unknown means the service state could not be found out, which is different from Missing.
    /// </summary>
    internal enum ServiceState
    {
        Unknown,
        Missing,
        Stopped,
        Running
    }

    /// <summary>
    /// <paramref name="raw"/> is appended in full, in parentheses, where the wording uses it.
    /// </summary>
    internal static string Explain(string? raw, ServiceState service)
    {
        // The raw provider message is trimmed and wrapped, e.g. " (Access denied)"; blank input
        // adds nothing.
        var detail = string.IsNullOrWhiteSpace(raw) ? string.Empty : $" ({raw.Trim()})";

        return service switch
        {
            ServiceState.Missing =>
                "This machine does not run the DHCP Server role. Its management tools are installed, " +
                "which is why the console could ask at all, but there is no DHCP service here to answer.",

            ServiceState.Stopped =>
                "The DHCP Server service on this machine is installed but not running, so it has no " +
                "scopes to report. Start the service to manage it from here.",

            ServiceState.Running =>
                "The DHCP Server service is running but the management provider refused the request" +
                $"{detail}. This is usually a permissions problem: the agent runs as the machine " +
                "account, which has to be a DHCP Administrator to read scopes.",

            _ =>
                "The DHCP management provider did not answer" + detail +
                ", and whether a DHCP service exists on this machine could not be determined.",
        };
    }
}
