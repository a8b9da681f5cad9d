using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;

/// <summary>
///  Response target backed by a web server HTTP response
/// </summary>
internal class HttpResponseTarget : ResponseTarget
{
	private readonly Galdezo.WebServer.HttpResponse _response;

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
	///   Gets or sets whether the response output may be compressed.
	/// </summary>
	internal override Boolean AllowCompression
	{
		// Forwards to the web server response, so the base default of true does not apply and the
		// value set here reaches the response.
		get { return _response.AllowCompression; }
		set { _response.AllowCompression = value; }
	}

	/// <summary>
	///   Constructor
	/// </summary>
	/// <param name="response">The response</param>
	internal HttpResponseTarget(Galdezo.WebServer.HttpResponse response) => _response = response;

#pragma warning disable CS1998
	internal override async Task FlushAsync() { }
#pragma warning restore CS1998
	/// <summary>
	/// Does nothing here; writes reach the client through the web server response itself.
	/// </summary>
	internal override void Flush() { }
}
