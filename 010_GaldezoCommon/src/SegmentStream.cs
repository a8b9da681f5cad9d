using System;
using System.IO;

namespace Galdezo.Common
{
    /// <summary>
    /// A read-only view of the bytes from start up to (not including) end of a seekable inner stream.
    /// </summary>
    public class SegmentStream : WrapperStream
    {
        private readonly long start;
        private readonly long end;
        private long position;

        public SegmentStream(Stream stream, long start, long end, bool leaveOpen = false) : base(stream, leaveOpen)
        {
            if (start < 0 || end < start)
                throw new ArgumentOutOfRangeException(nameof(start));
            this.start = start;
            this.end = end;
        }

        public override bool CanWrite => false;
        public override long Length => end - start;

        public override long Position
        {
            get => position;
            set => position = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var left = Length - position;
            if (left <= 0)
                return 0;
            stream.Position = start + position;
            var read = stream.Read(buffer, offset, (int)Math.Min(count, left));
            position += read;
            return read;
        }

        public override System.Threading.Tasks.Task<int> ReadAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken)
        {
            return System.Threading.Tasks.Task.FromResult(Read(buffer, offset, count));
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            position = origin switch
            {
                SeekOrigin.Begin => offset,
                SeekOrigin.Current => position + offset,
                _ => Length + offset
            };
            return position;
        }

        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
