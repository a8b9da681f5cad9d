/*
 * Wraps the ASP.NET Core response body as a write-only stream. Every write, flush, close and
 * dispose first calls AdaptedHttpResponse.ApplyHeaders, so headers collected on the response reach
 * the server before the first body byte. Reading, seeking, length and position are not supported
 * and throw.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

internal sealed class ResponseBodyStream : Stream
{
	private readonly Stream stream;

	private readonly AdaptedHttpResponse response;

	public override bool CanRead => false;

	public override bool CanSeek => false;

	public override bool CanWrite => true;

	public override long Length => throw new NotImplementedException();

	public override long Position
	{
		get
		{
			throw new NotImplementedException();
		}
		set
		{
			throw new NotImplementedException();
		}
	}

	internal ResponseBodyStream(AdaptedHttpResponse response, Stream stream)
	{
		this.response = response;
		this.stream = stream;
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		throw new NotImplementedException();
	}

	public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
	{
		throw new NotImplementedException();
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotImplementedException();
	}

	public override void SetLength(long value)
	{
		throw new NotImplementedException();
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		// Headers are applied before the inner write because they must be in place before any body
		// bytes go out.
		response.ApplyHeaders();
		stream.Write(buffer, offset, count);
	}

	public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
	{
		response.ApplyHeaders();
		return stream.WriteAsync(buffer, offset, count, cancellationToken);
	}

	public override void Flush()
	{
		response.ApplyHeaders();
		stream.Flush();
	}

	public override Task FlushAsync(CancellationToken cancellationToken)
	{
		response.ApplyHeaders();
		return stream.FlushAsync(cancellationToken);
	}

	public override void Close()
	{
		response.ApplyHeaders();
		stream.Close();
	}

	protected override void Dispose(bool disposing)
	{
		// Only an explicit dispose applies headers and disposes the inner stream; a call with
		// disposing false does nothing.
		if (disposing)
		{
			response.ApplyHeaders();
			stream.Dispose();
		}
	}
}
