/*
 * Adapts an HttpListenerRequest to the HttpRequest abstraction, with every property reading the
 * wrapped listener request each time it is accessed.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Net.WebSockets;

namespace Galdezo.WebServer {
    public class HttpRequestListener : HttpRequest {
        private readonly HttpListenerRequest request;

        public override string Method => request.HttpMethod;
        public override Uri Url => request.Url;
        public override string RawUrl => request.RawUrl;
        public override System.Collections.Specialized.NameValueCollection Headers => request.Headers;
        public override System.Collections.Specialized.NameValueCollection QueryString => request.QueryString;
        public override Stream InputStream => request.InputStream;
        public override CookieCollection Cookies => request.Cookies;
        public override bool IsSecureConnection => request.IsSecureConnection;
        public override string UserAgent => request.UserAgent;
        public override IPEndPoint RemoteEndPoint => request.RemoteEndPoint;
        public override bool IsLocal => request.IsLocal;
        public override Uri UrlReferrer => request.UrlReferrer;
        public override bool HasEntityBody => request.HasEntityBody;
        public override long ContentLength64 => request.ContentLength64;
        public override Encoding ContentEncoding => request.ContentEncoding;

        /// <summary>
        /// Exposes the listener's WebSocket detection to library code only.
        /// </summary>
        internal override bool isWebSocket => request.IsWebSocketRequest;

        /// <summary>
        /// Only library code can construct the adapter. A null request throws ArgumentException
        /// naming the parameter, not ArgumentNullException.
        /// </summary>
        internal HttpRequestListener(HttpListenerRequest request) {
            this.request = request ?? throw new ArgumentException("request is null", nameof(request));
        }
    }
}
