using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.Common
{
    /// <summary>
    /// Passes reads and writes on to an inner stream and counts the bytes, reporting read progress.
    /// </summary>
    public class MonitorStream : Stream
    {
        public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);

        public class ProgressEventArgs : EventArgs
        {
            public ProgressEventArgs(long bytesProcessed, long length)
            {
                BytesProcessed = bytesProcessed;
                Length = length;
            }

            /// <summary>Bytes read so far.</summary>
            public long BytesProcessed { get; }

            /// <summary>Expected length, -1 when unknown.</summary>
            public long Length { get; }

            public int Percentage => Length > 0 ? (int)Math.Min(100, BytesProcessed * 100 / Length) : -1;
        }

        private readonly Stream inner;
        private readonly long length;
        private readonly int interval;
        private readonly bool closeInner;
        private long bytesRead;
        private long bytesWritten;
        private int reported = -1;

        public MonitorStream(Stream inner) : this(inner, -1L)
        {
        }

        /// <param name="length">Expected length, -1 when unknown.</param>
        /// <param name="interval">With a known length, progress is reported each time it grows by this many percent.</param>
        /// <param name="closeInner">Whether closing this stream closes the inner one.</param>
        public MonitorStream(Stream inner, long length, int interval = 1, bool closeInner = true)
        {
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
            this.length = length;
            this.interval = Math.Max(1, interval);
            this.closeInner = closeInner;
        }

        public event ProgressEventHandler ReadProgressChanged;

        public event AsyncEvents.AsyncEventHandler<ProgressEventArgs> ReadProgressChangedAsync;

        public long BytesRead => Interlocked.Read(ref this.bytesRead);

        public long BytesWritten => Interlocked.Read(ref this.bytesWritten);

        public override bool CanRead => this.inner.CanRead;
        public override bool CanSeek => this.inner.CanSeek;
        public override bool CanWrite => this.inner.CanWrite;
        public override long Length => this.length >= 0 ? this.length : this.inner.Length;
        public override long Position { get => this.inner.Position; set => this.inner.Position = value; }

        public override void Flush() => this.inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => this.inner.FlushAsync(cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => this.inner.Seek(offset, origin);
        public override void SetLength(long value) => this.inner.SetLength(value);

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = this.inner.Read(buffer, offset, count);
            ProgressEventArgs args = Count(read);
            if (args != null)
            {
                ReadProgressChanged?.Invoke(this, args);
                ReadProgressChangedAsync?.InvokeAsync(this, args).GetAwaiter().GetResult();
            }
            return read;
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            int read = await this.inner.ReadAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
            ProgressEventArgs args = Count(read);
            if (args != null)
            {
                ReadProgressChanged?.Invoke(this, args);
                await ReadProgressChangedAsync.InvokeAsync(this, args).ConfigureAwait(false);
            }
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            this.inner.Write(buffer, offset, count);
            Interlocked.Add(ref this.bytesWritten, count);
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            await this.inner.WriteAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
            Interlocked.Add(ref this.bytesWritten, count);
        }

        // Counts what was read; returns the event to raise, or null while the step is below the interval.
        private ProgressEventArgs Count(int read)
        {
            long total = Interlocked.Add(ref this.bytesRead, read);
            if (read == 0 && (this.length < 0 || total < this.length))
                return null;
            if (this.length > 0)
            {
                int percent = (int)Math.Min(100, total * 100 / this.length);
                if (percent < 100 && this.reported >= 0 && percent - this.reported < this.interval)
                    return null;
                this.reported = percent;
            }
            return new ProgressEventArgs(total, this.length);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.closeInner)
                this.inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
