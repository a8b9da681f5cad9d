/*
 * Copies an ASP.NET Core request into the library's request shape. Headers, query, cookies,
 * referrer, user agent, URLs and remote endpoint are copied once in the constructor. Method, body,
 * length, HTTPS and WebSocket state are read from the live context on each access. A nonzero port
 * marks the request as arriving through TLS offloading and rewrites its URL to HTTPS.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;

internal sealed class AdaptedHttpRequest : global::Galdezo.WebServer.HttpRequest
{
	private readonly Microsoft.AspNetCore.Http.HttpContext context;

	/// <summary>
	/// True when the request reached a listener with an offloading port, meaning HTTPS was handled
	/// in front of this server.
	/// </summary>
	private readonly bool secure;

	private readonly Uri uri;

	private readonly string rawUri;

	private readonly NameValueCollection headers;

	private readonly NameValueCollection query;

	private readonly CookieCollection cookies;

	private readonly string userAgent;

	private readonly IPEndPoint endPoint;

	private readonly Uri referrer;

	public override string Method => context.Request.Method;

	public override Uri Url => uri;

	public override string RawUrl => rawUri;

	public override NameValueCollection Headers => headers;

	public override NameValueCollection QueryString => query;

	public override Stream InputStream => context.Request.Body;

	public override CookieCollection Cookies => cookies;

	/// <summary>
	/// Either offloaded TLS or a direct HTTPS connection counts as secure.
	/// </summary>
	public override bool IsSecureConnection => secure || context.Request.IsHttps;

	public override string UserAgent => userAgent;

	public override IPEndPoint RemoteEndPoint => endPoint;

	public override bool IsLocal => context.Connection.LocalIpAddress.Equals(context.Connection.RemoteIpAddress);

	public override Uri UrlReferrer => referrer;

	public override bool HasEntityBody => context.Request.Body != null;

	public override long ContentLength64 => context.Request.ContentLength ?? (-1);

	public override Encoding ContentEncoding => Encoding.UTF8;

	public override bool IsWebSocketRequest => context.WebSockets.IsWebSocketRequest;

	internal AdaptedHttpRequest(Microsoft.AspNetCore.Http.HttpContext context, ushort port)
	{
		this.context = context;
		headers = new NameValueCollection(context.Request.Headers.Count);
		// A multi-valued header becomes repeated Add calls under one key, so the
		// NameValueCollection keeps every value; the query loop below does the same.
		foreach (KeyValuePair<string, StringValues> header in context.Request.Headers)
		{
			foreach (string item in header.Value)
			{
				Headers.Add(header.Key, item);
			}
		}
		query = new NameValueCollection(context.Request.Query.Count);
		foreach (KeyValuePair<string, StringValues> parameter in context.Request.Query)
		{
			foreach (string parameterValue in parameter.Value)
			{
				QueryString.Add(parameter.Key, parameterValue);
			}
		}
		cookies = new CookieCollection();
		foreach (KeyValuePair<string, string> cookie in context.Request.Cookies)
		{
			Cookies.Add(new global::System.Net.Cookie(cookie.Key, cookie.Value));
		}
		if (context.Request.Headers.TryGetValue("Referer", out var value) && value.Count >= 1)
		{
			referrer = new Uri(value[0]);
		}
		if (context.Request.Headers.TryGetValue("User-Agent", out value) && value.Count >= 1)
		{
			userAgent = value[0];
		}
		// QueryString carries its leading '?' when present, so '/a/b' and '?x=1' give '/a/b?x=1',
		// while an empty query leaves just the path.
		rawUri = context.Request.Path + context.Request.QueryString;
		if (port != 0)
		{
			secure = true;
			// Port 443 becomes -1 so that UriBuilder leaves out the default port. An offloading
			// port of 8443 gives an https URL that keeps ':8443', while 443 gives an https URL
			// with no port.
			uri = new UriBuilder(context.Request.GetEncodedUrl())
			{
				Scheme = Uri.UriSchemeHttps,
				Port = ((port != 443) ? port : (-1))
			}.Uri;
		}
		else
		{
			uri = new Uri(context.Request.GetEncodedUrl());
		}
		endPoint = new IPEndPoint(context.Connection.RemoteIpAddress, context.Connection.RemotePort);
	}
}
