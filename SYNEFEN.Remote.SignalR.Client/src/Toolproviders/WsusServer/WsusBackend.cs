using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.WsusServer
{
    /// <summary>
    /// A narrowing of the updates view. A blank text box is simply absent.
    /// </summary>
    internal sealed class WsusFilter
    {
        /// <summary>
        /// Matched against update text by the server; BuildScope trims it, and whitespace alone
        /// means no text filter.
        /// </summary>
        public string? Text { get; set; }

        /// <summary>"any", "approved", "notapproved" or "declined"; null counts as "any".</summary>
        public string? ApprovalState { get; set; }

        /// <summary>One of the classification titles - "Critical Updates", "Definition Updates", "Update Rollups", ...</summary>
        public string? Classification { get; set; }

        /// <summary>Null leaves that end of the range open.</summary>
        public DateTime? FromArrival { get; set; }

        /// <summary>
        /// Null leaves the upper end open, as with FromArrival.
        /// </summary>
        public DateTime? ToArrival { get; set; }

        /// <summary>Leaves out WSUS infrastructure updates.</summary>
        public bool ExcludeInfrastructure { get; set; }
    }

    /// <summary>
    /// Size summary of the server as returned by GetServerInfo.
    /// </summary>
    internal sealed class WsusServerInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public int UpdateCount { get; set; }
        public int ComputerCount { get; set; }
    }

    /// <summary>
    /// One row of the updates view. The arrival date is given in UTC as
    /// yyyy-MM-dd.
    /// </summary>
    internal sealed class WsusUpdate
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Classification { get; set; } = string.Empty;
        public string Arrival { get; set; } = string.Empty;
        public bool IsApproved { get; set; }
        public bool IsDeclined { get; set; }
        public bool IsSuperseded { get; set; }
        public string KbArticles { get; set; } = string.Empty;
        public string Severity { get; set; } = string.Empty;
        public bool RequiresLicenseAcceptance { get; set; }
    }

    /// <summary>
    /// Raised when the WSUS server or its API cannot answer; the message is
    /// meant to be shown as it stands.
    /// </summary>
    internal sealed class WsusUnavailableException : Exception
    {
        /// <summary>
        /// The inner exception is kept for diagnostics, while the message stays readable on its
        /// own.
        /// </summary>
        public WsusUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
    }
}
