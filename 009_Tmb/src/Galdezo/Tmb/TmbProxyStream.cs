using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.Tmb {
    /// <summary>
    /// Channel stream over a stream supplied by a provider or a local request: content from the
    /// peer is written into it, and what can be read from it is sent to the peer.
    /// </summary>
    internal sealed class TmbProxyStream : TmbStream {
        private readonly Stream inner;
        private bool closed = false;

        public override bool CanRead => inner.CanRead;
        public override bool CanWrite => inner.CanWrite;

        /// <summary>
        /// A readable inner stream is always pulled until it reports its end; once closed, the
        /// pull answers 0 so the channel is closed towards the peer.
        /// </summary>
        internal override bool DataAvailable => closed || inner.CanRead;

        internal TmbProxyStream(Stream inner) {
            this.inner = inner;
        }

        internal override Task PushAsync(byte[] buffer, int offset, int count) {
            return inner.WriteAsync(buffer, offset, count);
        }

        internal override Task<int> PullAsync(byte[] buffer, int offset, int count) {
            return closed ? Task.FromResult(0) : inner.ReadAsync(buffer, offset, count);
        }

        public override int Read(byte[] buffer, int offset, int count) {
            return inner.Read(buffer, offset, count);
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
            return inner.ReadAsync(buffer, offset, count, cancellationToken);
        }

        public override void Write(byte[] buffer, int offset, int count) {
            inner.Write(buffer, offset, count);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
            return inner.WriteAsync(buffer, offset, count, cancellationToken);
        }

        public override void Flush() {
            inner.Flush();
        }

        public override Task FlushAsync(CancellationToken cancellationToken) {
            return inner.FlushAsync(cancellationToken);
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            if (disposing && !closed) {
                closed = true;
                inner.Dispose();
            }
        }
    }
}
