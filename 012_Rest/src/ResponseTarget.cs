using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

/// <summary>
///   Abstraction over a response, so callers can write to it without caring about its actual type.
/// </summary>
internal abstract class ResponseTarget
{
	/// <summary>
	///   Gets or sets whether the response output may be compressed.
	/// </summary>
	internal virtual Boolean AllowCompression { get; set; } = true;

	/// <summary>
	///   Gets the headers of this response
	/// </summary>
	internal abstract WebHeaderCollection Headers { get; }

	/// <summary>
	///   Gets the output stream that is connected to the client, in which the webserver pipes response into
	/// </summary>
	internal abstract Stream OutputStream { get; }

	/// <summary>
	///   Gets or sets the content type
	/// </summary>
	internal abstract String ContentType { get; set; }

	/// <summary>
	///   Gets or sets the content length
	/// </summary>
	internal abstract Int64 ContentLength { get; set; }

	/// <summary>
	///   Gets or sets the http status code
	/// </summary>
	internal abstract HttpStatusCode StatusCode { get; set; }

	/// <summary>
	///   Flushes the response stream asynchronously
	/// </summary>
	internal abstract Task FlushAsync();

	/// <summary>
	///   Flushes the response stream
	/// </summary>
	internal abstract void Flush();
}
