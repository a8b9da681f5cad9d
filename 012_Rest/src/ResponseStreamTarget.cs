using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

/// <summary>
///   Response target backed by a web server HTTP response stream
/// </summary>
internal class ResponseStreamTarget : ResponseTarget
{
	/// <summary>
	/// AllowCompression is not overridden here: it keeps the base auto-property, default true, and
	/// setting it never reaches this response.
	/// </summary>
	private readonly Galdezo.WebServer.HttpResponseStream _response;

	/// <summary>
	///   Get the response headers
	/// </summary>
	internal override WebHeaderCollection Headers => _response.Headers;

	/// <summary>
	///   Gets or sets the content type
	/// </summary>
	internal override String ContentType
	{
		get { return _response.ContentType; }
		set { _response.ContentType = value; }
	}

	/// <summary>
	///   Gets or sets the content length
	/// </summary>
	internal override Int64 ContentLength
	{
		get { return _response.ContentLength64; }
		set { _response.ContentLength64 = value; }
	}

	/// <summary>
	///   Gets or sets the http status code
	/// </summary>
	internal override HttpStatusCode StatusCode
	{
		get { return _response.StatusCode; }
		set { _response.StatusCode = value; }
	}

	/// <summary>
	///   Gets the stream in order to write the response
	/// </summary>
	internal override Stream OutputStream => _response.OutputStream;

	/// <summary>
	///   Constructor
	/// </summary>
	/// <param name="response">The response</param>
	internal ResponseStreamTarget(Galdezo.WebServer.HttpResponseStream response) => _response = response;

	internal override void Flush()
	{
		// Pushes buffered body bytes to the client right away.
		_response.OutputStream.Flush();
	}

	internal override Task FlushAsync()
	{
		// Returns the stream's own task, so callers that await it wait for the real flush.
		return _response.OutputStream.FlushAsync();
	}

	/// <summary>
	///   Completes the part: writes its status line and headers when no body was written.
	/// </summary>
	internal Task CompleteAsync() => FlushAsync();
}
