using System;
using System.Net;
using System.Net.WebSockets;

namespace Galdezo.WebServer {
/// <summary>
///   A handler for WebSocket requests: the socket is accepted before the handler runs
///   (<see cref="HttpContext.WebSocket" />); a plain HTTP request is answered 400.
/// </summary>
public abstract class RequestWebSocketHandler : RequestHandler {
public override bool WebSocketSupport {
get {
return true;
}
}

protected RequestWebSocketHandler(string path) : base(path) {
}

protected sealed override void HandleRequest(HttpContext httpContext) {
	if(httpContext.WebSocket == null) {
		ShowError(HttpStatusCode.BadRequest, httpContext.Response);
		return;
	}

	HandleRequest(httpContext, httpContext.WebSocket);
}

protected virtual void HandleRequest(HttpContext httpContext, WebSocket webSocket) {
	throw new NotSupportedException();
}
}
}
