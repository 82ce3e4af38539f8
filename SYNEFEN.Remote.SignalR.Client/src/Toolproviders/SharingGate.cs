using System;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Whether a remote-sharing session has to stay view-only until the user at the remote
    /// machine grants interactive control.
    /// </summary>
    internal static class SharingGate
    {
        /// <summary>Session kinds that need the remote user's consent before input.</summary>
        internal static bool RequiresConsent(string type)
            => string.Equals(type, "msra", StringComparison.OrdinalIgnoreCase)
            || string.Equals(type, "vnc-rs", StringComparison.OrdinalIgnoreCase);

        /// <remarks>Input on a kind that does not require consent is never denied.</remarks>
        /// <param name="fileStatus">The agent's reported status for the stream; an unknown status
        /// falls back to <paramref name="grantedInteractive"/>.</param>
        internal static bool IsReadOnly(string type, bool grantedInteractive, bool consentPending,
                                        bool paused, string fileStatus)
        {
            // Kinds that need no consent are never read-only, whatever the other flags say.
            if (!RequiresConsent(type)) return false;
            // Pausing, or consent still pending, keeps the session read-only even if interactive
            // control was granted earlier.
            if (paused) return true;
            if (consentPending) return true;

            // A null status is treated as empty, and case and surrounding spaces are ignored, so
            // an unrecognised status falls to the default branch.
            switch ((fileStatus ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "viewing":          // fresh, user hasn't clicked Accept
                case "revoked":
                case "stopped":
                case "waiting":
                case "terminate":
                case "noconnection":
                    return true;
                case "interactive":      // user accepted; hand-off is seconds away
                    return false;
                default:
                    // An unrecognised status follows the stored grant.
                    return !grantedInteractive;
            }
        }
    }
}
