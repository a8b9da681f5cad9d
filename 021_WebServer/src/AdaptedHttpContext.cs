/*
 * Wraps an ASP.NET Core HttpContext in the library's own HttpContext. The base constructor
 * receives adapted request and response objects built from the same context, along with the
 * optional identity, the offloading port and the shutdown token. Accepting a WebSocket stores the
 * negotiated socket in WebSocket.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

internal sealed class AdaptedHttpContext : global::Galdezo.WebServer.HttpContext
{
	private readonly Microsoft.AspNetCore.Http.HttpContext context;

	internal AdaptedHttpContext(Microsoft.AspNetCore.Http.HttpContext context, IIdentity user, ushort port, CancellationToken token)
		: base(new AdaptedHttpRequest(context, port), new AdaptedHttpResponse(context), user, null, token)
	{
		this.context = context;
	}

	protected override async Task AcceptWebSocketAsync(string subProtocol)
	{
		WebSocket = await context.WebSockets.AcceptWebSocketAsync(subProtocol).ConfigureAwait(false);
	}

	public override Task<bool> TemplateRequestAsync(string path, IDictionary<string, object> data)
	{
		throw new NotImplementedException();
	}
}
