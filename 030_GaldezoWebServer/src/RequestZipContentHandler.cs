using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Galdezo.Template;

namespace Galdezo.WebServer {
/// <summary>
///   Serves a user interface packed in a zip file, as <see cref="RequestContentHandler" /> serves a folder.
///   Each entry is read from the archive when it is first asked for and kept.
/// </summary>
public sealed class RequestZipContentHandler : RequestHandlerAsync {
private readonly RequestSecurity.Handler securityHandler;
private readonly string zipPath;
private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

public override bool Dynamic => true;

public override bool RedirectToSecure => true;

public bool MatchStrict { get; set; }

public RequestZipContentHandler(string path, string zipPath, RequestSecurity.Handler requestSecurityHandler = null) :
		base(path) {
	Session = false;

	this.zipPath = System.IO.Path.GetFullPath(zipPath);
	securityHandler = requestSecurityHandler;

	using(ZipArchive archive = ZipFile.OpenRead(this.zipPath)) {
		foreach(ZipArchiveEntry entry in archive.Entries) {
			if(entry.Name.Length > 0)
				entries["/" + entry.FullName.Replace('\\', '/')] = new Entry(entry.FullName, MimeTypes.GetMime(entry.Name), entry.LastWriteTime.UtcDateTime);
		}
	}
}

public override bool Match(string path) {
	if(this.path.Length > path.Length)
		return false;

	if(!string.Equals(path.Substring(0, this.path.Length), this.path, StringComparison.OrdinalIgnoreCase))
		return false;

	return !MatchStrict || GetEntry("/" + path.Substring(this.path.Length)) != null;
}

private Entry GetEntry(string path) {
	string name = Uri.UnescapeDataString(path).Replace("//", "/");

	if(entries.TryGetValue(name, out Entry entry))
		return entry;

	// A folder serves its index page.
	entries.TryGetValue(name.TrimEnd('/') + "/index.html", out entry);

	return entry;
}

protected override async Task HandleRequestAsync(HttpContext httpContext) {
	HttpRequest request = httpContext.Request;
	HttpResponse response = httpContext.Response;

	Entry entry = GetEntry("/" + request.Url.AbsolutePath.Substring(path.Length));

	if(entry == null) {
		await ShowErrorAsync(HttpStatusCode.NotFound, response).ConfigureAwait(false);
		return;
	}

	var templateRequest = request as HttpRequestTemplate;

	if(entry.MimeType.Template != (templateRequest != null)) {
		await ShowErrorAsync(HttpStatusCode.Forbidden, response).ConfigureAwait(false);
		return;
	}

	entry.Load(zipPath);

	RequestSecurity.Context securityContext = entry.Security;

	if(templateRequest != null && securityContext is RequestSecurity.HtmlContext htmlContext)
		securityContext = htmlContext.CreateTemplateInstance();

	if(securityHandler != null && !securityHandler(httpContext, entry.MimeType, securityContext, out HttpStatusCode status)) {
		await ShowErrorAsync(status, response).ConfigureAwait(false);
		return;
	}

	response.ContentType = entry.MimeType.Type;
	response.Headers["X-CSP"] =
			"default-src 'self' data:; style-src 'self' 'unsafe-inline'; script-src 'self' 'unsafe-inline'; frame-ancestors 'self'";

	byte[] data;

	if(templateRequest != null) {
		var templateInput = (securityContext as RequestSecurity.HtmlContext)?.GetTemplateInput(templateRequest.TemplateInput) ??
				templateRequest.TemplateInput;

		data = Encoding.UTF8.GetBytes(entry.Templater.Generate(templateInput, TemplateEncodingType.Bytecode));
	} else {
		response.Headers["Last-Modified"] = entry.LastWriteUtc.ToString("R");

		if(DateTime.TryParse(request.Headers.Get("If-Modified-Since"), CultureInfo.InvariantCulture,
					DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime modifiedSince) &&
				entry.LastWriteUtc <= modifiedSince) {
			response.StatusCode = HttpStatusCode.NotModified;
			return;
		}

		data = entry.Data;

		string acceptEncoding = request.Headers.Get("Accept-Encoding");

		if(entry.Compressed != null && acceptEncoding != null && acceptEncoding.Contains("gzip")) {
			response.AddHeader("Content-Encoding", "gzip");
			data = entry.Compressed;
		}
	}

	response.ContentLength64 = data.Length;

	if(request.Method == "HEAD")
		return;

	await response.OutputStream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
}

private sealed class Entry {
	private readonly string name;

	internal MimeType MimeType { get; }
	internal DateTime LastWriteUtc { get; }
	internal byte[] Data { get; private set; }
	internal byte[] Compressed { get; private set; }
	internal Templater Templater { get; private set; }
	internal RequestSecurity.Context Security { get; private set; }

	internal Entry(string name, MimeType mimeType, DateTime lastWriteUtc) {
		this.name = name;
		MimeType = mimeType;
		// Zip times keep two seconds; HTTP dates keep whole seconds.
		LastWriteUtc = lastWriteUtc.AddTicks(-(lastWriteUtc.Ticks % TimeSpan.TicksPerSecond));
	}

	internal void Load(string zipPath) {
		lock(this) {
			if(Data != null)
				return;

			byte[] data;

			using(ZipArchive archive = ZipFile.OpenRead(zipPath))
			using(Stream stream = archive.GetEntry(name).Open())
			using(var memoryStream = new MemoryStream()) {
				stream.CopyTo(memoryStream);
				data = memoryStream.ToArray();
			}

			if(MimeType.Type.Equals("text/html"))
				Security = new RequestSecurity.HtmlContext(data);

			if(MimeType.Template)
				Templater = Templater.Compile(Encoding.UTF8.GetString(data));
			else if(MimeType.Compressable) {
				using(var memoryStream = new MemoryStream()) {
					using(var gZipStream = new GZipStream(memoryStream, CompressionMode.Compress))
						gZipStream.Write(data, 0, data.Length);

					Compressed = memoryStream.ToArray();
				}
			}

			Data = data;
		}
	}
}
}
}
