using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.Common;

namespace Galdezo.WebServer {
/// <summary>
///   Passes a response body on to the connection, counting the bytes written and reporting each write.
/// </summary>
public sealed class CountedStream : Stream {
private readonly Stream inner;
private long bytesWritten;

public long BytesWritten => Interlocked.Read(ref bytesWritten);

public event MonitorStream.ProgressEventHandler WrittenProgressChanged;
public event AsyncEvents.AsyncEventHandler<MonitorStream.ProgressEventArgs> WrittenProgressChangedAsync;

public CountedStream(Stream inner) {
	this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
}

public override bool CanRead => false;
public override bool CanSeek => false;
public override bool CanWrite => inner.CanWrite;
public override long Length => throw new NotSupportedException();
public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

public override void Flush() => inner.Flush();
public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
public override void SetLength(long value) => throw new NotSupportedException();

public override void Write(byte[] buffer, int offset, int count) {
	inner.Write(buffer, offset, count);
	var args = new MonitorStream.ProgressEventArgs(Interlocked.Add(ref bytesWritten, count), -1L);
	WrittenProgressChanged?.Invoke(this, args);
	WrittenProgressChangedAsync?.InvokeAsync(this, args).GetAwaiter().GetResult();
}

public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
	await inner.WriteAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
	var args = new MonitorStream.ProgressEventArgs(Interlocked.Add(ref bytesWritten, count), -1L);
	WrittenProgressChanged?.Invoke(this, args);
	await WrittenProgressChangedAsync.InvokeAsync(this, args).ConfigureAwait(false);
}

protected override void Dispose(bool disposing) {
	if(disposing)
		inner.Dispose();
	base.Dispose(disposing);
}
}
}
