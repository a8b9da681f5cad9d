/*
 * Abstract base for request handlers, with default matching, error and authentication behaviour.
 * ExecuteRequestAsync fixes the order of calls: BeginRequestAsync, an optional WebSocket accept,
 * the subclass's HandleRequestAsync, and then EndRequestAsync in a finally block. Exceptions are
 * logged and rethrown. By default a handler matches its path exactly ignoring case, reports errors
 * as a bare status code, allows anonymous access and uses sessions.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Galdezo.Logger;

namespace Galdezo.WebServer {
public abstract class RequestHandlerAsync {
protected readonly string path;

/// <summary>
/// Handlers built without a path (null) count as dynamic by default.
/// </summary>
public virtual bool Dynamic {
get {
return path == null;
}
}

private bool session = true;

public bool Session {
get =>
	session;

protected set =>
	session = value;
}

public virtual bool SupportAuthentication {
get {
return false;
}
}

public virtual bool WebSocketSupport {
get {
return false;
}
}

private bool redirectToSecure;

public string Path {
get =>
	path;
}

public virtual bool RedirectToSecure {
get =>
	redirectToSecure;

private set =>
	redirectToSecure = value;
}

protected RequestHandlerAsync() : this(null) {
}

protected RequestHandlerAsync(string path) {
	this.path = path;
}

public virtual bool Match(string path) {
	return string.Equals(path, this.path, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Sets only the status code and writes no body; subclasses can override it to produce an error
/// page.
/// </summary>
protected virtual Task ShowErrorAsync(HttpStatusCode statusCode, HttpResponse response) {
	response.StatusCode = statusCode;

	return Task.CompletedTask;
}

public virtual AuthenticationSchemes AuthenticationSelector(HttpRequest httpRequest) {
	return AuthenticationSchemes.Anonymous;
}

protected abstract Task HandleRequestAsync(HttpContext httpContext);

/// <summary>
/// BeginRequestAsync runs outside the try, so if it throws, neither the logging nor EndRequestAsync
/// runs. A WebSocket is accepted only when the handler supports it and the request asks for it, and
/// HandleRequestAsync still runs afterwards.
/// </summary>
public virtual async Task ExecuteRequestAsync(HttpContext httpContext) {
	await BeginRequestAsync(httpContext).ConfigureAwait(false);

	try {
		if(WebSocketSupport && httpContext.Request.IsWebSocketRequest) {
			await httpContext.AcceptWebSocketAsync(null).ConfigureAwait(false);
		}

		await HandleRequestAsync(httpContext).ConfigureAwait(false);
	} catch(Exception ex) {
		LogManager.Write(LogLevel.Error, "Unhandled exception during request execution:", ex);

		// A bare throw keeps the original stack trace for the caller.
		throw;
	} finally {
		await EndRequestAsync(httpContext).ConfigureAwait(false);
	}
}

protected virtual Task BeginRequestAsync(HttpContext httpContext) {
	return Task.CompletedTask;
}

protected virtual Task EndRequestAsync(HttpContext httpContext) {
	return Task.CompletedTask;
}
}
}
