// Stand-in for the System.Web abstractions HttpRequestBase, HttpResponseBase and HttpException (.NET Framework's
// System.Web.Abstractions and System.Web, not part of .NET and not served for it). The SAML bindings
// (stubs/ComponentSpace.SAML2) take a request and a response through them, and the SAML identity provider (076)
// wraps the server's own HttpRequest/HttpResponse in them. Only the members those callers override or use.
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace System.Web
{
	public abstract class HttpRequestBase
	{
		public abstract string ContentType { get; }
		public abstract string RequestType { get; }
		public abstract string HttpMethod { get; }
		public abstract Stream InputStream { get; }
		public abstract bool IsLocal { get; }
		public abstract bool IsSecureConnection { get; }
		public abstract string RawUrl { get; }
		public abstract Uri Url { get; }
		public abstract Uri UrlReferrer { get; }
		public abstract string UserAgent { get; }
		public abstract NameValueCollection Headers { get; }
		public abstract NameValueCollection QueryString { get; }
		public abstract NameValueCollection Form { get; }
	}

	public abstract class HttpResponseBase
	{
		public abstract Encoding ContentEncoding { get; set; }
		public abstract string ContentType { get; set; }
		public abstract NameValueCollection Headers { get; }
		public abstract Stream OutputStream { get; }
		public abstract string RedirectLocation { get; set; }
		public abstract int StatusCode { get; set; }
		public abstract void Close();
		public abstract void Redirect(string url);
		public abstract void Redirect(string url, bool endResponse);
		public abstract void AddHeader(string name, string value);
	}

	public class HttpException : Exception
	{
		public HttpException(string message) : base(message)
		{
		}

		public HttpException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
