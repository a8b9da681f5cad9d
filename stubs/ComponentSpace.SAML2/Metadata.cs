// Stand-in for ComponentSpace.SAML2 (third-party, not served): the SAML 2.0 metadata elements (md: namespace,
// SAML 2.0 metadata §2) that the SAML identity provider (076) writes for itself (EntityDescriptor with an
// IDPSSODescriptor) and reads from a service provider's metadata (EntityDescriptor/EntitiesDescriptor with
// SPSSODescriptors).
using System;
using System.Collections.Generic;
using System.Xml;

namespace ComponentSpace.SAML2.Metadata
{
	public class EntityIDType
	{
		public string URI { get; set; }

		public EntityIDType(string uri) => URI = uri;
	}

	public class EndpointType
	{
		public string Binding { get; set; }
		public string Location { get; set; }
		public string ResponseLocation { get; set; }

		public EndpointType(string binding, string location, string responseLocation)
		{
			Binding = binding;
			Location = location;
			ResponseLocation = responseLocation;
		}

		public EndpointType(XmlElement element) : this(element.GetAttribute("Binding"), element.GetAttribute("Location"), element.GetAttribute("ResponseLocation"))
		{
		}

		internal XmlElement ToXml(XmlDocument doc, string name)
		{
			XmlElement e = SamlXml.Md(doc, name);
			e.SetAttribute("Binding", Binding);
			e.SetAttribute("Location", Location);
			SamlXml.Attribute(e, "ResponseLocation", ResponseLocation);
			return e;
		}
	}

	public class IndexedEndpointType : EndpointType
	{
		public bool IsDefault { get; set; }

		public IndexedEndpointType(XmlElement element) : base(element)
		{
			IsDefault = element.GetAttribute("isDefault") is string isDefault && isDefault.Length > 0 && XmlConvert.ToBoolean(isDefault);
		}
	}

	public class KeyDescriptor : ISamlElement
	{
		/// <summary>The use written for the server's own X.509 key (the key it signs with).</summary>
		public const string X509DataType = "signing";

		/// <summary>signing, encryption, or empty for both.</summary>
		public string Use { get; set; }

		/// <summary>The ds:KeyInfo element.</summary>
		public XmlElement KeyInfo { get; set; }

		public KeyDescriptor()
		{
		}

		public KeyDescriptor(XmlElement element)
		{
			Use = element.GetAttribute("use");
			KeyInfo = SamlXml.Child(element, System.Security.Cryptography.Xml.SignedXml.XmlDsigNamespaceUrl, "KeyInfo");
		}

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Md(doc, "KeyDescriptor");
			SamlXml.Attribute(e, "use", Use);
			SamlXml.Append(e, KeyInfo);
			return e;
		}
	}

	public abstract class LocalizedNameType : ISamlElement
	{
		public string Name { get; set; }
		public string Language { get; set; }

		protected LocalizedNameType(string name, string language)
		{
			Name = name;
			Language = language;
		}

		protected abstract string ElementName { get; }

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Text(SamlXml.Md(doc, ElementName), Name);
			e.SetAttribute("lang", "http://www.w3.org/XML/1998/namespace", Language ?? "");
			return e;
		}
	}

	public class OrganizationName : LocalizedNameType
	{
		public OrganizationName(string name, string language) : base(name, language)
		{
		}

		protected override string ElementName => "OrganizationName";
	}

	public class OrganizationDisplayName : LocalizedNameType
	{
		public OrganizationDisplayName(string name, string language) : base(name, language)
		{
		}

		protected override string ElementName => "OrganizationDisplayName";
	}

	public class OrganizationURL : LocalizedNameType
	{
		public OrganizationURL(string uri, string language) : base(uri, language)
		{
		}

		protected override string ElementName => "OrganizationURL";
	}

	public class Organization : ISamlElement
	{
		public List<OrganizationName> OrganizationNames { get; } = new List<OrganizationName>();
		public List<OrganizationDisplayName> OrganizationDisplayNames { get; } = new List<OrganizationDisplayName>();
		public List<OrganizationURL> OrganizationURLs { get; } = new List<OrganizationURL>();

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Md(doc, "Organization");
			OrganizationNames.ForEach(n => SamlXml.Append(e, n));
			OrganizationDisplayNames.ForEach(n => SamlXml.Append(e, n));
			OrganizationURLs.ForEach(n => SamlXml.Append(e, n));
			return e;
		}
	}

	/// <summary>What the IdP and SP SSO descriptors share (SAML 2.0 metadata §2.4.1, §2.4.2).</summary>
	public abstract class SSODescriptor
	{
		public string ProtocolSupportEnumeration { get; set; }
		public List<KeyDescriptor> KeyDescriptors { get; } = new List<KeyDescriptor>();
		public List<EndpointType> SingleLogoutServices { get; } = new List<EndpointType>();
		public List<string> NameIDFormats { get; } = new List<string>();

		protected SSODescriptor()
		{
		}

		protected SSODescriptor(XmlElement element)
		{
			ProtocolSupportEnumeration = element.GetAttribute("protocolSupportEnumeration");
			foreach (XmlElement key in SamlXml.Children(element, SamlXml.Metadata, "KeyDescriptor"))
				KeyDescriptors.Add(new KeyDescriptor(key));
			foreach (XmlElement service in SamlXml.Children(element, SamlXml.Metadata, "SingleLogoutService"))
				SingleLogoutServices.Add(new EndpointType(service));
			foreach (XmlElement format in SamlXml.Children(element, SamlXml.Metadata, "NameIDFormat"))
				NameIDFormats.Add(format.InnerText.Trim());
		}

		/// <summary>Writes the descriptor: its keys, logout services, name id formats, then the role's own services.</summary>
		internal XmlElement ToXml(XmlDocument doc, string name)
		{
			XmlElement e = SamlXml.Md(doc, name);
			e.SetAttribute("protocolSupportEnumeration", ProtocolSupportEnumeration);
			WriteAttributes(e);
			KeyDescriptors.ForEach(k => SamlXml.Append(e, k));
			SingleLogoutServices.ForEach(s => e.AppendChild(s.ToXml(doc, "SingleLogoutService")));
			NameIDFormats.ForEach(f => e.AppendChild(SamlXml.Text(SamlXml.Md(doc, "NameIDFormat"), f)));
			WriteServices(e);
			return e;
		}

		internal virtual void WriteAttributes(XmlElement e)
		{
		}

		internal virtual void WriteServices(XmlElement e)
		{
		}
	}

	public class IDPSSODescriptor : SSODescriptor, ISamlElement
	{
		public bool WantAuthnRequestsSigned { get; set; }
		public List<EndpointType> SingleSignOnServices { get; } = new List<EndpointType>();

		internal override void WriteAttributes(XmlElement e)
		{
			if (WantAuthnRequestsSigned)
				e.SetAttribute("WantAuthnRequestsSigned", "true");
		}

		internal override void WriteServices(XmlElement e) => SingleSignOnServices.ForEach(s => e.AppendChild(s.ToXml(e.OwnerDocument, "SingleSignOnService")));

		XmlElement ISamlElement.ToXml(XmlDocument doc) => ToXml(doc, "IDPSSODescriptor");
	}

	public class SPSSODescriptor : SSODescriptor
	{
		public List<IndexedEndpointType> AssertionConsumerServices { get; } = new List<IndexedEndpointType>();

		public SPSSODescriptor(XmlElement element) : base(element)
		{
			foreach (XmlElement service in SamlXml.Children(element, SamlXml.Metadata, "AssertionConsumerService"))
				AssertionConsumerServices.Add(new IndexedEndpointType(service));
		}
	}

	public class EntityDescriptor : ISamlElement
	{
		public EntityIDType EntityID { get; set; }
		public Organization Organization { get; set; }
		public List<IDPSSODescriptor> IDPSSODescriptors { get; } = new List<IDPSSODescriptor>();
		public List<SPSSODescriptor> SPSSODescriptors { get; } = new List<SPSSODescriptor>();

		public EntityDescriptor()
		{
		}

		public EntityDescriptor(XmlElement element)
		{
			if (!IsValid(element))
				throw new ArgumentException("Not a SAML EntityDescriptor.", nameof(element));
			EntityID = new EntityIDType(element.GetAttribute("entityID"));
			foreach (XmlElement descriptor in SamlXml.Children(element, SamlXml.Metadata, "SPSSODescriptor"))
				SPSSODescriptors.Add(new SPSSODescriptor(descriptor));
		}

		public static bool IsValid(XmlElement element) => SamlXml.Is(element, SamlXml.Metadata, "EntityDescriptor");

		public XmlElement ToXml() => SamlXml.Root(this);

		XmlElement ISamlElement.ToXml(XmlDocument doc)
		{
			XmlElement e = SamlXml.Md(doc, "EntityDescriptor");
			e.SetAttribute("entityID", EntityID?.URI);
			IDPSSODescriptors.ForEach(d => SamlXml.Append(e, d));
			SamlXml.Append(e, Organization);
			return e;
		}
	}

	public class EntitiesDescriptor
	{
		public List<EntityDescriptor> EntityDescriptors { get; } = new List<EntityDescriptor>();

		public EntitiesDescriptor(XmlElement element)
		{
			if (!IsValid(element))
				throw new ArgumentException("Not a SAML EntitiesDescriptor.", nameof(element));
			foreach (XmlNode node in element.ChildNodes)
			{
				if (node is XmlElement child && EntityDescriptor.IsValid(child))
					EntityDescriptors.Add(new EntityDescriptor(child));
				else if (node is XmlElement group && IsValid(group))
					EntityDescriptors.AddRange(new EntitiesDescriptor(group).EntityDescriptors);
			}
		}

		public static bool IsValid(XmlElement element) => SamlXml.Is(element, SamlXml.Metadata, "EntitiesDescriptor");
	}
}
