using System;

namespace SYNEFEN.Remote.Lib.Windows
{
    public sealed class NetApiException : Exception
    {
        /// <summary>
        /// Code carries the numeric error alongside the message.
        /// </summary>
        public NetApiException(int code, string message) : base(message) { Code = code; }
        public int Code { get; }
    }
}
