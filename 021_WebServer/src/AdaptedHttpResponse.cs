/*
 * Adapts an ASP.NET Core response. Status code and content length pass straight through to the
 * live response. Headers collect in a WebHeaderCollection and are copied over only when
 * ResponseBodyStream first writes, flushes or closes. Cookies go directly into the response cookie
 * collection.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

internal sealed class AdaptedHttpResponse : global::Galdezo.WebServer.HttpResponse
{
	private readonly Microsoft.AspNetCore.Http.HttpContext context;

	private readonly ResponseBodyStream stream;

	private readonly WebHeaderCollection headers = new WebHeaderCollection();

	private bool applied;

	public override HttpStatusCode StatusCode
	{
		get
		{
			return (HttpStatusCode)context.Response.StatusCode;
		}
		set
		{
			context.Response.StatusCode = (int)value;
		}
	}

	public override WebHeaderCollection Headers => headers;

	public override long ContentLength64
	{
		get
		{
			return context.Response.ContentLength ?? (-1);
		}
		set
		{
			// -1 stands for an unknown length and maps to null, and the getter above maps null
			// back to -1.
			context.Response.ContentLength = ((value != -1) ? new long?(value) : null);
		}
	}

	public override Stream OutputStream => stream;

	public override Encoding ContentEncoding
	{
		get
		{
			return null;
		}
		set
		{
		}
	}

	internal AdaptedHttpResponse(Microsoft.AspNetCore.Http.HttpContext context)
	{
		this.context = context;
		stream = new ResponseBodyStream(this, context.Response.Body);
	}

	public override void SetCookie(Cookie cookie)
	{
		CookieOptions cookieOptions = new CookieOptions
		{
			Domain = cookie.Domain,
			Expires = ((cookie.Expires != DateTime.MinValue) ? new DateTimeOffset?(cookie.Expires) : null),
			HttpOnly = cookie.HttpOnly,
			IsEssential = false,
			Path = cookie.Path,
			Secure = cookie.Secure,
			SameSite = SameSiteMode.None
		};
		context.Response.Cookies.Append(cookie.Name, cookie.Value, cookieOptions);
	}

	internal void ApplyHeaders()
	{
		// The flag makes the copy happen once; header changes made after the first write, flush or
		// close are not sent.
		if (applied)
		{
			return;
		}
		string[] allKeys = Headers.AllKeys;
		foreach (string text in allKeys)
		{
			context.Response.Headers.Add(text, new StringValues(Headers.GetValues(text)));
		}
		applied = true;
	}

	public override void Close()
	{
		stream.Close();
	}
}
