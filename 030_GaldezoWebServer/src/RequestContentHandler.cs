/*
 * Serves files from a root directory for request URLs that begin with this handler's path prefix.
 * Match checks the prefix and, in strict mode, also whether the file resolves. HandleRequestAsync
 * strips the prefix and resolves the file through GetResource, which unescapes the path, joins it
 * to the root, swaps a directory for its index.html, checks root containment and looks the file up
 * in StaticFileCache. The handler then rejects a mismatch between template files and template
 * requests and runs the optional security handler. Finally it either renders the template with
 * per-request nonces or writes the cached bytes, honouring gzip, HEAD and If-Modified-Since.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.IO;
using System.Security.Cryptography;

namespace Galdezo.WebServer {
public sealed class RequestContentHandler : RequestHandlerAsync {
/// <summary>
/// Optional; when null, the security step is skipped and every resolved resource passes it.
/// </summary>
private readonly RequestSecurity.Handler securityHandler;

public override bool Dynamic {
get {
return true;
}
}

/// <summary>
/// When true, Match also resolves the file, so each match attempt touches the file system and the
/// cache.
/// </summary>
private bool matchStrict;

public override bool RedirectToSecure {
get {
return true;
}
}

public bool MatchStrict {
get =>
	matchStrict;

set =>
	matchStrict = value;
}

/// <summary>
/// Normalized once by GetFullPath in the constructor, so IsWithinRoot compares canonical forms.
/// </summary>
private readonly string rootPath = string.Empty;

public RequestContentHandler(string path, string basePath, RequestSecurity.Handler requestSecurityHandler = null) :
		base(path) {
	// Turns off the base class default of Session = true for static content.
	Session = false;

	rootPath = System.IO.Path.GetFullPath(basePath);

	securityHandler = requestSecurityHandler;
}

/// <summary>
/// Case-insensitive prefix test: with handler path "/static/", "/Static/app.js" matches. The length
/// check keeps the Substring call in range.
/// </summary>
public override bool Match(string path) {
	if(this.path.Length > path.Length)
		return false;

	if(!string.Equals(path.Substring(0, this.path.Length), this.path, StringComparison.OrdinalIgnoreCase))
		return false;

	if(!MatchStrict)
		return true;

	return GetResource(path) != null;
}

/// <summary>
/// Expects a path beginning with "/", because Substring(1) drops the first character. Unescaping
/// happens before GetFullPath, so encoded ".." segments are collapsed and then checked by
/// IsWithinRoot; for example, root "/srv/www" and "/css/a%20b.css" give "/srv/www/css/a b.css".
/// </summary>
private StaticFileCache.CachedFile GetResource(string path) {
	string relativePath = Uri.UnescapeDataString(path);

	string absolutePath;

	if(relativePath == "/") {
		absolutePath = System.IO.Path.GetFullPath(rootPath);
	} else {
		absolutePath = System.IO.Path.GetFullPath(rootPath + "/" + relativePath.Substring(1));
	}

	// A directory yields its index.html, or null when it has none.
	if(Directory.Exists(absolutePath)) {
		if(File.Exists(absolutePath + "/index.html")) {
			absolutePath += "/index.html";
		} else {
			return null;
		}
	}

	if(!IsWithinRoot(absolutePath))
		return null;

	return StaticFileCache.GetFile(absolutePath);
}

/// <summary>
/// Adding a trailing separator before the prefix test stops root "/srv/www" from accepting
/// "/srv/www2/x"; equality with the root itself is accepted first.
/// </summary>
private bool IsWithinRoot(string absolutePath) {
	if(string.Equals(rootPath, absolutePath, StringComparison.OrdinalIgnoreCase))
		return true;

	string rootPrefix = rootPath;

	if(!rootPrefix.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) &&
			!rootPrefix.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal)) {
		rootPrefix += System.IO.Path.DirectorySeparatorChar;
	}

	return absolutePath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase);
}

protected override async Task HandleRequestAsync(HttpContext httpContext) {
	HttpRequest request = httpContext.Request;
	HttpResponse response = httpContext.Response;

	// AbsolutePath is still percent-encoded, which GetResource undoes. With handler path
	// "/static/", the URL "/static/app.js" gives "/app.js".
	string modelPath = "/" + request.Url.AbsolutePath.Substring(path.Length);

	StaticFileCache.CachedFile resource = GetResource(modelPath);

	if(resource == null) {
		await ShowErrorAsync(HttpStatusCode.NotFound, response).ConfigureAwait(false);
		return;
	}

	var templateRequest = httpContext.Request as HttpRequestTemplate;

	// Template files are served only to HttpRequestTemplate requests and plain files only to plain
	// requests; any other pairing gets 403.
	if(resource.MimeType.Template != (templateRequest != null)) {
		await ShowErrorAsync(HttpStatusCode.Forbidden, response).ConfigureAwait(false);
		return;
	}

	string acceptEncodingHeader = request.Headers.Get("Accept-Encoding");

	bool encodingSupport = acceptEncodingHeader != null && acceptEncodingHeader.Contains("gzip");

	// Content is loaded here, before SecurityContext, Render or GetContentLength are used.
	await resource.LoadContentAsync(encodingSupport).ConfigureAwait(false);

	RequestSecurity.Context securityContext = resource.SecurityContext;

	// A template request with an HtmlContext gets the instance from CreateTemplateInstance,
	// carrying fresh nonces, so the cached context is not modified.
	if(templateRequest != null) {
		var htmlContext = securityContext as RequestSecurity.HtmlContext;

		if(htmlContext != null) {
			securityContext = htmlContext.CreateTemplateInstance();
		}
	}

	HttpStatusCode status;

	// The handler can veto the request, and its out status becomes the error code sent.
	if(this.securityHandler != null && !this.securityHandler(httpContext, resource.MimeType, securityContext, out status)) {
		await ShowErrorAsync(status, response).ConfigureAwait(false);
		return;
	}

	response.ContentType = resource.MimeType.Type;

	if(resource.MimeType.Template != httpContext.Request is HttpRequestTemplate) {
		await ShowErrorAsync(HttpStatusCode.Forbidden, response).ConfigureAwait(false);
		return;
	}

	var dateTime = DateTime.UtcNow;

	string timestamp = dateTime.ToString("R");

	// Templates are rendered per request, so no If-Modified-Since check is done, and HEAD returns
	// before any length or body is set.
	if(templateRequest != null) {
		response.Headers["Cache-Control"] = timestamp;
		response.Headers["X-CSP"] =
				"default-src 'self' data:; style-src 'self' 'unsafe-inline'; script-src 'self' 'unsafe-inline'; frame-ancestors 'self'";
		response.Headers["Date"] = timestamp;

		if(request.Method == "HEAD")
			return;

		try {
			bool templateEncondingSupport;

			// An HtmlContext merges its nonces into the template input; without one, the raw input
			// is used.
			var templateInput = (securityContext as RequestSecurity.HtmlContext)?.GetTemplateInput(templateRequest.TemplateInput) ??
					templateRequest.TemplateInput;

			// The out flag reports whether Render compressed the output, and Content-Encoding is
			// set only in that case.
			var templateResponseData = resource.Render(templateInput, encodingSupport, out templateEncondingSupport);

			if(templateResponseData == null) {
				await ShowErrorAsync(HttpStatusCode.InternalServerError, response).ConfigureAwait(false);
				return;
			}

			if(templateEncondingSupport) {
				response.AddHeader("Content-Encoding", "gzip");
			}

			response.ContentLength64 = templateResponseData.Length;

			response.OutputStream.Write(templateResponseData, 0, templateResponseData.Length);
		} catch {
			await ShowErrorAsync(HttpStatusCode.InternalServerError, response).ConfigureAwait(false);
		}

		return;
	}

	response.Headers["Cache-Control"] = resource.LastWriteText;
	response.Headers["X-CSP"] =
			"default-src 'self' data:; style-src 'self' 'unsafe-inline'; script-src 'self' 'unsafe-inline'; frame-ancestors 'self'";
	response.Headers["Date"] = timestamp;

	string modifiedSinceHeader = request.Headers.Get("If-Modified-Since");

	DateTime modifiedSince;

	// The server answers 304 only when the parsed date equals LastWriteUtc exactly. An unparsable
	// header, or any other date, gets the full response.
	if(modifiedSinceHeader != null && DateTime.TryParse(modifiedSinceHeader, out modifiedSince)) {
		if(resource.LastWriteUtc.CompareTo(modifiedSince) == 0) {
			response.StatusCode = HttpStatusCode.NotModified;
			return;
		}
	}

	bool dataEncodingSupport;

	// The out flag chooses between the compressed and plain length. The same flag is passed to
	// WriteToStreamAsync so the header and the bytes agree.
	response.ContentLength64 = resource.GetContentLength(encodingSupport, out dataEncodingSupport);

	if(dataEncodingSupport) {
		response.AddHeader("Content-Encoding", "gzip");
	}

	if(request.Method == "HEAD") {
		return;
	}

	try {
		await resource.WriteToStreamAsync(response.OutputStream, dataEncodingSupport).ConfigureAwait(false);
	} catch {
		await ShowErrorAsync(HttpStatusCode.InternalServerError, response).ConfigureAwait(false);
	}
}
}
}
