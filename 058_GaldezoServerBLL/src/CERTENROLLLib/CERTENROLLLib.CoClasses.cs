using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
	// The CertEnroll interfaces, co-classes and flags that the certificate requests call beside those in
	// CERTENROLLLib.cs and x509-types.cs: interface IDs 728AB3xx, class IDs 884E20xx (Windows only).

	[ComImport]
	[Guid("728AB300-217D-11DA-B2A4-000E7BBB2B09")]
	public interface IObjectId
	{
		void InitializeFromAlgorithmName([In] ObjectIdGroupId GroupId, [In] ObjectIdPublicKeyFlags KeyFlags, [In] AlgorithmFlags AlgFlags, [In][MarshalAs(UnmanagedType.BStr)] string strAlgorithmName);
		void InitializeFromValue([In][MarshalAs(UnmanagedType.BStr)] string strValue);
	}

	[ComImport]
	[Guid("728AB301-217D-11DA-B2A4-000E7BBB2B09")]
	public interface IObjectIds
	{
		void Add([In][MarshalAs(UnmanagedType.Interface)] CObjectId pVal);
	}

	[ComImport]
	[Guid("728AB30D-217D-11DA-B2A4-000E7BBB2B09")]
	public interface IX509Extension
	{
	}

	[ComImport]
	[Guid("728AB30E-217D-11DA-B2A4-000E7BBB2B09")]
	public interface IX509Extensions
	{
		void Add([In][MarshalAs(UnmanagedType.Interface)] CX509Extension pVal);
	}

	[ComImport]
	[Guid("728AB313-217D-11DA-B2A4-000E7BBB2B09")]
	public interface IAlternativeName
	{
		void InitializeFromString([In] AlternativeNameType Type, [In][MarshalAs(UnmanagedType.BStr)] string strValue);
	}

	[ComImport]
	[Guid("728AB314-217D-11DA-B2A4-000E7BBB2B09")]
	public interface IAlternativeNames
	{
		void Add([In][MarshalAs(UnmanagedType.Interface)] CAlternativeName pVal);
	}

	[ComImport]
	[Guid("728AB315-217D-11DA-B2A4-000E7BBB2B09")]
	public interface IX509ExtensionAlternativeNames : IX509Extension
	{
		void InitializeEncode([In][MarshalAs(UnmanagedType.Interface)] CAlternativeNames pValue);
	}

	[ComImport]
	[Guid("728AB341-217D-11DA-B2A4-000E7BBB2B09")]
	public interface IX509CertificateRequest
	{
	}

	[ComImport]
	[Guid("728AB346-217D-11DA-B2A4-000E7BBB2B09")]
	public interface IX509Enrollment
	{
		void InitializeFromRequest([In][MarshalAs(UnmanagedType.Interface)] IX509CertificateRequest pRequest);
		[return: MarshalAs(UnmanagedType.BStr)] string CreateRequest([In] EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64);
		void InstallResponse([In] InstallResponseRestrictionFlags Restrictions, [In][MarshalAs(UnmanagedType.BStr)] string strResponse, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strPassword);
		[return: MarshalAs(UnmanagedType.BStr)] string CreatePFX([In][MarshalAs(UnmanagedType.BStr)] string strPassword, [In] PFXExportOptions ExportOptions, [In] EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64);
		string CertificateFriendlyName { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }
		string CertificateDescription { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }
	}

	[ComImport]
	[Guid("728AB300-217D-11DA-B2A4-000E7BBB2B09")]
	[CoClass(typeof(CObjectIdClass))]
	public interface CObjectId : IObjectId
	{
	}

	[ComImport]
	[Guid("884E2000-217D-11DA-B2A4-000E7BBB2B09")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CObjectIdClass
	{
	}

	[ComImport]
	[Guid("728AB301-217D-11DA-B2A4-000E7BBB2B09")]
	[CoClass(typeof(CObjectIdsClass))]
	public interface CObjectIds : IObjectIds
	{
	}

	[ComImport]
	[Guid("884E2001-217D-11DA-B2A4-000E7BBB2B09")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CObjectIdsClass
	{
	}

	[ComImport]
	[Guid("728AB303-217D-11DA-B2A4-000E7BBB2B09")]
	[CoClass(typeof(CX500DistinguishedNameClass))]
	public interface CX500DistinguishedName : IX500DistinguishedName
	{
	}

	[ComImport]
	[Guid("884E2003-217D-11DA-B2A4-000E7BBB2B09")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CX500DistinguishedNameClass
	{
	}

	[ComImport]
	[Guid("728AB30C-217D-11DA-B2A4-000E7BBB2B09")]
	[CoClass(typeof(CX509PrivateKeyClass))]
	public interface CX509PrivateKey : IX509PrivateKey
	{
	}

	[ComImport]
	[Guid("884E200C-217D-11DA-B2A4-000E7BBB2B09")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CX509PrivateKeyClass
	{
	}

	[ComImport]
	[Guid("728AB30D-217D-11DA-B2A4-000E7BBB2B09")]
	[CoClass(typeof(CX509ExtensionClass))]
	public interface CX509Extension : IX509Extension
	{
	}

	[ComImport]
	[Guid("884E200D-217D-11DA-B2A4-000E7BBB2B09")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CX509ExtensionClass
	{
	}

	[ComImport]
	[Guid("728AB30E-217D-11DA-B2A4-000E7BBB2B09")]
	[CoClass(typeof(CX509ExtensionsClass))]
	public interface CX509Extensions : IX509Extensions
	{
	}

	[ComImport]
	[Guid("884E200E-217D-11DA-B2A4-000E7BBB2B09")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CX509ExtensionsClass
	{
	}

	[ComImport]
	[Guid("728AB30F-217D-11DA-B2A4-000E7BBB2B09")]
	[CoClass(typeof(CX509ExtensionKeyUsageClass))]
	public interface CX509ExtensionKeyUsage : IX509ExtensionKeyUsage
	{
	}

	[ComImport]
	[Guid("884E200F-217D-11DA-B2A4-000E7BBB2B09")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CX509ExtensionKeyUsageClass
	{
	}

	[ComImport]
	[Guid("728AB310-217D-11DA-B2A4-000E7BBB2B09")]
	[CoClass(typeof(CX509ExtensionEnhancedKeyUsageClass))]
	public interface CX509ExtensionEnhancedKeyUsage : IX509ExtensionEnhancedKeyUsage
	{
	}

	[ComImport]
	[Guid("884E2010-217D-11DA-B2A4-000E7BBB2B09")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CX509ExtensionEnhancedKeyUsageClass
	{
	}

	[ComImport]
	[Guid("728AB313-217D-11DA-B2A4-000E7BBB2B09")]
	[CoClass(typeof(CAlternativeNameClass))]
	public interface CAlternativeName : IAlternativeName
	{
	}

	[ComImport]
	[Guid("884E2013-217D-11DA-B2A4-000E7BBB2B09")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CAlternativeNameClass
	{
	}

	[ComImport]
	[Guid("728AB314-217D-11DA-B2A4-000E7BBB2B09")]
	[CoClass(typeof(CAlternativeNamesClass))]
	public interface CAlternativeNames : IAlternativeNames
	{
	}

	[ComImport]
	[Guid("884E2014-217D-11DA-B2A4-000E7BBB2B09")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CAlternativeNamesClass
	{
	}

	[ComImport]
	[Guid("728AB315-217D-11DA-B2A4-000E7BBB2B09")]
	[CoClass(typeof(CX509ExtensionAlternativeNamesClass))]
	public interface CX509ExtensionAlternativeNames : IX509ExtensionAlternativeNames
	{
	}

	[ComImport]
	[Guid("884E2015-217D-11DA-B2A4-000E7BBB2B09")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CX509ExtensionAlternativeNamesClass
	{
	}

	[ComImport]
	[Guid("728AB342-217D-11DA-B2A4-000E7BBB2B09")]
	[CoClass(typeof(CX509CertificateRequestPkcs10Class))]
	public interface CX509CertificateRequestPkcs10 : IX509CertificateRequestPkcs10
	{
	}

	[ComImport]
	[Guid("884E2042-217D-11DA-B2A4-000E7BBB2B09")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CX509CertificateRequestPkcs10Class
	{
	}

	[ComImport]
	[Guid("728AB343-217D-11DA-B2A4-000E7BBB2B09")]
	[CoClass(typeof(CX509CertificateRequestCertificateClass))]
	public interface CX509CertificateRequestCertificate : IX509CertificateRequestCertificate
	{
	}

	[ComImport]
	[Guid("884E2043-217D-11DA-B2A4-000E7BBB2B09")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CX509CertificateRequestCertificateClass
	{
	}

	[ComImport]
	[Guid("728AB346-217D-11DA-B2A4-000E7BBB2B09")]
	[CoClass(typeof(CX509EnrollmentClass))]
	public interface CX509Enrollment : IX509Enrollment
	{
	}

	[ComImport]
	[Guid("884E2046-217D-11DA-B2A4-000E7BBB2B09")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CX509EnrollmentClass
	{
	}

	[System.Flags]
	public enum X509PrivateKeyExportFlags
	{
		XCN_NCRYPT_ALLOW_EXPORT_NONE = 0,
		XCN_NCRYPT_ALLOW_EXPORT_FLAG = 1,
		XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG = 2,
		XCN_NCRYPT_ALLOW_ARCHIVING_FLAG = 4,
		XCN_NCRYPT_ALLOW_PLAINTEXT_ARCHIVING_FLAG = 8
	}

	[System.Flags]
	public enum X509KeyUsageFlags
	{
		XCN_CERT_NO_KEY_USAGE = 0,
		XCN_CERT_KEY_ENCIPHERMENT_KEY_USAGE = 0x20,
		XCN_CERT_DIGITAL_SIGNATURE_KEY_USAGE = 0x80
	}
}
