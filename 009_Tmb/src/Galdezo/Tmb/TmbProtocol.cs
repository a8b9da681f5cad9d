using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.Tmb {
    /// <summary>
    /// Transport under a <see cref="TmbConnection"/>: carries the bytes of the frames in both
    /// directions.
    /// </summary>
    public abstract class TmbProtocol {
        /// <summary>
        /// Gets which side opened the transport.
        /// </summary>
        public TmbConnectionDirection Direction { get; }

        /// <summary>
        /// Gets the largest payload a single frame may carry. Default is 256 KiB, the connection's
        /// write window.
        /// </summary>
        public virtual int MaxFramePayloadSize => 256 * 1024;

        protected TmbProtocol(TmbConnectionDirection direction) {
            Direction = direction;
        }

        /// <summary>
        /// Sends the given bytes to the peer.
        /// </summary>
        public abstract Task SendAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken);

        /// <summary>
        /// Receives up to count bytes from the peer; returns 0 once the transport has closed.
        /// </summary>
        public abstract Task<int> ReceiveAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken);

        /// <summary>
        /// Closes the transport.
        /// </summary>
        public abstract Task CloseAsync(CancellationToken cancellationToken);
    }
}
