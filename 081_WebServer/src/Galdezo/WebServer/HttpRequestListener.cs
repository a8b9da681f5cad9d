using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Galdezo.Common;

namespace Galdezo.WebServer
{
	/// <summary>
	///   An HTTP request from the HttpListener API.
	/// </summary>
	public sealed class HttpRequestListener : HttpRequest
	{
		/// <summary>
		///   The HttpListenerRequest of the server.
		/// </summary>
		private readonly HttpListenerRequest _httpReq;

		/// <summary>
		///   A per client input stream.
		/// </summary>
		private readonly Stream _inputStream;

		/// <summary>
		///   If monitor streams is enabled, there may be a MonitorStream that
		///   can be used to track progress.
		/// </summary>
		private readonly MonitorStream _monitorStream;

		/// <summary>
		///   Whether the server is listening on HTTPS (but actually listening to HTTP).
		/// </summary>
		private readonly bool _isSsl;

		/// <summary>
		///   If SSL is in use, the URL will have an override schema and port.
		/// </summary>
		private Uri _newUrl;

		
		/// <summary>
		///   Creates an HttpClientListener from metadata in a request object, its associated response and a
		///   principal.
		/// </summary>
		/// <param name="req">The request data associated with this http response.</param>
		/// <param name="monitor">Whether to track progress temporarily on.</param>
		/// <param name="sslPort">Whether the client connected with SSL, if so which port.</param>
		internal HttpRequestListener(HttpListenerRequest req, bool monitor, ushort sslPort = 0)
		{
			_httpReq = req ?? throw new ArgumentException("req", nameof(req));

			// If SSL override is on, show HTTPS and a different port for the
			// client.
			if (sslPort != 0)
			{
				_isSsl = true;
				_newUrl = new UriBuilder(req.Url)
				{
					Scheme = Uri.UriSchemeHttps,
					Port = sslPort != 443 ? sslPort : -1
				}.Uri;
			}

			// Input stream initialization here has been slightly adapted
			// from System.Net.HttpListenerRequest.InputStream to support
			// connection monitoring such as through the monitoring stream.
			var iStream = _httpReq.InputStream;
			_inputStream = !monitor || iStream == Stream.Null
				? iStream
				: _monitorStream = new MonitorStream(iStream, -1L, 5, false);
		}

		/// <inheritdoc />
		public override string Method => _httpReq.HttpMethod;

		/// <inheritdoc />
		public override Uri Url => _newUrl ?? _httpReq.Url;

		/// <inheritdoc />
		public override string RawUrl => _httpReq.RawUrl;

		/// <inheritdoc />
		public override NameValueCollection Headers => _httpReq.Headers;

		/// <inheritdoc />
		public override NameValueCollection QueryString => _httpReq.QueryString;

		/// <inheritdoc />
		public override Stream InputStream => _inputStream;
		
		/// <inheritdoc />
		public override event MonitorStream.ProgressEventHandler ReadProgressChanged
		{
			add
			{
				if(_monitorStream != null) _monitorStream.ReadProgressChanged += value;
			}
			remove
			{
				if(_monitorStream != null) _monitorStream.ReadProgressChanged -= value;
			}
		}
		
		/// <inheritdoc />
		public override event AsyncEvents.AsyncEventHandler<MonitorStream.ProgressEventArgs> ReadProgressChangedAsync
		{
			add
			{
				if(_monitorStream != null) _monitorStream.ReadProgressChangedAsync += value;
			}
			remove
			{
				if(_monitorStream != null) _monitorStream.ReadProgressChangedAsync -= value;
			}
		}

		/// <inheritdoc />
		public override CookieCollection Cookies => _httpReq.Cookies;

		/// <inheritdoc />
		public override bool IsSecureConnection => _isSsl || _httpReq.IsSecureConnection;

		/// <inheritdoc />
		public override string UserAgent => _httpReq.UserAgent;

		/// <inheritdoc />
		public override IPEndPoint RemoteEndPoint => _httpReq.RemoteEndPoint;

		/// <inheritdoc />
		public override bool IsLocal => _httpReq.IsLocal;

		/// <inheritdoc />
		public override Uri UrlReferrer => _httpReq.UrlReferrer;

		/// <inheritdoc />
		public override bool HasEntityBody => _httpReq.HasEntityBody;

		/// <inheritdoc />
		public override long ContentLength64 => _httpReq.ContentLength64;

		/// <inheritdoc />
		public override Encoding ContentEncoding => _httpReq.ContentEncoding;

		/// <inheritdoc />
		public override bool IsWebSocketRequest => _httpReq.IsWebSocketRequest;
	}
}
