using System.Collections.Generic;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.WsusServer
{
    /// <summary>What the view needs of a WSUS server.</summary>
    internal interface IWsusBackend : System.IDisposable
    {
        /// <summary>
        /// Name, version and the total update and computer counts.
        /// </summary>
        WsusServerInfo GetServerInfo();

        /// <summary>
        /// CountUpdates takes the same filter as ListUpdates, so a count can be shown before the
        /// full list is fetched.
        /// </summary>
        int CountUpdates(WsusFilter filter);
        /// <summary>
        /// Returns every match without a cap; callers are expected to check CountUpdates first.
        /// </summary>
        List<WsusUpdate> ListUpdates(WsusFilter filter);
        /// <summary>Titles of the update classifications this server offers.</summary>
        List<string> ListClassifications();
        /// <summary>Titles of every product or update category, for the Product filter.</summary>
        List<string> ListProducts();
        /// <summary>Names of the computer-target groups already defined, for the Group filter.</summary>
        List<string> ListGroups();

        /// <summary>
        /// One update by id, or null when this server does not hold it.
        /// </summary>
        WsusUpdate? GetUpdate(string updateId);
        /// <summary>
        /// Approval state is per computer group, while Decline applies to the update as a whole.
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
