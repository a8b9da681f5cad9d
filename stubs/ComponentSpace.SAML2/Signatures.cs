// Stand-in for ComponentSpace.SAML2 (third-party, not served): XML signatures of SAML messages and assertions
// (SAML 2.0 core §5: an enveloped signature with exclusive canonicalization whose one reference is the signed
// element's ID, placed after its Issuer), made and checked with System.Security.Cryptography.Xml.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace ComponentSpace.SAML2
{
	internal static class SamlSignature
	{
		internal static XmlElement Find(XmlElement element) => SamlXml.Child(element, SignedXml.XmlDsigNamespaceUrl, "Signature");

		internal static void Generate(XmlElement element, AsymmetricAlgorithm key, X509Certificate2 certificate)
		{
			if (key == null)
				throw new ArgumentNullException(nameof(key));
			string id = element.GetAttribute("ID");
			if (string.IsNullOrEmpty(id))
				throw new ArgumentException("The element to sign has no ID.", nameof(element));

			var signed = new SignedXml(element) { SigningKey = key };
			signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
			signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
			var reference = new Reference("#" + id) { DigestMethod = SignedXml.XmlDsigSHA256Url };
			reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
			reference.AddTransform(new XmlDsigExcC14NTransform());
			signed.AddReference(reference);
			if (certificate != null)
			{
				var keyInfo = new KeyInfo();
				keyInfo.AddClause(new KeyInfoX509Data(certificate));
				signed.KeyInfo = keyInfo;
			}
			signed.ComputeSignature();

			XmlElement signature = (XmlElement)element.OwnerDocument.ImportNode(signed.GetXml(), true);
			XmlElement issuer = SamlXml.Child(element, SamlXml.Assertion, "Issuer");
			if (issuer != null)
				element.InsertAfter(signature, issuer);
			else
				element.PrependChild(signature);
		}

		internal static bool Verify(XmlElement element, X509Certificate2 certificate)
		{
			XmlElement signature = Find(element);
			if (signature == null || certificate == null)
				return false;

			var signed = new SignedXml(element);
			signed.LoadXml(signature);
			// The one reference must be the signed element itself, so that no other part of the document is
			// taken as signed in its place.
			if (signed.SignedInfo.References.Count != 1 || ((Reference)signed.SignedInfo.References[0]).Uri != "#" + element.GetAttribute("ID"))
				return false;
			return signed.CheckSignature(certificate, true);
		}
	}
}

namespace ComponentSpace.SAML2.Protocols
{
	/// <summary>Signs and checks the signature of a SAML protocol message.</summary>
	public static class SAMLMessageSignature
	{
		public static bool IsSigned(XmlElement message) => SamlSignature.Find(message) != null;

		public static void Generate(XmlElement message, AsymmetricAlgorithm key, X509Certificate2 certificate) => SamlSignature.Generate(message, key, certificate);

		public static bool Verify(XmlElement message, X509Certificate2 certificate) => SamlSignature.Verify(message, certificate);
	}
}
