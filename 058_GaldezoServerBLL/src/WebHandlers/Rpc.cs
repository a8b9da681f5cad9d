/*
 * Accepts WebSocket connections on "/svc2/rpc" and hands each one to an incoming RPC server
 * channel. The session must be an EnvironmentContext holding a satellite or server token.
 * Context.Server is cast to the matching server type and passed with the socket, and any other
 * case throws "Not initialized".
 */
using System;
using System.Net.WebSockets;

using Galdezo.Json.Rpc;
using Galdezo.WebServer;

namespace Galdezo.Server.BLL.WebHandlers
{
    public class Rpc : RequestWebSocketHandler
    {
        public override bool Dynamic
        {
            get { return false; }
        }

        public Rpc() : base("/svc2/rpc")
        {
        }

        protected override void HandleRequest(HttpContext httpContext, WebSocket webSocket)
        {
            EnvironmentContext context = httpContext.Session as EnvironmentContext;
            if (context == null) throw new SystemException("Not initialized");

            // The satellite token is tested first; an `as` cast that fails passes null as the
            // server.
            if (context.Token is AccessTokenSatellite)
            {
                BLL.Rpc.ServerChannel.Create(RpcConnectionDirection.Incoming, context.Server as ServerSatellite, webSocket);
                return;
            }

            if (context.Token is AccessTokenServer) {

                BLL.Rpc.ServerChannel.Create(RpcConnectionDirection.Incoming, context.Server as ServerPrimary, webSocket);
                return;
            }

            throw new SystemException("Not initialized");
        }
    }
}
