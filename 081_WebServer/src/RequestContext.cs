using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Galdezo.Common;
using Galdezo.WebServer;

/// <summary>
///   A HttpContext that was received from a HttpListener.
/// </summary>
internal class RequestContext : HttpContext
{
	/// <summary>
	///   Https constructor.
	/// </summary>
	/// <param name="r">Response object.</param>
	/// <param name="i">Request object.</param>
	/// <param name="p">Principal.</param>
	/// <param name="l">The https listener instance that started this request.</param>
	internal RequestContext(HttpRequest i, HttpResponse r, IIdentity p, Listener l)
		: base(i, r, p, null, CancellationToken.None)
	{
		m_Listener = l;
	}
	
	/// <summary>
	///   Https constructor.
	/// </summary>
	/// <param name="ctx">Https context received from server.</param>
	/// <param name="p">Authenticated identity, may be null if not authenticated.</param>
	/// <param name="l">The https listener instance that started this request.</param>
	/// <param name="s">Whether to monitor the stream or not.</param>
	/// <param name="sslPort">Whether the request is made over SSL, if so on which port.</param>
	internal RequestContext(HttpListenerContext ctx, IIdentity p, Listener l, bool s, ushort sslPort = 0)
		: base(new HttpRequestListener(ctx.Request, l.MonitorStreams, sslPort),
			new HttpResponseListener(ctx.Response, s, l.MonitorStreams), p, null, CancellationToken.None)
	{
		m_Ctx = ctx;
		m_Listener = l;
	}

	/// <summary>
	///   The HttpListenerContext of the HTTPS system.
	/// </summary>
	private readonly HttpListenerContext m_Ctx;

	/// <summary>
	///   The instance in which the WebServer process is running.
	/// </summary>
	private readonly Listener m_Listener;

	/// <inheritdoc />
	protected internal override async Task AcceptWebSocketAsync(string p)
	{
		var wsc = await m_Ctx.AcceptWebSocketAsync(p).ConfigureAwait(false);
		WebSocket = wsc.WebSocket;
	}

	/// <inheritdoc />
	public override async Task<bool> TemplateRequestAsync(string path, IDictionary<string, object> p)
	{
		var url = new Uri(Request.Url, path);

		// Invoke a full HTTPS request for use with the said template parameters.
		var handler = m_Listener.FindHandler(Uri.UnescapeDataString(url.AbsolutePath));
		if (!(handler is RequestContentHandler) && !(handler is RequestZipContentHandler)) return false;
		
		var ctx = new RequestContext(new HttpRequestTemplate(url.ToString(), Request.UrlReferrer, p),
			Response,
			Identity, m_Listener)
		{
			Session = Session
		};
		await m_Listener.HandleRequestAsync(ctx, handler).ConfigureAwait(false);

		return true;
	}
}
