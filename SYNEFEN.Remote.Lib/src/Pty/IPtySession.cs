using System;
using System.Threading;
using System.Threading.Tasks;

namespace SYNEFEN.Remote.Lib.Pty
{
    /// <summary>
    /// A shell on a pseudo-terminal: what is typed goes in, what the terminal shows comes out.
    /// </summary>
    public interface IPtySession : IDisposable
    {
        /// <summary>Reads the next output; 0 once the shell has ended.</summary>
        Task<int> ReadAsync(byte[] buffer, CancellationToken cancellationToken);

        void Write(byte[] input);

        void Resize(int cols, int rows);

        /// <summary>Completes with the exit code when the shell ends.</summary>
        Task<int> Exited { get; }
    }
}
