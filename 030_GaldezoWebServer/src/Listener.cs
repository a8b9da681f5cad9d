/*
 * Wraps HttpListener to serve requests through registered handlers. Bindings are collected first
 * and read by Start, which binds certificates, adds prefixes and begins an accept loop. Each
 * accepted request goes to OnRequestArrived, which re-arms the loop and then runs
 * Listener_Request. That method may redirect to HTTPS, resolves a handler with GetHandler, and
 * passes both to Handle. Handle runs the session lookup, BeginRequest, the handler and EndRequest
 * in that order. httpsPort is written by Start and read on every request.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Principal;
using Galdezo.Common;
using Galdezo.Logger;

namespace Galdezo.WebServer
{
    public abstract class Listener
    {
        #region Private members

        private HttpListener httpListener;
        private readonly List<RequestHandler> dynamicHandlers = new List<RequestHandler>(4);
        private readonly Dictionary<string, RequestHandler> staticHandlers = new Dictionary<string, RequestHandler>(16, StringComparer.OrdinalIgnoreCase);
        private RequestHandler defaultHandler;
        private readonly List<ListenerBinding> prefixes = new List<ListenerBinding>();
        private int httpsPort;
        private bool redirect;

        public bool Redirect { get => redirect; set => redirect = value; }

        #endregion

        #region Constructors

        protected Listener()
        {
        }

        /// <summary>
        /// Bindings added by the constructors are required, so a certificate failure for them makes
        /// Start throw.
        /// </summary>
        protected Listener(ushort port, string certName = null)
        {
            prefixes.Add(new ListenerBinding(port: port, ip: "*", certName: certName, required: true));
        }

        protected Listener(string ip, ushort port, string certName = null)
        {
            prefixes.Add(new ListenerBinding(port, ip, certName, true));
        }

        #endregion

        #region Methods

        public void AddPrefix(ushort port, string ip = "*", string certName = null, bool required = false)
        {
            // A second binding with the same IP (case-insensitive) and port is ignored, so the
            // first binding's certificate and required flag are kept.
            lock (prefixes)
            {
                foreach (var p in prefixes)
                {
                    if (string.Equals(p.ip, ip, StringComparison.OrdinalIgnoreCase) && p.port == port)
                    {
                        return;
                    }
                }
                prefixes.Add(new ListenerBinding(port, ip, certName, required));
            }
        }

        public void Start(bool authentication = false)
        {
            // Start expects the bindings to be in place first; prefixes added afterwards are not
            // picked up.
            httpListener = new HttpListener();

            lock (prefixes)
            {
                foreach (var p in prefixes)
                {
                    if (p.certName != null)
                    {
                        try
                        {
                            var thumbprint = CertificateBindings.GetThumbprint(p.certName);
                            // "*" binds the certificate on every local address; any other IP that
                            // fails to parse throws into the catch below.
                            CertificateBindings.Set(new CertificateBindingIP(p.ip == "*" ? IPAddress.Any : IPAddress.Parse(p.ip), p.port, thumbprint));
                            if (Redirect)
                            {
                                // With several certificate bindings, the last one bound
                                // successfully supplies the redirect port. If Redirect is false,
                                // httpsPort stays 0 and no redirects happen.
                                httpsPort = p.port;
                            }
                        }
                        catch (Exception)
                        {
                            // A failed optional binding is dropped entirely, so its prefix is
                            // never registered.
                            if (p.required) throw;
                            continue;
                        }
                    }
                    httpListener.Prefixes.Add(p.url);
                }
            }

            if (authentication)
            {
                httpListener.AuthenticationSchemeSelectorDelegate = request =>
                {
                    try
                    {
                        var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
                        // A null handler throws here, and the catch falls back to anonymous
                        // access, so unmatched paths never demand credentials.
                        return GetHandler(path).RequireAuthentication();
                    }
                    catch
                    {
                    }

                    return AuthenticationSchemes.Anonymous;
                };
            }

            httpListener.Start();

            // Passing this as the state lets the static callback find the instance.
            httpListener.BeginGetContext(OnRequestArrived, this);
        }

        public void Stop()
        {
            // Calling Stop before Start, or calling it twice, does nothing.
            if (httpListener != null && httpListener.IsListening)
            {
                httpListener.Stop();
            }
        }

        public void RegisterHandler(RequestHandler requestHandler)
        {
            if (requestHandler.Dynamic)
            {
                // Dynamic handlers are tried in registration order, and duplicates are kept.
                dynamicHandlers.Add(requestHandler);
            }
            else
            {
                // A later static handler with the same path (case-insensitive) replaces the
                // earlier one.
                staticHandlers[requestHandler.Path] = requestHandler;
            }
        }

        public void SetDefaultHandler(RequestHandler requestHandler)
        {
            defaultHandler = requestHandler;
        }

        internal RequestHandler GetHandler(string path)
        {
            // Precedence is the first matching dynamic handler, then an exact static path, then
            // the default, which may be null.
            foreach (var handler in dynamicHandlers)
            {
                if (handler.Match(path)) return handler;
            }

            if (staticHandlers.TryGetValue(path, out var result))
            {
                return result;
            }

            return defaultHandler;
        }

        public virtual object GetSession(HttpContext context, RequestHandler handler) => null;

        #endregion

        #region Virtual methods

        protected virtual void BeginRequest(HttpContext context)
        {
        }

        internal void Handle(HttpContext httpContext, RequestHandler handler)
        {
            if (handler == null)
            {
                // A null handler gets a 404, and the response is closed by the block at the end of
                // the method.
                httpContext.Response.StatusCode = HttpStatusCode.NotFound;
            }
            else
            {
                try
                {
                    if (handler.Session && httpContext.Session == null)
                    {
                        // The session is fetched only once per context; the base GetSession
                        // returns null.
                        httpContext.Session = GetSession(httpContext, handler);
                    }

                    BeginRequest(httpContext);
                    handler.Call(httpContext);
                }
                catch
                {
                    // Each cleanup step has its own try, because the response may already be sent
                    // or closed, and one failure must not skip the other step.
                    try
                    {
                        httpContext.Response.StatusCode = HttpStatusCode.InternalServerError;
                    }
                    catch { }
                    try
                    {
                        httpContext.Response.Close();
                    }
                    catch { }
                }
                finally
                {
                    try
                    {
                        // EndRequest runs even when the handler threw.
                        EndRequest(httpContext);
                    }
                    catch { }
                }
            }

            try
            {
                // The response stays open only for a WebSocket request routed to a
                // RequestWebSocketHandler. A null handler always closes.
                if (httpContext.Request.IsWebSocket == false || !(handler is RequestWebSocketHandler))
                    httpContext.Response.Close();
            }
            catch { }
        }

        #endregion

        #region Private members

        private void Listener_Request(HttpListenerContext context)
        {
            if (context.Request.Url == null) return;
            int httpsPort = this.httpsPort;
            // The do/while(false) lets break skip the redirect check when no HTTPS port was
            // recorded.
            do
            {
                if (httpsPort <= 0) break;

                // Only the root path on a plain connection to a port other than the HTTPS one is
                // redirected.
                if (string.Equals(context.Request.Url.AbsolutePath, "/", StringComparison.Ordinal) && !context.Request.IsSecureConnection && context.Request.LocalEndPoint.Port != this.httpsPort)
                {
                    try
                    {
                        context.Response.Redirect("https://" + context.Request.UserHostName + (this.httpsPort != 443 ? ":" + this.httpsPort.ToString() : "") + context.Request.RawUrl);
                        context.Response.Close();
                    }
                    catch
                    {
                    }
                    return;
                }
            } while (false);

            RequestHandler handler = GetHandler(Uri.UnescapeDataString(context.Request.Url.AbsolutePath));
            // The identity is passed only when it is authenticated, otherwise null.
            Handle(new HttpContext(context, context.User?.Identity?.IsAuthenticated == true ? context.User.Identity : null, this), handler);
        }

        #endregion
        protected virtual void EndRequest(HttpContext httpContext)
        {
        }

        private static void OnRequestArrived(IAsyncResult ar)
        {
            Listener instance = (Listener)ar.AsyncState;
            var listener = instance;
            HttpListenerContext context = null;

            try
            {
                // EndGetContext throws once the listener has been stopped or closed.
                context = listener.httpListener.EndGetContext(ar);
            }
            catch
            {
                try
                {
                    // Re-arming after a failed accept keeps the loop alive. The exception types
                    // caught silently are those expected from a stopped listener, and anything
                    // else is logged.
                    listener.httpListener.BeginGetContext(OnRequestArrived, listener);
                }
                catch (HttpListenerException)
                {
                }
                catch (InvalidOperationException)
                {
                }
                catch (Exception ex)
                {
                    LogManager.Write(LogLevel.Warning, ex);
                }

                return;
            }

            try
            {
                // The next accept is started before this request is processed, so a slow handler
                // does not block new connections.
                listener.httpListener.BeginGetContext(OnRequestArrived, listener);
                listener.Listener_Request(context);
            }
            catch (HttpListenerException)
            {
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Warning, ex);
            }
        }
    }
}
