/*
 * Runs an HTTP server on top of HttpListener: it gathers listener prefixes, binds certificates for
 * TLS ports, and then accepts requests in a loop until the listener stops. Each accepted context
 * is sent to a handler found by path: dynamic matchers first, then exact static paths, then a
 * default. Plain-HTTP requests can be redirected to a secure port instead. Ports are looked up in
 * maps keyed by the address hash XOR the port, which Start fills and ExecuteRequestContext reads.
 * Request queue settings go to the native queue handle only after the listener has started.
 */
using Galdezo.Common;
using Galdezo.Logger;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Galdezo.WebServer
{
    /// <summary>
    /// Subclasses can override ShouldRedirect, GetSession, BeginRequest and EndRequest. Requests
    /// are handled concurrently, so overrides may run on several threads at once.
    /// </summary>
    public abstract class Listener
    {
        private HttpListener _httpListener;
        private RequestHandlerAsync _defaultHandler;
        private bool _supportRedirect = false;
        private bool _monitorStreams = false;

        public bool SupportRedirect
        {
            get { return _supportRedirect; }
            set { _supportRedirect = value; }
        }
        /// <summary>
        /// Holds ports where this process terminates TLS itself. Secure prefixes that use an
        /// offloading port are not added here.
        /// </summary>
        public IReadOnlyCollection<ushort> TlsPorts => _TlsPorts;

        /// <summary>
        /// Receives the request URL and whether the target port has a secure binding. The base
        /// version always returns true, so every eligible request is redirected.
        /// </summary>
        public virtual bool ShouldRedirect(Uri requestUrl, bool hasSecureAddressBinding)
        {
            return true;
        }

        //Gzip content when supported
        public bool AutomaticCompression { get => _automaticCompression; set => _automaticCompression = value; }
        public bool MonitorStreams { get => _monitorStreams; set => _monitorStreams = value; }

        public RequestQueueOptions RequestQueue => _requestQueueOptions;

        /// <summary>
        /// Returns false before the first Start, while _httpListener is still null.
        /// </summary>
        public bool IsListening => _httpListener?.IsListening ?? false;

        private nint _cachedRequestQueue = IntPtr.Zero;
        /// <summary>
        /// Reads the native request queue handle by calling a non-public instance getter on
        /// HttpListener through reflection. A non-zero result is cached, and Stop clears the cache
        /// so the next Start reads a new handle. Zero means the getter was not found, and
        /// SetProperty then reports failure.
        /// </summary>
        private nint _requestQueue => _cachedRequestQueue == IntPtr.Zero ?
            (_cachedRequestQueue = (_httpListener.GetType().GetMethod($"get{"_"}requ{"es"}tQueue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) is { } method ? (IntPtr)method.Invoke(_httpListener, Array.Empty<object>()) : IntPtr.Zero)) :
            _cachedRequestQueue;

        private readonly List<RequestHandlerAsync> _dynamicHandlers = new List<RequestHandlerAsync>(4);
        private readonly Dictionary<string, RequestHandlerAsync> _staticHandlers = new Dictionary<string, RequestHandlerAsync>(16, StringComparer.OrdinalIgnoreCase);
        private readonly List<ListenerPrefix> _prefixes = new List<ListenerPrefix>();
        /// <summary>
        /// Keys in this map and the next two are an address hash XOR a port. For example,
        /// IPAddress.Any with port 8080 gives _anyIpHashCode ^ 8080. Lookups try both the
        /// specific-address key and the any-address key.
        /// </summary>
        private readonly Dictionary<int, ushort> _offloadingTlsPorts = new Dictionary<int, ushort>();
        private readonly Dictionary<int, ushort> _redirectPorts = new Dictionary<int, ushort>();
        private readonly HashSet<int> _redirectPortsWithSecureAddressBinding = new HashSet<int>();
        private readonly HashSet<ushort> _TlsPorts = new HashSet<ushort>();
        private static readonly int _anyIpHashCode = System.Net.IPAddress.Any.GetHashCode();
        private bool _automaticCompression = true;
        private readonly RequestQueueOptions _requestQueueOptions = new RequestQueueOptions();

        protected Listener()
        {

        }

        /// <summary>
        /// Binds every address ("*"). It passes true for the required argument, while AddPrefix
        /// defaults that argument to false.
        /// </summary>
        protected Listener(ushort port, bool secure = false, string certName = null, ushort redirectPort = 0, ushort offloadingPort = 0)
        {
            _prefixes.Add(new ListenerPrefix(port, "*", secure, certName, true, redirectPort, offloadingPort));
        }

        protected Listener(string ip, ushort port, bool secure = false, string certName = null, ushort redirectPort = 0, ushort offloadingPort = 0)
        {
            _prefixes.Add(new ListenerPrefix(port, ip, secure, certName, true, redirectPort, offloadingPort));
        }

        /// <summary>
        /// A prefix with the same ip (compared case-insensitively) and port is silently ignored,
        /// even if its other settings differ. Prefixes added after Start take effect only on the
        /// next Start.
        /// </summary>
        public void AddPrefix(ushort port, string ip = "*", bool secure = false, string certName = null, bool required = false, ushort redirectPort = 0, ushort offloadingPort = 0)
        {
            lock (_prefixes)
            {
                foreach (ListenerPrefix prefix in _prefixes)
                {
                    if (string.Equals(prefix.Ip, ip, StringComparison.OrdinalIgnoreCase) && prefix.Port == port)
                    {
                        return;//Prefix already added
                    }
                }

                _prefixes.Add(new ListenerPrefix(port, ip, secure, certName, required, redirectPort, offloadingPort));
            }
        }

        /// <summary>
        /// Copies the int into a CoTaskMem buffer and passes it to HttpSetRequestQueueProperty.
        /// Returns true only if the queue handle is non-zero and the native call returns 0.
        /// Exceptions turn into false, and the buffer is freed in every case.
        /// </summary>
        private bool SetProperty(HttpApi.ServerProperty property, int value)
        {
            IntPtr size = IntPtr.Zero;
            try
            {
                size = Marshal.AllocCoTaskMem(Marshal.SizeOf<int>());
                Marshal.StructureToPtr(value, size, false);
                nint requestQueue = _requestQueue;
                return requestQueue != IntPtr.Zero &&
                    HttpApi.HttpSetRequestQueueProperty(requestQueue, (int)property, size, Marshal.SizeOf<int>(), 0, IntPtr.Zero) == 0;

            }
            catch
            {
                return false;
            }
            finally
            {
                if (size != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(size);
                }
            }
        }

        /// <summary>
        /// Each failed property write is logged as a warning and startup continues. The 503
        /// verbosity is set only when RespondWith503 is on; otherwise the native default stays.
        /// </summary>
        private void UpdateRequestQueueProperties()
        {
            if (RequestQueue.RespondWith503)
            {
                if (!SetProperty(HttpApi.ServerProperty.HttpServer503VerbosityProperty, 1))
                {
                    LogManager.Write(LogLevel.Warning, "Failed to set RespondWith503 property");
                }
            }

            if (!SetProperty(HttpApi.ServerProperty.HttpServerQueueLengthProperty, RequestQueue.Depth))
            {
                LogManager.Write(LogLevel.Warning, "Failed to set Depth property");
            }

            // Writes 1 when the queue is disabled and 0 when it is enabled.
            if (!SetProperty(HttpApi.ServerProperty.HttpServerStateProperty, !RequestQueue.Enabled ? 1 : 0))
            {
                LogManager.Write(LogLevel.Warning, "Failed to set ConnectionTimeout property");
            }

            // TimeoutManager is used only on Windows, so other platforms skip the request timeout.
            if (OperatingSystem.IsWindows())
                _httpListener.TimeoutManager.RequestQueue = RequestQueue.RequestTimeout;
        }

        /// <summary>
        /// Creates a new HttpListener on every call and fills the port maps from _prefixes. The
        /// returned task completes only once the listener stops listening.
        /// </summary>
        public async Task Start(bool authentication = false)
        {
            _httpListener = new HttpListener();

            lock (_prefixes)
            {
                // Maps an address hash to the port that secure traffic on that address should use.
                // When several secure prefixes share an address, the last one wins.
                Dictionary<int, ushort> defaultRedirectMap = new Dictionary<int, ushort>();
                foreach (ListenerPrefix prefix in _prefixes)
                {
                    IPAddress address = prefix.Ip == "*" ? IPAddress.Any : IPAddress.Parse(prefix.Ip);
                    int ipHashCode = address.GetHashCode();

                    if (prefix.Secure)
                    {
                        // With offloading, TLS ends elsewhere, so the public secure port is the
                        // offloading port rather than the bound port. Example: port 8080 with
                        // offloading port 443 stores 443.
                        defaultRedirectMap[ipHashCode] = prefix.OffloadingPort != 0 ? prefix.OffloadingPort : prefix.Port;
                        if (prefix.OffloadingPort != 0)
                        {
                            _redirectPortsWithSecureAddressBinding.Add(ipHashCode ^ prefix.Port);
                        }
                        else
                        {
                            _TlsPorts.Add(prefix.Port);
                            if (!string.IsNullOrEmpty(prefix.Cert))
                            {
                                try
                                {
                                    // If the thumbprint is missing or the binding fails, the
                                    // exception is rethrown only when CertRequired is set.
                                    // Otherwise a warning is logged, and the port stays in
                                    // _TlsPorts but not in the secure-binding set.
                                    string thumbprint = CertificateBindings.GetThumbprint(prefix.Cert) ?? throw new Exception("Unable to find certificate " + prefix.Cert + ".");
                                    CertificateBindings.Set(new CertificateBindingIP(address, prefix.Port, thumbprint));
                                    _redirectPortsWithSecureAddressBinding.Add(ipHashCode ^ prefix.Port);
                                }
                                catch (Exception e)
                                {
                                    if (prefix.CertRequired)
                                    {
                                        throw;
                                    }

                                    LogManager.Write(LogLevel.Warning, string.Format("Unable to add certificate {0} to binding {1}:{2}", prefix.Cert, prefix.Ip, prefix.Port), e);
                                }
                            }
                        }
                    }

                    if (prefix.OffloadingPort != 0)
                    {
                        _offloadingTlsPorts[ipHashCode ^ prefix.Port] = prefix.OffloadingPort;
                        LogManager.Write(LogLevel.Verbose, string.Format("Binding TLS offloading port {0} to {1}", prefix.Prefix, prefix.OffloadingPort));
                    }
                    else
                    {
                        LogManager.Write(LogLevel.Verbose, "Binding " + (prefix.Secure ? "secure" : "insecure") + " prefix " + prefix.Prefix + ".");
                    }

                    _httpListener.Prefixes.Add(prefix.Prefix);
                }

                // Insecure prefixes use their own RedirectPort when it is non-zero, or else the
                // secure port recorded for the same address. Example: secure "*":8443 and insecure
                // "*":8080 store 8443 under _anyIpHashCode ^ 8080.
                if (SupportRedirect)
                {
                    foreach (ListenerPrefix prefix in _prefixes)
                    {
                        if (prefix.Secure)
                        {
                            continue;
                        }

                        int ipHashCode = (prefix.Ip == "*" ? IPAddress.Any : IPAddress.Parse(prefix.Ip)).GetHashCode();
                        ushort port = prefix.RedirectPort;
                        if (port != 0 || defaultRedirectMap.TryGetValue(ipHashCode, out port))
                        {
                            LogManager.Write(LogLevel.Verbose, string.Format("Redirecting traffic on binding {0}:{1} to port {2}", prefix.Ip, prefix.Port, port));
                            _redirectPorts[ipHashCode ^ prefix.Port] = port;
                        }
                    }
                }
                else
                {
                    LogManager.Write(LogLevel.Verbose, "Server does not support secure redirection");
                }
            }

            // Each request then gets its scheme from its handler through GetAuthenticationScheme.
            if (authentication)
            {
                _httpListener.AuthenticationSchemeSelectorDelegate = GetAuthenticationScheme;
            }

            _httpListener.Start();
            UpdateRequestQueueProperties();

            // ExecuteRequestContext is not awaited, so the loop goes straight back to accepting.
            // Errors while fetching a context are logged and the loop continues until Stop ends
            // listening.
            while (_httpListener.IsListening)
            {
                try
                {
                    var context = await _httpListener.GetContextAsync().ConfigureAwait(false);
                    ExecuteRequestContext(context);
                }
                catch (Exception e)
                {
                    LogManager.Write(LogLevel.Error, "Exception when fetching request context", e);
                }
            }
        }

        /// <summary>
        /// The loop runs at most once: it stops the listener if it is listening, then clears the
        /// cached queue handle.
        /// </summary>
        public void Stop()
        {
            var httpListener = _httpListener;
            while (httpListener != null)
            {
                if (_httpListener.IsListening)
                {
                    _httpListener.Stop();
                }
                break;
            }

            _cachedRequestQueue = IntPtr.Zero;
        }

        /// <summary>
        /// Dynamic handlers are kept in registration order. A static handler replaces any earlier
        /// one with the same path, compared case-insensitively.
        /// </summary>
        public void RegisterHandler(RequestHandlerAsync requestHandler)
        {
            if (requestHandler.Dynamic)
            {
                _dynamicHandlers.Add(requestHandler);
                return;
            }

            _staticHandlers[requestHandler.Path] = requestHandler;
        }

        public void SetDefaultHandler(RequestHandlerAsync requestHandler)
        {
            _defaultHandler = requestHandler;
        }

        /// <summary>
        /// Returns the first dynamic handler whose Match accepts the URL, else an exact static
        /// path, else the default handler, which may be null.
        /// </summary>
        internal RequestHandlerAsync FindHandler(string url)
        {
            foreach (RequestHandlerAsync dynamicHandler in _dynamicHandlers)
            {
                if (dynamicHandler.Match(url))
                {
                    return dynamicHandler;
                }
            }

            if (_staticHandlers.TryGetValue(url, out RequestHandlerAsync handler))
            {
                return handler;
            }

            return _defaultHandler;
        }

        public virtual object GetSession(HttpContext httpContext, RequestHandlerAsync handler) => null;

        /// <summary>
        /// Falls back to Anonymous when no handler is found, when the handler does not support
        /// authentication, or when anything throws.
        /// </summary>
        private AuthenticationSchemes GetAuthenticationScheme(HttpListenerRequest request)
        {
            try
            {
                var absolutePath = Uri.UnescapeDataString(request.Url.AbsolutePath);
                var handler = FindHandler(absolutePath);
                if (handler.SupportAuthentication)
                {
                    return handler.AuthenticationSelector(new HttpRequestListener(request, false));
                }
            }
            catch
            {

            }

            return AuthenticationSchemes.Anonymous;
        }

        protected virtual void BeginRequest(HttpContext httpContext)
        {

        }

        /// <summary>
        /// A null handler gives a 404. Otherwise the session is loaded only if the handler asks for
        /// one and none is set yet, then BeginRequest, the handler and EndRequest run in that
        /// order. EndRequest runs even when the handler throws.
        /// </summary>
        internal async Task HandleRequestAsync(HttpContext httpContext, RequestHandlerAsync handler)
        {
            if (handler != null)
            {
                try
                {
                    if (handler.Session && httpContext.Session == null)
                    {
                        httpContext.Session = GetSession(httpContext, handler);
                    }

                    BeginRequest(httpContext);
                    await handler.ExecuteRequestAsync(httpContext).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    LogManager.Write(LogLevel.Error, "Exception when handling request", e);
                    // The status and Close calls each have their own try, because the response may
                    // already be sent or closed when the handler fails.
                    try
                    {
                        httpContext.Response.StatusCode = HttpStatusCode.InternalServerError;
                    }
                    catch
                    {

                    }

                    try
                    {
                        httpContext.Response.Close();
                    }
                    catch
                    {

                    }
                }
                finally
                {
                    try
                    {
                        EndRequest(httpContext);
                    }
                    catch
                    {

                    }
                }
            }
            else
            {
                httpContext.Response.StatusCode = HttpStatusCode.NotFound;
            }

            // The flush and close here run on every path, including after an error close, so their
            // exceptions are swallowed.
            try
            {
                await httpContext.Response.OutputStream.FlushAsync().ConfigureAwait(false);
            }
            catch
            {

            }

            try
            {
                httpContext.Response.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Task.Yield returns control to the accept loop before any request work runs. A request
        /// with no URL gets a 400 and is closed.
        /// </summary>
        private async Task ExecuteRequestContext(HttpListenerContext context)
        {
            try
            {
                await Task.Yield();

                if (context.Request.Url == null)
                {
                    try
                    {
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                    }
                    catch
                    {

                    }
                    return;
                }

                // Compression is used only when AutomaticCompression is on and Accept-Encoding
                // contains "gzip".
                var shouldCompress = AutomaticCompression && context.Request.Headers["Accept-Encoding"]?.Contains("gzip") == true;
                var local = context.Request.LocalEndPoint;
                // The any-address key is tried first, then the local address. If neither matches,
                // offloadingPort is 0, meaning no offloading.
                if (!_offloadingTlsPorts.TryGetValue(_anyIpHashCode ^ local.Port, out ushort offloadingPort) && !_offloadingTlsPorts.TryGetValue(local.Address.GetHashCode() ^ local.Port, out offloadingPort))
                {
                    offloadingPort = 0;
                }

                // The identity is passed only when the user is authenticated; otherwise it is
                // null.
                var httpContext = new RequestContext(context, context.User?.Identity?.IsAuthenticated ?? false ? context.User.Identity : null, this, shouldCompress, offloadingPort);
                var handler = FindHandler(Uri.UnescapeDataString(httpContext.Request.Url.AbsolutePath));
                if (SupportRedirect && !httpContext.Request.IsSecureConnection)
                {
                    // A request with no handler is redirected too. Only a handler with
                    // RedirectToSecure false keeps plain HTTP.
                    if (handler?.RedirectToSecure ?? true)
                    {
                        if (!_redirectPorts.TryGetValue(local.Address.GetHashCode() ^ local.Port, out ushort redirectPort) && !_redirectPorts.TryGetValue(_anyIpHashCode ^ local.Port, out redirectPort))
                        {
                            redirectPort = 0;
                        }

                        // Skips the redirect when no port is mapped, or when the target equals the
                        // local port, so a request is never sent back to the same port.
                        if (redirectPort > 0 && local.Port != redirectPort)
                        {
                            if (ShouldRedirect(httpContext.Request.Url, _redirectPortsWithSecureAddressBinding.Contains(_anyIpHashCode ^ redirectPort) || _redirectPortsWithSecureAddressBinding.Contains(local.Address.GetHashCode() ^ redirectPort)))
                            {
                                try
                                {
                                    context.Response.Redirect("https://" + context.Request.UserHostName + (redirectPort != 443 ? ":" + redirectPort.ToString() : string.Empty) + httpContext.Request.RawUrl);
                                    context.Response.Close();
                                }
                                catch
                                {

                                }

                                return;
                            }
                        }
                    }
                }
                await HandleRequestAsync(httpContext, handler).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                LogManager.Write(LogLevel.Error, "Exception when handling request context", e);
            }
        }

        /// <summary>
        /// Runs after the handler in HandleRequestAsync's finally block. Exceptions it throws are
        /// swallowed.
        /// </summary>
        protected virtual void EndRequest(HttpContext httpContext)
        {

        }
    }
}
