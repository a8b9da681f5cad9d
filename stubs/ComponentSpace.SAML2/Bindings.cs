// Stand-in for ComponentSpace.SAML2 (third-party, not served): the SAML 2.0 HTTP-POST and HTTP-Redirect bindings
// (SAML 2.0 bindings §3.4, §3.5) that the SAML identity provider (076) receives and sends its messages over.
// POST: a base64 form field in an auto-submitting HTML form; Redirect: DEFLATE + base64 in the query, signed
// over "SAMLRequest|SAMLResponse=…&RelayState=…&SigAlg=…" when a key is given.
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;
using ComponentSpace.SAML2.Exceptions;
using ComponentSpace.SAML2.Protocols;

namespace ComponentSpace.SAML2.Bindings
{
	internal static class BindingMessage
	{
		internal const string Request = "SAMLRequest";
		internal const string Response = "SAMLResponse";
		internal const string RelayState = "RelayState";
		internal const string SigAlg = "SigAlg";
		internal const string Signature = "Signature";
		internal const string RsaSha1 = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
		internal const string RsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
		internal const string RsaSha512 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512";

		internal static XmlElement Load(string xml)
		{
			XmlDocument doc = SamlXml.NewDocument();
			try
			{
				doc.LoadXml(xml);
			}
			catch (XmlException e)
			{
				throw new SAMLBindingException("The SAML message is not well-formed XML.", e);
			}
			return doc.DocumentElement;
		}

		internal static HashAlgorithmName Hash(string sigAlg)
		{
			switch (sigAlg)
			{
				case RsaSha1: return HashAlgorithmName.SHA1;
				case RsaSha256: return HashAlgorithmName.SHA256;
				case RsaSha512: return HashAlgorithmName.SHA512;
				default: throw new SAMLBindingException("Unsupported signature algorithm: " + sigAlg);
			}
		}
	}

	public static class HTTPPostBinding
	{
		public static void ReceiveMessage(HttpRequestBase request, out XmlElement message, out string relayState, out bool isSigned)
		{
			NameValueCollection form = request.Form;
			string encoded = form[BindingMessage.Request] ?? form[BindingMessage.Response];
			if (string.IsNullOrEmpty(encoded))
				throw new SAMLBindingException("The form holds no SAML message.");
			string xml;
			try
			{
				xml = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
			}
			catch (FormatException e)
			{
				throw new SAMLBindingException("The SAML message is not base64 encoded.", e);
			}
			message = BindingMessage.Load(xml);
			relayState = form[BindingMessage.RelayState];
			isSigned = SAMLMessageSignature.IsSigned(message);
		}

		public static void SendRequest(HttpResponseBase response, string url, XmlElement message, string relayState) => Send(response, url, BindingMessage.Request, message, relayState);

		public static void SendResponse(HttpResponseBase response, string url, XmlElement message, string relayState) => Send(response, url, BindingMessage.Response, message, relayState);

		private static void Send(HttpResponseBase response, string url, string field, XmlElement message, string relayState)
		{
			var html = new StringBuilder();
			html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body onload=\"document.forms[0].submit()\">");
			html.Append("<form method=\"post\" action=\"").Append(WebUtility.HtmlEncode(url)).Append("\">");
			html.Append("<input type=\"hidden\" name=\"").Append(field).Append("\" value=\"").Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(message.OuterXml))).Append("\"/>");
			if (!string.IsNullOrEmpty(relayState))
				html.Append("<input type=\"hidden\" name=\"").Append(BindingMessage.RelayState).Append("\" value=\"").Append(WebUtility.HtmlEncode(relayState)).Append("\"/>");
			html.Append("<noscript><input type=\"submit\" value=\"Continue\"/></noscript></form></body></html>");

			byte[] body = Encoding.UTF8.GetBytes(html.ToString());
			response.StatusCode = (int)HttpStatusCode.OK;
			response.ContentType = "text/html; charset=utf-8";
			response.OutputStream.Write(body, 0, body.Length);
		}
	}

	public static class HTTPRedirectBinding
	{
		/// <summary>
		/// Reads the message of a redirect. <paramref name="queryString"/> is the part of the query a signature covers,
		/// as it was sent; <paramref name="signature"/> the Signature parameter as it was sent (URL-encoded), or null.
		/// </summary>
		public static void ReceiveMessage(HttpRequestBase request, out XmlElement message, out string relayState, out string queryString, out string signature, out bool isSigned)
		{
			string query = request.RawUrl;
			int mark = query?.IndexOf('?') ?? -1;
			query = mark < 0 ? "" : query.Substring(mark + 1);

			string field = null, encoded = null, relay = null, sigAlg = null;
			signature = null;
			foreach (string pair in query.Split('&'))
			{
				int eq = pair.IndexOf('=');
				if (eq <= 0)
					continue;
				string name = pair.Substring(0, eq), value = pair.Substring(eq + 1);
				switch (name)
				{
					case BindingMessage.Request:
					case BindingMessage.Response:
						field = name;
						encoded = value;
						break;
					case BindingMessage.RelayState:
						relay = value;
						break;
					case BindingMessage.SigAlg:
						sigAlg = value;
						break;
					case BindingMessage.Signature:
						signature = value;
						break;
				}
			}
			if (encoded == null)
				throw new SAMLBindingException("The query holds no SAML message.");

			string xml;
			try
			{
				using (var input = new MemoryStream(Convert.FromBase64String(WebUtility.UrlDecode(encoded))))
				using (var inflate = new DeflateStream(input, CompressionMode.Decompress))
				using (var reader = new StreamReader(inflate, Encoding.UTF8))
					xml = reader.ReadToEnd();
			}
			catch (Exception e) when (e is FormatException || e is InvalidDataException)
			{
				throw new SAMLBindingException("The SAML message is not DEFLATE and base64 encoded.", e);
			}
			message = BindingMessage.Load(xml);
			relayState = relay == null ? null : WebUtility.UrlDecode(relay);
			queryString = field + "=" + encoded + (relay != null ? "&" + BindingMessage.RelayState + "=" + relay : "") + (sigAlg != null ? "&" + BindingMessage.SigAlg + "=" + sigAlg : "");
			isSigned = signature != null;
		}

		/// <summary>Checks the signature of a redirect (the algorithm is the request's SigAlg); throws SAMLBindingException when it does not hold.</summary>
		public static void VerifyRequestSignature(HttpRequestBase request, string queryString, string signature, AsymmetricAlgorithm key)
		{
			if (!(key is RSA rsa))
				throw new SAMLBindingException("The signature can only be checked with an RSA key.");
			if (string.IsNullOrEmpty(signature))
				throw new SAMLBindingException("The redirect is not signed.");
			HashAlgorithmName hash = BindingMessage.Hash(request.QueryString[BindingMessage.SigAlg]);
			byte[] value;
			try
			{
				value = Convert.FromBase64String(WebUtility.UrlDecode(signature));
			}
			catch (FormatException e)
			{
				throw new SAMLBindingException("The signature is not base64 encoded.", e);
			}
			if (!rsa.VerifyData(Encoding.UTF8.GetBytes(queryString), value, hash, RSASignaturePadding.Pkcs1))
				throw new SAMLBindingException("The signature does not match the message.");
		}

		public static void SendRequest(HttpResponseBase response, string url, XmlElement message, string relayState, AsymmetricAlgorithm key) => Send(response, url, BindingMessage.Request, message, relayState, key);

		public static void SendResponse(HttpResponseBase response, string url, XmlElement message, string relayState, AsymmetricAlgorithm key) => Send(response, url, BindingMessage.Response, message, relayState, key);

		private static void Send(HttpResponseBase response, string url, string field, XmlElement message, string relayState, AsymmetricAlgorithm key)
		{
			byte[] deflated;
			using (var output = new MemoryStream())
			{
				using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
				{
					byte[] xml = Encoding.UTF8.GetBytes(message.OuterXml);
					deflate.Write(xml, 0, xml.Length);
				}
				deflated = output.ToArray();
			}

			string query = field + "=" + Uri.EscapeDataString(Convert.ToBase64String(deflated));
			if (!string.IsNullOrEmpty(relayState))
				query += "&" + BindingMessage.RelayState + "=" + Uri.EscapeDataString(relayState);
			if (key != null)
			{
				if (!(key is RSA rsa))
					throw new SAMLBindingException("A redirect can only be signed with an RSA key.");
				query += "&" + BindingMessage.SigAlg + "=" + Uri.EscapeDataString(BindingMessage.RsaSha256);
				byte[] value = rsa.SignData(Encoding.UTF8.GetBytes(query), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				query += "&" + BindingMessage.Signature + "=" + Uri.EscapeDataString(Convert.ToBase64String(value));
			}
			response.Redirect(url + (url.IndexOf('?') < 0 ? "?" : "&") + query);
		}
	}
}
