/*
 * Builds a fixed in-memory HttpRequest from a URL string, with an optional referrer and a
 * dictionary of template input; headers and query string start empty, and the method name is a
 * constant from the string table.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;

namespace Galdezo.WebServer
{
	public class HttpRequestTemplate : HttpRequest
	{
		private readonly Uri requestUri;
		private readonly String rawUrl;
		private readonly NameValueCollection headers = new NameValueCollection();
		private readonly NameValueCollection queryString = new NameValueCollection();
		private readonly Stream inputStream;
		private readonly Boolean secureConnection;
		private readonly Uri urlReferrer;
		private readonly IDictionary<string, object> input;

		public override String Method => StringTable.kn("", 58092);
		public override Uri Url => requestUri;
		public override String RawUrl => rawUrl;
		public override NameValueCollection Headers => headers;
		public override NameValueCollection QueryString => queryString;
		public override Stream InputStream => inputStream;
		public override Boolean IsSecureConnection => secureConnection;
		public override Boolean HasEntityBody => false;
		public override Uri UrlReferrer => urlReferrer;

		public virtual IDictionary<string, object> TemplateInput => input;

		/// <summary>
		/// new Uri throws on a null or non-absolute url, which stops construction early;
		/// secureConnection is true when the scheme matches a string-table value, ignoring case.
		/// </summary>
		public HttpRequestTemplate(String url, Uri referrer = null, IDictionary<string, object> templateInput = null)
		{
			rawUrl = url;
			requestUri = new Uri(url);
			secureConnection = Url.Scheme.Equals(StringTable.kn("", 62552), StringComparison.OrdinalIgnoreCase);
			urlReferrer = referrer;
			input = templateInput;
		}
	}
}
