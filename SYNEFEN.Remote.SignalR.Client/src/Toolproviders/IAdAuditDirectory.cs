using System.Collections.Generic;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// The reads the audit flow makes around a directory write: who is bound, which controller
    /// answers, and the object's state before and after.
    /// </summary>
    internal interface IAdAuditDirectory
    {
        string BoundIdentity { get; }

        string DcHostName { get; }

        AdAuditSnapshot ReadBefore(AdChangeDescriber.Plan plan);

        AdAuditSnapshot ReadAfter(string dn, IReadOnlyCollection<string> attrs);
    }
}
