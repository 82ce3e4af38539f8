using System.Collections.Generic;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders.WsusServer
{
    internal interface IWsusBackend : System.IDisposable
    {
        WsusServerInfo GetServerInfo();

        /// <summary>
        /// CountUpdates takes the same filter as ListUpdates, so a count can be shown before the
        /// full list is fetched.
        /// </summary>
        int CountUpdates(WsusFilter filter);
        List<WsusUpdate> ListUpdates(WsusFilter filter);
        List<string> ListClassifications();
        List<string> ListProducts();
        List<string> ListGroups();

        WsusUpdate GetUpdate(string updateId);
        /// <summary>
        /// Approval state is per computer group, while Decline applies to the update as a whole.
        /// </summary>
        bool IsApprovedFor(string updateId, string group);
        void Approve(string updateId, string group);
        void Decline(string updateId);
        void WithdrawApproval(string updateId, string group);
    }
}
