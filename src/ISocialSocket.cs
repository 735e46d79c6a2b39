/*
 * Declares a disposable connection contract for exchanging raw byte messages, each operation
 * cancellable by token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeRen {
    public interface ISocialSocket : IDisposable {
        Task ConnectAsync(Uri url, CancellationToken ct);
        Task SendAsync(byte[] msg, CancellationToken ct);
        Task<byte[]> ReceiveAsync(CancellationToken ct);
        /// <summary>
        /// Synchronous, unlike the other members, so it returns without awaiting anything.
        /// </summary>
        void Abort();
    }
}
