using Galdezo.Common;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Galdezo.Tmb {
    /// <summary>
    /// A stream that immediately copies any passed data to internal buffers, ready
    /// for instant consumption. Performs unbounded buffering as result.
    /// </summary>
    internal sealed class TmbBufferStream : TmbStream {
        /// <summary>
        /// Each signal holds at most one permit, so many pushes before a pull collapse into one
        /// wake-up, and a pull drains every queued bucket to make up for it.
        /// </summary>
        private readonly SemaphoreSlim readSignal = new SemaphoreSlim(0, 1);
        private readonly SemaphoreSlim writeSignal = new SemaphoreSlim(0, 1);

        private readonly SemaphoreSlim readLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// readBuckets is filled by the internal PushAsync and drained by Read; writeBuckets is
        /// filled by Write and drained by the internal PullAsync, giving two independent
        /// directions.
        /// </summary>
        private readonly List<byte[]> readBuckets = new List<byte[]>(16);
        private readonly List<byte[]> writeBuckets = new List<byte[]>(16);

        private bool closed = false;

        public override bool CanRead => true;
        public override bool CanWrite => true;

        /// <summary>
        /// True once closed, even with nothing queued, so a consumer polling this will pull and
        /// receive 0 as the end marker.
        /// </summary>
        internal override bool DataAvailable => writeBuckets.Count > 0 || closed;

        internal TmbBufferStream() {
        }

        public override int Read(byte[] buffer, int offset, int count) {
            return PullAsync(readSignal, readLock, readBuckets, buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
            return PullAsync(readSignal, readLock, readBuckets, buffer, offset, count, cancellationToken);
        }

        public override void Write(byte[] buffer, int offset, int count) {
            PushAsync(writeSignal, writeLock, writeBuckets, buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
            return PushAsync(writeSignal, writeLock, writeBuckets, buffer, offset, count, cancellationToken);
        }

        /// <summary>
        /// The caller's array is segmented before queuing, so later changes the writer makes to its
        /// buffer do not reach the reader.
        /// </summary>
        private async Task PushAsync(SemaphoreSlim signal, SemaphoreSlim @lock, List<byte[]> buckets, byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
            if (closed) {
                throw new ObjectDisposedException("channel");
            }

            // Extract segment and copy it directly.
            var inner = buffer.Segment(offset, count);

            await @lock.WaitAsync().ConfigureAwait(false);
            try {
                buckets.Add(inner);

                // If no one is reading right now, inform do so.
                if (signal.CurrentCount == 0) {
                    signal.Release();
                }
            }
            finally {
                @lock.Release();
            }
        }

        internal override Task PushAsync(byte[] buffer, int offset, int count) {
            return PushAsync(readSignal, readLock, readBuckets, buffer, offset, count, CancellationToken.None);
        }

        private async Task<int> PullAsync(SemaphoreSlim signal, SemaphoreSlim @lock, List<byte[]> buckets, byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
            // The signal is awaited before the lock; waiting on the lock first would let a blocked
            // reader hold it and stop writers from ever releasing the signal.
            while (true) {
                await signal.WaitAsync(cancellationToken).ConfigureAwait(false);
                await @lock.WaitAsync(cancellationToken).ConfigureAwait(false);

                // A permit may be left over from a push whose data an earlier pull already took.
                if (buckets.Count > 0 || closed) {
                    break;
                }
                @lock.Release();
            }

            try {
                // Consume all the buckets as one contiguous list.
                int pulled = 0;
                // Whole buckets are copied while they fit. With count 10 and buckets of 4, 4 and
                // 5, the first two are taken (8 bytes) and the 5-byte bucket stays whole for the
                // next pull.
                while (buckets.Count > 0) {
                    var current = buckets[0];
                    int remain = count - pulled;

                    // Continue reading if we still have buckets and need data.
                    if (remain >= current.Length) {
                        Array.Copy(current, 0, buffer, offset + pulled, current.Length);
                        buckets.RemoveAt(0);
                        pulled += current.Length;
                        continue;
                    }
                    else {
                        // If there already is something loaded, don't
                        // split up cur and pack it in next time.
                        if (pulled != 0) {
                            // Only a pull that has copied nothing yet may split a bucket, so a
                            // partial bucket is never appended after whole ones.
                            break;
                        }

                        // Copy remaining data for reader, and advance reference by about much data was consumed from the beginning of the buffer.
                        Array.Copy(current, 0, buffer, offset, count);
                        // With count 3 and a 5-byte bucket, 3 bytes go out and a 2-byte segment
                        // replaces the head.
                        buckets[0] = current.Segment(count, current.Length - count);
                        pulled = count;
                        break;
                    }
                }

                // If someone else wants the signal, allow it, we may have more data left.
                if (signal.CurrentCount == 0) {
                    // Forward signal if we still have buckets left, to wake up another reader.
                    // Also, if we didn't have any parts left, and end is reached, so wake up other readers to return too.
                    if (pulled == 0 || buckets.Count > 0 || closed) {
                        // Releasing when pulled is 0 lets every waiting reader after close also
                        // wake and return 0, rather than only the first one.
                        signal.Release();
                    }
                }

                return pulled;
            }
            finally {
                @lock.Release();
            }
        }

        internal override Task<int> PullAsync(byte[] buffer, int offset, int count) {
            return PullAsync(writeSignal, writeLock, writeBuckets, buffer, offset, count, CancellationToken.None);
        }

        public override void Flush() {

        }

        public override Task FlushAsync(CancellationToken cancellationToken) {
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            if (disposing) {
                // Repeated disposal returns early, so the signals are released only on the first
                // close.
                if (closed) { return; }
                closed = true;

                // Wake up any readers so that they can check 'closed'.
                readLock.Wait();
                try {
                    if (readSignal.CurrentCount == 0) { readSignal.Release(); }
                }
                finally {
                    readLock.Release();
                }

                writeLock.Wait();
                try {
                    if (writeSignal.CurrentCount == 0) { writeSignal.Release(); }
                }
                finally {
                    writeLock.Release();
                }
            }
        }
    }
}
