// Stand-in for ComponentSpace.SAML2 (third-party, not served): the SAML 2.0 identifiers (OASIS SAML 2.0 core and
// bindings) that the SAML identity provider (076) names, and the XML helpers the other stand-in files share.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace ComponentSpace.SAML2
{
	public static class SAMLIdentifiers
	{
		public enum MessageType
		{
			Unknown,
			AuthnRequest,
			LogoutRequest,
			LogoutResponse
		}

		public enum Binding
		{
			Unknown,
			HTTPPost,
			HTTPRedirect,
			SOAP
		}

		public static class PrimaryStatusCodes
		{
			public const string Success = "urn:oasis:names:tc:SAML:2.0:status:Success";
			public const string Responder = "urn:oasis:names:tc:SAML:2.0:status:Responder";
		}

		public static class SecondaryStatusCodes
		{
			public const string RequestDenied = "urn:oasis:names:tc:SAML:2.0:status:RequestDenied";
			public const string NoPassive = "urn:oasis:names:tc:SAML:2.0:status:NoPassive";
		}

		public static class SubjectConfirmationMethods
		{
			public const string Bearer = "urn:oasis:names:tc:SAML:2.0:cm:bearer";
		}

		public static class AuthnContextClasses
		{
			public const string Password = "urn:oasis:names:tc:SAML:2.0:ac:classes:Password";
			public const string Unspecified = "urn:oasis:names:tc:SAML:2.0:ac:classes:unspecified";
		}

		public static class BindingURIs
		{
			public const string HTTPPost = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";
			public const string HTTPRedirect = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";

			/// <summary>The binding a binding URI names (Unknown for any other).</summary>
			public static Binding ToBinding(string uri)
			{
				switch (uri)
				{
					case HTTPPost: return Binding.HTTPPost;
					case HTTPRedirect: return Binding.HTTPRedirect;
					default: return Binding.Unknown;
				}
			}
		}
	}

	/// <summary>Namespaces, element building and reading shared by the messages, assertions and metadata.</summary>
	internal static class SamlXml
	{
		internal const string Assertion = "urn:oasis:names:tc:SAML:2.0:assertion";
		internal const string Protocol = "urn:oasis:names:tc:SAML:2.0:protocol";
		internal const string Metadata = "urn:oasis:names:tc:SAML:2.0:metadata";
		internal const string XmlSchema = "http://www.w3.org/2001/XMLSchema";
		internal const string XmlSchemaInstance = "http://www.w3.org/2001/XMLSchema-instance";

		internal static XmlDocument NewDocument() => new XmlDocument { PreserveWhitespace = true, XmlResolver = null };

		internal static XmlElement Saml(XmlDocument doc, string name) => doc.CreateElement("saml", name, Assertion);

		internal static XmlElement Samlp(XmlDocument doc, string name) => doc.CreateElement("samlp", name, Protocol);

		internal static XmlElement Md(XmlDocument doc, string name) => doc.CreateElement("md", name, Metadata);

		internal static XmlElement Text(XmlElement element, string text)
		{
			element.InnerText = text ?? "";
			return element;
		}

		internal static void Attribute(XmlElement element, string name, string value)
		{
			if (!string.IsNullOrEmpty(value))
				element.SetAttribute(name, value);
		}

		internal static void Attribute(XmlElement element, string name, DateTime value)
		{
			if (value != DateTime.MinValue)
				element.SetAttribute(name, Time(value));
		}

		internal static string Time(DateTime value) => value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

		internal static DateTime Time(XmlElement element, string name)
		{
			string value = element.GetAttribute(name);
			return string.IsNullOrEmpty(value) ? DateTime.MinValue : XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Utc);
		}

		internal static string NewID() => "_" + Guid.NewGuid().ToString("N");

		internal static bool Is(XmlElement element, string ns, string name) => element != null && element.LocalName == name && element.NamespaceURI == ns;

		internal static XmlElement Child(XmlElement element, string ns, string name)
		{
			foreach (XmlNode node in element.ChildNodes)
				if (node is XmlElement child && Is(child, ns, name))
					return child;
			return null;
		}

		internal static IEnumerable<XmlElement> Children(XmlElement element, string ns, string name)
		{
			foreach (XmlNode node in element.ChildNodes)
				if (node is XmlElement child && Is(child, ns, name))
					yield return child;
		}

		/// <summary>Appends a part that is either one of the stand-in's elements or an XML element of its own (imported).</summary>
		internal static void Append(XmlElement parent, object part)
		{
			switch (part)
			{
				case null:
					return;
				case XmlElement element:
					parent.AppendChild(parent.OwnerDocument.ImportNode(element, true));
					return;
				case ISamlElement saml:
					parent.AppendChild(saml.ToXml(parent.OwnerDocument));
					return;
				default:
					throw new ArgumentException("Not a SAML element: " + part.GetType().Name);
			}
		}

		/// <summary>The element as the root of a document of its own.</summary>
		internal static XmlElement Root(ISamlElement element)
		{
			XmlDocument doc = NewDocument();
			XmlElement root = element.ToXml(doc);
			doc.AppendChild(root);
			return root;
		}
	}

	/// <summary>An element of the stand-in that writes itself into a document.</summary>
	internal interface ISamlElement
	{
		XmlElement ToXml(XmlDocument doc);
	}
}
