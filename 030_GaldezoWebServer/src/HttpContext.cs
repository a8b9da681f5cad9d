/*
 * Abstract per-request context that bundles the request, response, caller identity, a session
 * object and a cancellation token. All of these are fixed at construction except Session, which
 * any code can replace, and WebSocket, which only derived classes can set. Derived classes supply
 * the WebSocket handshake and template rendering, and TemplateRequest is a blocking wrapper over
 * TemplateRequestAsync.
 */
namespace Galdezo.WebServer
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Net.WebSockets;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using Galdezo.Logger;

    public abstract class HttpContext
    {
        // Http Facilities
        private readonly HttpRequest request;
        private readonly HttpResponse response;
        private readonly IIdentity _identity;
        private object _session;
        private WebSocket _webSocket;
        private readonly CancellationToken _cancellationToken;

        // Http Properties
        public HttpRequest Request { get { return request; } }
        public HttpResponse Response { get { return response; } }
        public IIdentity Identity { get { return _identity; } }
        public object Session { get { return _session; } set { _session = value; } }
        /// <summary>
        /// Stays null until a derived class assigns it, since the constructor never sets it.
        /// </summary>
        public WebSocket WebSocket { get { return _webSocket; } protected set { _webSocket = value; } }
        public CancellationToken CancellationToken { get { return _cancellationToken; } }

        protected HttpContext(HttpRequest request, HttpResponse response, IIdentity identity, object session, CancellationToken cancellationToken)
        {
            this.request = request;
            this.response = response;
            this._identity = identity;
            Session = session;
            _cancellationToken = cancellationToken;
        }

        protected internal abstract Task AcceptWebSocketAsync(string subProtocol);
        public abstract Task<bool> TemplateRequestAsync(string path, IDictionary<string, object> templateInput = null);
        /// <summary>
        /// Blocks the calling thread until the async call finishes, and rethrows its exception
        /// directly rather than wrapped in an AggregateException.
        /// </summary>
        public bool TemplateRequest(string path, IDictionary<string, object> templateInput = null) => TemplateRequestAsync(path, templateInput).GetAwaiter().GetResult();
    }
}
