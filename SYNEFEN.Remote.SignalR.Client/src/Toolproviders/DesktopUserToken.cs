using System;
using Microsoft.Win32.SafeHandles;
using SYNEFEN.Remote.SignalR.Client.Audit;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>The signed-in desktop user's access token, held while a write runs as that user, and who it is.</summary>
    internal sealed class DesktopUserToken : IDisposable
    {
        public DesktopUserToken(SafeAccessTokenHandle handle, ChangeLogIdentity identity)
        {
            Handle = handle;
            Identity = identity;
        }

        public SafeAccessTokenHandle Handle { get; }

        public ChangeLogIdentity Identity { get; }

        public void Dispose() => Handle?.Dispose();
    }
}
