using System;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// One identity's held directory connection (this machine's, or the signed-in operator's):
    /// the gate one operation holds while it uses it, the connection, the key it was bound under
    /// and when it was last used.
    /// </summary>
    internal sealed class AdConnectionSlot
    {
        public readonly object Gate = new object();

        public ActiveDirectoryManager Manager { get; set; }

        /// <summary>The identity and credential generation the connection was bound under; empty when none is held.</summary>
        public string Key { get; set; } = string.Empty;

        public DateTime LastUsedUtc { get; set; }
    }
}
