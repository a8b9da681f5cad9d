/*
 * Writes an HTTP/1.1 response to a raw stream and sends the status line and headers lazily, just
 * before the first body bytes. Callers set StatusCode and Headers, then write to OutputStream. The
 * nested body stream calls FlushHeaders or FlushHeadersAsync before every write or flush. The
 * shared _headerWritten flag makes the head go out once, so later changes to the status or headers
 * are not sent.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Threading.Tasks;

namespace Galdezo.WebServer
{
	public sealed class HttpResponseStream : HttpResponse
	{
		private static readonly byte[] CRLF = {13, 10};
		private readonly Stream _baseStream;
		private readonly ResponseBodyStream _responseStream;

		private bool _headerWritten = false;
		private HttpStatusCode _statusCode = HttpStatusCode.OK;
		private readonly WebHeaderCollection _responseHeaders = new WebHeaderCollection();

		public override HttpStatusCode StatusCode { get => _statusCode; set => _statusCode = value; }

		public override WebHeaderCollection Headers { get => _responseHeaders; }

		internal Stream InnerStream { get => _baseStream; }

		public override Stream OutputStream => _responseStream;
			
		public HttpResponseStream (Stream stream)
		{
			_baseStream = stream;
			_responseStream = new ResponseBodyStream(this);
		}

		internal void FlushHeaders()
		{
			if (_headerWritten)
				return;

			// The reason phrase is the enum name, so NotFound gives "HTTP/1.1 404 NotFound".
			var status = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0} {1}\r\n", (int) _statusCode, _statusCode.ToString()));

			_baseStream.Write(status, 0, status.Length);
					
			// A header with several values is written as one "Name: value" line per value.
			for (int i = 0; i < _responseHeaders.Count; i++)
			{
				var name = _responseHeaders.GetKey(i);
				var values = _responseHeaders.GetValues(i);
				foreach (string value in values)
				{
					var header = Encoding.ASCII.GetBytes(string.Format("{0}: {1}\r\n", name, value));
					_baseStream.Write(header, 0, header.Length);
				}
			}

			_baseStream.Write(CRLF, 0, CRLF.Length);

			// The flag is set only after every write succeeds, so if one write throws, a later
			// call writes the whole head again from the status line.
			_headerWritten = true;
		}

		/// <summary>
		/// Produces the same bytes as FlushHeaders using asynchronous writes, and shares the same
		/// flag with it.
		/// </summary>
		internal async Task FlushHeadersAsync ()
		{
			if (_headerWritten)
				return;

			var status = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0} {1}\r\n", (int) _statusCode, _statusCode.ToString()));

			await _baseStream.WriteAsync(status, 0, status.Length).ConfigureAwait(false);

			for (int i = 0; i < _responseHeaders.Count; i++)
			{
				var name = _responseHeaders.GetKey(i);
				var values = _responseHeaders.GetValues(i);
				foreach (string value in values)
				{
					var header = Encoding.ASCII.GetBytes(string.Format("{0}: {1}\r\n", name, value));
					await _baseStream.WriteAsync(header, 0, header.Length).ConfigureAwait(false);
				}
			}

			await _baseStream.WriteAsync(CRLF, 0, CRLF.Length).ConfigureAwait(false);

			_headerWritten = true;
		}

		/// <summary>
		/// A write-only stream that cannot seek; Length, Position, reading and seeking all throw
		/// NotImplementedException.
		/// </summary>
		internal sealed class ResponseBodyStream : System.IO.Stream
		{
			private readonly HttpResponseStream _response;

			public override bool CanRead { get { return false; } }

			public override bool CanSeek { get { return false; } }

			public override bool CanWrite { get { return true; } }

			public override long Length { get { throw new NotImplementedException(); } }

			public override long Position
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}
			
			internal ResponseBodyStream(HttpResponseStream response)
			{
				_response = response;
			}

			/// <summary>
			/// Only forces the headers out; the underlying stream itself is not flushed here.
			/// </summary>
			public override void Flush ()
			{
				_response.FlushHeaders();
			}

			/// <summary>
			/// The cancellation token is not passed on to the header writes.
			/// </summary>
			public override Task FlushAsync(System.Threading.CancellationToken token)
			{
				return _response.FlushHeadersAsync();
			}

			public override int Read (byte[] buffer, int offset, int count)
			{
				throw new NotImplementedException();
			}

			public override Task<int> ReadAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken token)
			{
				throw new NotImplementedException();
			}

			public override long Seek (long offset, SeekOrigin origin)
			{
				throw new NotImplementedException();
			}

			public override void SetLength (long value)
			{
				throw new NotImplementedException();
			}

			/// <summary>
			/// Body bytes go straight to the underlying stream with no buffering, after the headers
			/// on the first call.
			/// </summary>
			public override void Write (byte[] buffer, int offset, int count)
			{
				_response.FlushHeaders();
				_response.InnerStream.Write(buffer, offset, count);
			}

			public override async Task WriteAsync (byte[] buffer, int offset, int count, System.Threading.CancellationToken token)
			{
				await _response.FlushHeadersAsync().ConfigureAwait(false);
				await _response.InnerStream.WriteAsync(buffer, offset, count, token).ConfigureAwait(false);
			}
		}
	}
}
