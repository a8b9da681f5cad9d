using System;
using System.IO;
using System.Threading.Tasks;

namespace Galdezo.Tmb {
    /// <summary>
    /// Stream of a <see cref="TmbChannel"/>. The user reads what the peer sent and writes what
    /// goes to the peer; the connection pushes received content in and pulls content to send.
    /// </summary>
    public abstract class TmbStream : Stream {
        /// <summary>
        /// Gets whether the connection should pull from this stream now.
        /// </summary>
        internal abstract bool DataAvailable { get; }

        /// <summary>
        /// Hands content received from the peer to this stream.
        /// </summary>
        internal abstract Task PushAsync(byte[] buffer, int offset, int count);

        /// <summary>
        /// Takes content to send to the peer; 0 marks the end of the stream.
        /// </summary>
        internal abstract Task<int> PullAsync(byte[] buffer, int offset, int count);

        public override bool CanSeek => false;

        public override long Length => throw new NotSupportedException();

        public override long Position {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin) {
            throw new NotSupportedException();
        }

        public override void SetLength(long value) {
            throw new NotSupportedException();
        }
    }
}
