// Stand-in for ComponentSpace.SAML2 (third-party, not served): the SAML 2.0 protocol messages (samlp: namespace)
// that the SAML identity provider (076) reads (AuthnRequest, LogoutRequest, LogoutResponse) and writes (Response,
// LogoutRequest, LogoutResponse), as SAML 2.0 core §3 describes them.
using System;
using System.Collections.Generic;
using System.Xml;
using ComponentSpace.SAML2.Assertions;

namespace ComponentSpace.SAML2.Protocols
{
	public class StatusCode : ISamlElement
	{
		public string Code { get; set; }
		public StatusCode SubCode { get; set; }

		public StatusCode(string code) => Code = code;

		public StatusCode(XmlElement element)
		{
			Code = element.GetAttribute("Value");
			XmlElement sub = SamlXml.Child(element, SamlXml.Protocol, "StatusCode");
			if (sub != null)
				SubCode = new StatusCode(sub);
		}

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Samlp(doc, "StatusCode");
			e.SetAttribute("Value", Code);
			SamlXml.Append(e, SubCode);
			return e;
		}
	}

	public class Status : ISamlElement
	{
		public StatusCode StatusCode { get; set; }
		public string StatusMessage { get; set; }

		public Status(string code, string message) : this(code, null, message)
		{
		}

		public Status(string code, string subCode, string message)
		{
			StatusCode = new StatusCode(code) { SubCode = string.IsNullOrEmpty(subCode) ? null : new StatusCode(subCode) };
			StatusMessage = message;
		}

		public Status(XmlElement element)
		{
			XmlElement code = SamlXml.Child(element, SamlXml.Protocol, "StatusCode");
			StatusCode = code != null ? new StatusCode(code) : new StatusCode((string)null);
			StatusMessage = SamlXml.Child(element, SamlXml.Protocol, "StatusMessage")?.InnerText;
		}

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Samlp(doc, "Status");
			SamlXml.Append(e, StatusCode);
			if (!string.IsNullOrEmpty(StatusMessage))
				e.AppendChild(SamlXml.Text(SamlXml.Samlp(doc, "StatusMessage"), StatusMessage));
			return e;
		}
	}

	/// <summary>What all protocol messages carry (SAML 2.0 core §3.2.1/§3.2.2).</summary>
	public abstract class SAMLMessage : ISamlElement
	{
		public string ID { get; set; } = SamlXml.NewID();
		public DateTime IssueInstant { get; set; } = DateTime.UtcNow;
		public string Destination { get; set; }
		public Issuer Issuer { get; set; }

		protected SAMLMessage()
		{
		}

		protected SAMLMessage(XmlElement element, string name)
		{
			if (!SamlXml.Is(element, SamlXml.Protocol, name))
				throw new ArgumentException("Not a SAML " + name + ".", nameof(element));
			ID = element.GetAttribute("ID");
			IssueInstant = SamlXml.Time(element, "IssueInstant");
			Destination = element.GetAttribute("Destination");
			XmlElement issuer = SamlXml.Child(element, SamlXml.Assertion, "Issuer");
			Issuer = issuer != null ? new Issuer(issuer) : null;
		}

		public XmlElement ToXml() => SamlXml.Root(this);

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Samlp(doc, Name);
			e.SetAttribute("xmlns:saml", SamlXml.Assertion);
			e.SetAttribute("ID", ID);
			e.SetAttribute("Version", "2.0");
			SamlXml.Attribute(e, "IssueInstant", IssueInstant);
			SamlXml.Attribute(e, "Destination", Destination);
			WriteAttributes(e);
			SamlXml.Append(e, Issuer);
			WriteContent(e);
			return e;
		}

		protected abstract string Name { get; }

		internal virtual void WriteAttributes(XmlElement e)
		{
		}

		internal virtual void WriteContent(XmlElement e)
		{
		}
	}

	public abstract class StatusResponse : SAMLMessage
	{
		public string InResponseTo { get; set; }
		public Status Status { get; set; }

		protected StatusResponse()
		{
		}

		protected StatusResponse(XmlElement element, string name) : base(element, name)
		{
			InResponseTo = element.GetAttribute("InResponseTo");
			XmlElement status = SamlXml.Child(element, SamlXml.Protocol, "Status");
			Status = status != null ? new Status(status) : null;
		}

		internal override void WriteAttributes(XmlElement e) => SamlXml.Attribute(e, "InResponseTo", InResponseTo);

		internal override void WriteContent(XmlElement e) => SamlXml.Append(e, Status);
	}

	public class SAMLResponse : StatusResponse
	{
		/// <summary>The assertions: SAMLAssertion objects, or assertion XML elements (signed ones).</summary>
		public List<object> Assertions { get; } = new List<object>();

		protected override string Name => "Response";

		internal override void WriteContent(XmlElement e)
		{
			base.WriteContent(e);
			foreach (object assertion in Assertions)
				SamlXml.Append(e, assertion);
		}
	}

	public class AuthnRequest : SAMLMessage
	{
		public string AssertionConsumerServiceURL { get; set; }
		public string ProtocolBinding { get; set; }
		public bool IsPassive { get; set; }

		public AuthnRequest(XmlElement element) : base(element, "AuthnRequest")
		{
			AssertionConsumerServiceURL = element.GetAttribute("AssertionConsumerServiceURL");
			ProtocolBinding = element.GetAttribute("ProtocolBinding");
			IsPassive = element.GetAttribute("IsPassive") is string passive && passive.Length > 0 && XmlConvert.ToBoolean(passive);
		}

		public static bool IsValid(XmlElement element) => SamlXml.Is(element, SamlXml.Protocol, "AuthnRequest");

		protected override string Name => "AuthnRequest";
	}

	public class SessionIndex : ISamlElement
	{
		public string Value { get; set; }

		public SessionIndex(string value) => Value = value;

		XmlElement ISamlElement.ToXml(XmlDocument doc) => SamlXml.Text(SamlXml.Samlp(doc, "SessionIndex"), Value);
	}

	public class LogoutRequest : SAMLMessage
	{
		public DateTime NotOnOrAfter { get; set; }
		public NameID NameID { get; set; }
		public List<SessionIndex> SessionIndexes { get; } = new List<SessionIndex>();

		public LogoutRequest()
		{
		}

		public LogoutRequest(XmlElement element) : base(element, "LogoutRequest")
		{
			NotOnOrAfter = SamlXml.Time(element, "NotOnOrAfter");
			XmlElement nameID = SamlXml.Child(element, SamlXml.Assertion, "NameID");
			NameID = nameID != null ? new NameID(nameID) : null;
			foreach (XmlElement index in SamlXml.Children(element, SamlXml.Protocol, "SessionIndex"))
				SessionIndexes.Add(new SessionIndex(index.InnerText.Trim()));
		}

		public static bool IsValid(XmlElement element) => SamlXml.Is(element, SamlXml.Protocol, "LogoutRequest");

		protected override string Name => "LogoutRequest";

		internal override void WriteAttributes(XmlElement e) => SamlXml.Attribute(e, "NotOnOrAfter", NotOnOrAfter);

		internal override void WriteContent(XmlElement e)
		{
			SamlXml.Append(e, NameID);
			foreach (SessionIndex index in SessionIndexes)
				SamlXml.Append(e, index);
		}
	}

	public class LogoutResponse : StatusResponse
	{
		public LogoutResponse()
		{
		}

		public LogoutResponse(XmlElement element) : base(element, "LogoutResponse")
		{
		}

		public static bool IsValid(XmlElement element) => SamlXml.Is(element, SamlXml.Protocol, "LogoutResponse");

		protected override string Name => "LogoutResponse";
	}
}
