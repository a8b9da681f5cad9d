// Stand-in for ComponentSpace.SAML2 (third-party, not served): the SAML 2.0 assertion elements (saml: namespace)
// that the SAML identity provider (076) builds, each writing its XML as SAML 2.0 core describes it.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace ComponentSpace.SAML2.Assertions
{
	public class Issuer : ISamlElement
	{
		public string NameIdentifier { get; set; }

		public Issuer(string nameIdentifier) => NameIdentifier = nameIdentifier;

		public Issuer(XmlElement element) => NameIdentifier = element.InnerText.Trim();

		public XmlElement ToXml() => SamlXml.Root(this);

		XmlElement ISamlElement.ToXml(XmlDocument doc) => SamlXml.Text(SamlXml.Saml(doc, "Issuer"), NameIdentifier);
	}

	public class NameID : ISamlElement
	{
		public string NameIdentifier { get; set; }
		public string Format { get; set; }
		public string NameQualifier { get; set; }
		public string SPNameQualifier { get; set; }

		public NameID(string nameIdentifier) => NameIdentifier = nameIdentifier;

		public NameID(XmlElement element)
		{
			NameIdentifier = element.InnerText.Trim();
			Format = element.GetAttribute("Format");
			NameQualifier = element.GetAttribute("NameQualifier");
			SPNameQualifier = element.GetAttribute("SPNameQualifier");
		}

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Text(SamlXml.Saml(doc, "NameID"), NameIdentifier);
			SamlXml.Attribute(e, "Format", Format);
			SamlXml.Attribute(e, "NameQualifier", NameQualifier);
			SamlXml.Attribute(e, "SPNameQualifier", SPNameQualifier);
			return e;
		}
	}

	public class SubjectConfirmationData : ISamlElement
	{
		public string InResponseTo { get; set; }
		public string Recipient { get; set; }
		public DateTime NotOnOrAfter { get; set; }

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Saml(doc, "SubjectConfirmationData");
			SamlXml.Attribute(e, "NotOnOrAfter", NotOnOrAfter);
			SamlXml.Attribute(e, "Recipient", Recipient);
			SamlXml.Attribute(e, "InResponseTo", InResponseTo);
			return e;
		}
	}

	public class SubjectConfirmation : ISamlElement
	{
		public string Method { get; set; }
		public SubjectConfirmationData SubjectConfirmationData { get; set; }

		public SubjectConfirmation(string method) => Method = method;

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Saml(doc, "SubjectConfirmation");
			e.SetAttribute("Method", Method);
			SamlXml.Append(e, SubjectConfirmationData);
			return e;
		}
	}

	public class Subject : ISamlElement
	{
		public NameID NameID { get; set; }
		public List<SubjectConfirmation> SubjectConfirmations { get; } = new List<SubjectConfirmation>();

		public Subject(NameID nameID) => NameID = nameID;

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Saml(doc, "Subject");
			SamlXml.Append(e, NameID);
			foreach (SubjectConfirmation confirmation in SubjectConfirmations)
				SamlXml.Append(e, confirmation);
			return e;
		}
	}

	public class AuthnContextClassRef : ISamlElement
	{
		public string URI { get; set; }

		public AuthnContextClassRef(string uri) => URI = uri;

		XmlElement ISamlElement.ToXml(XmlDocument doc) => SamlXml.Text(SamlXml.Saml(doc, "AuthnContextClassRef"), URI);
	}

	public class AuthnContext : ISamlElement
	{
		public AuthnContextClassRef AuthnContextClassRef { get; set; }

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Saml(doc, "AuthnContext");
			SamlXml.Append(e, AuthnContextClassRef);
			return e;
		}
	}

	public class AuthnStatement : ISamlElement
	{
		public DateTime AuthnInstant { get; set; } = DateTime.UtcNow;
		public string SessionIndex { get; set; }
		public DateTime SessionNotOnOrAfter { get; set; }
		public AuthnContext AuthnContext { get; set; }

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Saml(doc, "AuthnStatement");
			SamlXml.Attribute(e, "AuthnInstant", AuthnInstant);
			SamlXml.Attribute(e, "SessionIndex", SessionIndex);
			SamlXml.Attribute(e, "SessionNotOnOrAfter", SessionNotOnOrAfter);
			SamlXml.Append(e, AuthnContext);
			return e;
		}
	}

	public class AttributeValue : ISamlElement
	{
		/// <summary>The xsi:type of the value, a prefixed XML schema type such as xsd:string.</summary>
		public string Type { get; set; }
		public string Data { get; set; }

		public AttributeValue(string type, string data)
		{
			Type = type;
			Data = data;
		}

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Text(SamlXml.Saml(doc, "AttributeValue"), Data);
			if (!string.IsNullOrEmpty(Type))
			{
				int colon = Type.IndexOf(':');
				if (colon > 0)
					e.SetAttribute("xmlns:" + Type.Substring(0, colon), SamlXml.XmlSchema);
				XmlAttribute type = doc.CreateAttribute("xsi", "type", SamlXml.XmlSchemaInstance);
				type.Value = Type;
				e.Attributes.Append(type);
			}
			return e;
		}
	}

	public class SAMLAttribute : ISamlElement
	{
		public string Name { get; set; }
		public string NameFormat { get; set; }
		public string FriendlyName { get; set; }
		public List<AttributeValue> Values { get; } = new List<AttributeValue>();

		public SAMLAttribute(string name, string nameFormat, string friendlyName)
		{
			Name = name;
			NameFormat = nameFormat;
			FriendlyName = friendlyName;
		}

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Saml(doc, "Attribute");
			e.SetAttribute("Name", Name);
			SamlXml.Attribute(e, "NameFormat", NameFormat);
			SamlXml.Attribute(e, "FriendlyName", FriendlyName);
			foreach (AttributeValue value in Values)
				SamlXml.Append(e, value);
			return e;
		}
	}

	public class AttributeStatement : ISamlElement
	{
		public List<SAMLAttribute> Attributes { get; } = new List<SAMLAttribute>();

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Saml(doc, "AttributeStatement");
			foreach (SAMLAttribute attribute in Attributes)
				SamlXml.Append(e, attribute);
			return e;
		}
	}

	public class Audience : ISamlElement
	{
		public string URI { get; set; }

		public Audience(string uri) => URI = uri;

		XmlElement ISamlElement.ToXml(XmlDocument doc) => SamlXml.Text(SamlXml.Saml(doc, "Audience"), URI);
	}

	public class AudienceRestriction : ISamlElement
	{
		public List<Audience> Audiences { get; } = new List<Audience>();

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Saml(doc, "AudienceRestriction");
			foreach (Audience audience in Audiences)
				SamlXml.Append(e, audience);
			return e;
		}
	}

	public class Conditions : ISamlElement
	{
		public DateTime NotBefore { get; set; }
		public DateTime NotOnOrAfter { get; set; }

		/// <summary>The conditions (AudienceRestriction …) in the order they are written.</summary>
		public List<object> ConditionsList { get; } = new List<object>();

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Saml(doc, "Conditions");
			SamlXml.Attribute(e, "NotBefore", NotBefore);
			SamlXml.Attribute(e, "NotOnOrAfter", NotOnOrAfter);
			foreach (object condition in ConditionsList)
				SamlXml.Append(e, condition);
			return e;
		}
	}

	public class SAMLAssertion : ISamlElement
	{
		public string ID { get; set; } = SamlXml.NewID();
		public DateTime IssueInstant { get; set; } = DateTime.UtcNow;
		public Issuer Issuer { get; set; }
		public Subject Subject { get; set; }
		public Conditions Conditions { get; set; }

		/// <summary>The statements (AuthnStatement, AttributeStatement …) in the order they are written.</summary>
		public List<object> Statements { get; } = new List<object>();

		public XmlElement ToXml() => SamlXml.Root(this);

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Saml(doc, "Assertion");
			e.SetAttribute("ID", ID);
			e.SetAttribute("Version", "2.0");
			SamlXml.Attribute(e, "IssueInstant", IssueInstant);
			SamlXml.Append(e, Issuer);
			SamlXml.Append(e, Subject);
			SamlXml.Append(e, Conditions);
			foreach (object statement in Statements)
				SamlXml.Append(e, statement);
			return e;
		}
	}

	/// <summary>Signs an assertion (an enveloped XML signature placed after its Issuer).</summary>
	public static class SAMLAssertionSignature
	{
		public static void Generate(XmlElement assertion, AsymmetricAlgorithm key, X509Certificate2 certificate) => SamlSignature.Generate(assertion, key, certificate);
	}
}
