/*
 * Builds an HTTP request object by reading the request line, query string and header lines
 * straight from a stream. The static Parse creates the instance and runs the private parse, which
 * reads one byte at a time through ReadLine. When it returns, the stream sits just after the blank
 * line that ends the headers, so the body can be read through InputStream.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace Galdezo.WebServer
{
	public sealed class HttpRequestStream : HttpRequest
	{
		/// <summary>
		/// Splits the request line on whitespace; groups 1 and 2 become the method and the raw URL.
		/// </summary>
		private static readonly Regex _headerParser = new Regex(@"^\s*(\S*)\s*(\S*)\s*([a-zA-Z/0-9\.]*)\s*$", RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

		private string _method;
		private string _rawUrl;
		private readonly WebHeaderCollection _headers = new WebHeaderCollection();
		private readonly NameValueCollection _queryString = new NameValueCollection();
		private readonly Stream _inputStream;
		private readonly bool _secure;

		public override string Method { get => _method; }

		public override Uri Url { get => new Uri(_rawUrl, UriKind.Absolute); }

		public override string RawUrl { get => _rawUrl; }

		public override NameValueCollection Headers { get => _headers; }

		public override NameValueCollection QueryString { get => _queryString; }

		public override Stream InputStream { get => _inputStream; }

		public override bool IsSecureConnection { get => _secure; }

		private HttpRequestStream(Stream stream, bool isSecure)
		{
			_inputStream = stream;
			_secure = isSecure;
		}
		
		/// <summary>
		/// The constructor is private, so this is the only way to get an instance, and a bad
		/// request line surfaces here as InvalidDataException.
		/// </summary>
		public static HttpRequestStream Parse(Stream stream, bool isSecure)
		{
			var request = new HttpRequestStream (stream, isSecure);
			request.Parse();
			
			return request;
		}
		
		private void Parse()
		{
			var headerLine = ReadLine(_inputStream);

			var match = _headerParser.Match(headerLine);
			if (match == null || !match.Success)
				throw new InvalidDataException(string.Format("Expected HTTP header but got: \"{0}\" Is the request not HTTP?", headerLine));

			_method = match.Groups[1].Value;
			_rawUrl = match.Groups[2].Value;

			// The raw URL keeps its query part, and only values are unescaped. For "?a=1&b&&=x": a
			// maps to "1", b to null, the empty item is skipped, and "=x" (with '=' at index 0)
			// becomes key "=x" with a null value.
			var queryIndex = _rawUrl.IndexOf('?');
			if (queryIndex >= 0)
			{
				foreach (var item in _rawUrl.Substring(queryIndex + 1).Split('&'))
				{
					if (string.IsNullOrWhiteSpace(item))
						continue;

					var index = item.IndexOf('=');
					if (index > 0)
						_queryString.Add (item.Substring(0, index), Uri.UnescapeDataString(item.Substring(index + 1)));
					else
						_queryString.Add (item, null);
				}	
			}

			// ReadLine returns "" both for the blank separator line and at end of stream, so
			// either one ends the header loop.
			while (!string.IsNullOrEmpty(headerLine = ReadLine(_inputStream)))
				_headers.Add(headerLine);			
		}

		//Reads a line delimited with CR-LF or LF
		private string ReadLine(Stream stream)
		{
			var builder = new StringBuilder();
			while (true)
			{
				var value = stream.ReadByte();
				if (value == 13)
					continue;
				if (value == 10 || value == -1)
					break;

				builder.Append((char) value);
			}
			
			if (builder.Length > 0)
				return builder.ToString();
			
			return "";
		}
	}
}
