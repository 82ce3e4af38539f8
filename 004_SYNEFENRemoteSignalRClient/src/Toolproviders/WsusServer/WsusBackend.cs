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

    /// <summary>What the view needs of a WSUS server.</summary>
    internal interface IWsusBackend
    {
        /// <summary>
        /// Name, version and the total update and computer counts.
        /// </summary>
        WsusServerInfo GetServerInfo();
        /// <summary>
        /// Counts with the same filter ListUpdates uses, so a count can be checked against
        /// WsusQueryPolicy.MaxRows before fetching.
        /// </summary>
        int CountUpdates(WsusFilter filter);

        /// <summary>Titles of the update classifications this server offers.</summary>
        List<string> ListClassifications();

        /// <summary>Titles of every product or update category, for the Product filter.</summary>
        List<string> ListProducts();
        /// <summary>
        /// Returns every match without a cap; callers are expected to check CountUpdates first.
        /// </summary>
        List<WsusUpdate> ListUpdates(WsusFilter filter);

        /// <summary>Names of the computer-target groups already defined, for the Group filter.</summary>
        List<string> ListGroups();

        /// <summary>
        /// One update by id, or null when this server does not hold it.
        /// </summary>
        WsusUpdate? GetUpdate(string updateId);

        /// <summary>
        /// Whether the update already has an approval for the group.
        /// </summary>
        bool IsApprovedFor(string updateId, string group);

        /// <summary>Approve the update for installation to the whole group.</summary>
        void Approve(string updateId, string group);

        /// <summary>Decline the update.</summary>
        void Decline(string updateId);

        /// <summary>Take the group's approval back off the update.</summary>
        void WithdrawApproval(string updateId, string group);
    }
}
