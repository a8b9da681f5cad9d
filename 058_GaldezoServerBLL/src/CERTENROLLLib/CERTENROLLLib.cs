/*
 * Declares COM interop views of the Windows CertEnroll library, used to build a PKCS #10
 * certificate request from a private key with key-usage and enhanced-key-usage extensions, plus
 * the enums their members take. Each interface carries its COM GUID and TypeIdentifier, so the
 * runtime treats it as equivalent to the interop type with that GUID. Members have no managed
 * body: InternalCall hands each call to the COM object, and DispId identifies the member for
 * late-bound IDispatch calls. Enum values cross to COM as plain integers.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
	[Guid("728AB342-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	[TypeIdentifier]
	public interface IX509CertificateRequestPkcs10 : IX509CertificateRequest
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743809)]
		void Encode();

		/// <summary>
		/// Getter and setter share one DispId, as a COM property pair does, and MarshalAs Interface
		/// passes the object as a COM interface pointer.
		/// </summary>
		[DispId(1610743828)]
		CObjectId HashAlgorithm
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743828)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743828)]
			[param: In]
			[param: MarshalAs(UnmanagedType.Interface)]
			set;
		}

		/// <summary>
		/// Context picks the user or machine side from X509CertificateEnrollmentContext, and
		/// strTemplateName is marshaled as a BSTR.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610809345)]
		void InitializeFromPrivateKey([In] X509CertificateEnrollmentContext Context, [In][MarshalAs(UnmanagedType.Interface)] IX509PrivateKey pPrivateKey, [In][MarshalAs(UnmanagedType.BStr)] string strTemplateName);

		[DispId(1610809357)]
		CX500DistinguishedName Subject
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610809357)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610809357)]
			[param: In]
			[param: MarshalAs(UnmanagedType.Interface)]
			set;
		}

		/// <summary>
		/// Get-only, so extensions are added to the returned collection rather than assigned as a
		/// new one.
		/// </summary>
		[DispId(1610809366)]
		CX509Extensions X509Extensions
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610809366)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}

	[Guid("728AB310-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	[TypeIdentifier]
	public interface IX509ExtensionEnhancedKeyUsage : IX509Extension
	{
		/// <summary>
		/// Takes the whole list of usage object IDs at once, as one CObjectIds collection.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610809344)]
		void InitializeEncode([In][MarshalAs(UnmanagedType.Interface)] CObjectIds pValue);
	}

	[Guid("728AB30F-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	[TypeIdentifier]
	public interface IX509ExtensionKeyUsage : IX509Extension
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610809344)]
		void InitializeEncode([In] X509KeyUsageFlags UsageFlags);
	}

	[Guid("728AB30C-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	[TypeIdentifier]
	public interface IX509PrivateKey
	{
		/// <summary>
		/// Create generates the key from the properties already set on this object, so
		/// ProviderName, Length, KeySpec, ExportPolicy, KeyUsage and MachineContext are set before
		/// calling it.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743809)]
		void Create();

		[DispId(1610743826)]
		string ProviderName
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743826)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743826)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		[DispId(1610743832)]
		CObjectId Algorithm
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743832)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743832)]
			[param: In]
			[param: MarshalAs(UnmanagedType.Interface)]
			set;
		}

		[DispId(1610743834)]
		X509KeySpec KeySpec
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743834)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743834)]
			[param: In]
			set;
		}

		[DispId(1610743836)]
		int Length
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743836)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743836)]
			[param: In]
			set;
		}

		[DispId(1610743838)]
		X509PrivateKeyExportFlags ExportPolicy
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743838)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743838)]
			[param: In]
			set;
		}

		[DispId(1610743840)]
		X509PrivateKeyUsageFlags KeyUsage
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743840)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743840)]
			[param: In]
			set;
		}

		/// <summary>
		/// True places the key in the machine store instead of the current user's.
		/// </summary>
		[DispId(1610743844)]
		bool MachineContext
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743844)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743844)]
			[param: In]
			set;
		}
	}

	/// <summary>
	/// Powers of two, so allowances combine with OR: AllowNone (0) sets none, and 2 | 4 = 6 allows
	/// both an untrusted certificate and an untrusted root.
	/// </summary>
	[TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.InstallResponseRestrictionFlags")]
	public enum InstallResponseRestrictionFlags
	{
		AllowNone = 0,
		AllowNoOutstandingRequest = 1,
		AllowUntrustedCertificate = 2,
		AllowUntrustedRoot = 4
	}

	[TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.ObjectIdGroupId")]
	public enum ObjectIdGroupId
	{
		/// <summary>
		/// Values 1 to 10 name single groups; the FIRST/LAST entries alias them as range bounds,
		/// with algorithm groups running from hash (1) to sign (4) and the last group equal to KDF
		/// (10).
		/// </summary>
		XCN_CRYPT_ANY_GROUP_ID = 0,
		XCN_CRYPT_HASH_ALG_OID_GROUP_ID = 1,
		XCN_CRYPT_ENCRYPT_ALG_OID_GROUP_ID = 2,
		XCN_CRYPT_PUBKEY_ALG_OID_GROUP_ID = 3,
		XCN_CRYPT_SIGN_ALG_OID_GROUP_ID = 4,
		XCN_CRYPT_RDN_ATTR_OID_GROUP_ID = 5,
		XCN_CRYPT_EXT_OR_ATTR_OID_GROUP_ID = 6,
		XCN_CRYPT_ENHKEY_USAGE_OID_GROUP_ID = 7,
		XCN_CRYPT_POLICY_OID_GROUP_ID = 8,
		XCN_CRYPT_TEMPLATE_OID_GROUP_ID = 9,
		XCN_CRYPT_KDF_OID_GROUP_ID = 10,
		XCN_CRYPT_LAST_OID_GROUP_ID = 10,
		XCN_CRYPT_FIRST_ALG_OID_GROUP_ID = 1,
		XCN_CRYPT_LAST_ALG_OID_GROUP_ID = 4,
		/// <summary>
		/// A packed value keeps the group in the low 16 bits and flags above them: group 1 with
		/// PREFER_CNG gives 1073741825, and 1073741825 &amp; 65535 gives back 1.
		/// </summary>
		XCN_CRYPT_GROUP_ID_MASK = ushort.MaxValue,
		XCN_CRYPT_OID_PREFER_CNG_ALGID_FLAG = 1073741824,
		XCN_CRYPT_OID_DISABLE_SEARCH_DS_FLAG = int.MinValue,
		/// <summary>
		/// 268369920 is 0x0FFF0000, where a bit length shifted left by 16 sits: 256 &lt;&lt; 16 =
		/// 16777216, and (value &amp; mask) &gt;&gt; 16 recovers 256. KEY_LENGTH_MASK has the same
		/// value.
		/// </summary>
		XCN_CRYPT_OID_INFO_OID_GROUP_BIT_LEN_MASK = 268369920,
		XCN_CRYPT_OID_INFO_OID_GROUP_BIT_LEN_SHIFT = 16,
		XCN_CRYPT_KEY_LENGTH_MASK = 268369920
	}

	[TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.ObjectIdPublicKeyFlags")]
	public enum ObjectIdPublicKeyFlags
	{
		XCN_CRYPT_OID_INFO_PUBKEY_ANY = 0,
		XCN_CRYPT_OID_INFO_PUBKEY_SIGN_KEY_FLAG = int.MinValue,
		XCN_CRYPT_OID_INFO_PUBKEY_ENCRYPT_KEY_FLAG = 1073741824
	}

	[TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.PFXExportOptions")]
	public enum PFXExportOptions
	{
		PFXExportEEOnly = 0,
		PFXExportChainNoRoot = 1,
		PFXExportChainWithRoot = 2
	}

	[TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X500NameFlags")]
	public enum X500NameFlags
	{
		/// <summary>
		/// Values 1 to 4 choose the string format, and the flags from 65536 upward are OR'd onto
		/// one of them.
		/// </summary>
		XCN_CERT_NAME_STR_NONE = 0,
		XCN_CERT_SIMPLE_NAME_STR = 1,
		XCN_CERT_OID_NAME_STR = 2,
		XCN_CERT_X500_NAME_STR = 3,
		XCN_CERT_XML_NAME_STR = 4,
		XCN_CERT_NAME_STR_SEMICOLON_FLAG = 1073741824,
		XCN_CERT_NAME_STR_NO_PLUS_FLAG = 536870912,
		XCN_CERT_NAME_STR_NO_QUOTING_FLAG = 268435456,
		XCN_CERT_NAME_STR_CRLF_FLAG = 134217728,
		XCN_CERT_NAME_STR_COMMA_FLAG = 67108864,
		XCN_CERT_NAME_STR_REVERSE_FLAG = 33554432,
		XCN_CERT_NAME_STR_FORWARD_FLAG = 16777216,
		/// <summary>
		/// Equals SEMICOLON | CRLF | COMMA, since 1073741824 + 134217728 + 67108864 = 1275068416,
		/// so masking with it finds whichever separator flag is set.
		/// </summary>
		XCN_CERT_NAME_STR_AMBIGUOUS_SEPARATOR_FLAGS = 1275068416,
		XCN_CERT_NAME_STR_DISABLE_IE4_UTF8_FLAG = 65536,
		XCN_CERT_NAME_STR_ENABLE_T61_UNICODE_FLAG = 131072,
		XCN_CERT_NAME_STR_ENABLE_UTF8_UNICODE_FLAG = 262144,
		XCN_CERT_NAME_STR_FORCE_UTF8_DIR_STR_FLAG = 524288,
		XCN_CERT_NAME_STR_DISABLE_UTF8_DIR_STR_FLAG = 1048576,
		XCN_CERT_NAME_STR_ENABLE_PUNYCODE_FLAG = 2097152,
		XCN_CERT_NAME_STR_DS_ESCAPED = 8388608
	}

	[TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X509CertificateEnrollmentContext")]
	public enum X509CertificateEnrollmentContext
	{
		ContextNone = 0,
		ContextUser = 1,
		ContextMachine = 2,
		ContextAdministratorForceMachine = 3
	}

	[TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X509KeySpec")]
	public enum X509KeySpec
	{
		XCN_AT_NONE = 0,
		XCN_AT_KEYEXCHANGE = 1,
		XCN_AT_SIGNATURE = 2
	}

	[TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X509PrivateKeyUsageFlags")]
	public enum X509PrivateKeyUsageFlags
	{
		/// <summary>
		/// Single usages are powers of two, while ALL_USAGES is 16777215 (0xFFFFFF), with the low
		/// 24 bits set, so it includes 1, 2, 4 and 8.
		/// </summary>
		XCN_NCRYPT_ALLOW_USAGES_NONE = 0,
		XCN_NCRYPT_ALLOW_DECRYPT_FLAG = 1,
		XCN_NCRYPT_ALLOW_SIGNING_FLAG = 2,
		XCN_NCRYPT_ALLOW_KEY_AGREEMENT_FLAG = 4,
		XCN_NCRYPT_ALLOW_KEY_IMPORT_FLAG = 8,
		XCN_NCRYPT_ALLOW_ALL_USAGES = 16777215
	}
}
