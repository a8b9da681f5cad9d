#pragma warning disable 1591

namespace CERTENROLLLib
{
    /// <summary>
    /// Guid must equal the native interface ID, and TypeIdentifier lets the runtime treat this
    /// declaration as the same type as any other declaration with that Guid.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("728AB303-217D-11DA-B2A4-000E7BBB2B09")]
    [System.Runtime.InteropServices.TypeIdentifier]
    public interface IX500DistinguishedName
    {
        /// <summary>
        /// DispId identifies the member for late-bound dispatch. In a ComImport interface the
        /// declaration order maps to native method slots, so adding, removing or reordering members
        /// changes which native method runs. strName is passed as a BSTR, such as "CN=host", and
        /// NameFlags defaults to XCN_CERT_NAME_STR_NONE.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(1610743809)]
        void Encode([System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string strName, [System.Runtime.InteropServices.In] X500NameFlags NameFlags = X500NameFlags.XCN_CERT_NAME_STR_NONE);
    }

    /// <summary>
    /// Extends IX509CertificateRequestPkcs10 with issuer and validity members, so one object holds
    /// everything Encode needs to produce a certificate.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("728AB343-217D-11DA-B2A4-000E7BBB2B09")]
    [System.Runtime.InteropServices.TypeIdentifier]
    public interface IX509CertificateRequestCertificate : IX509CertificateRequestPkcs10
    {
        /// <summary>
        /// Encode takes no arguments and reads the properties set before it, so it must come after
        /// initialization and after every setter it depends on.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(1610743809)]
        void Encode();

        /// <summary>
        /// Object identifier of the hash algorithm used when signing, passed as a COM interface
        /// reference in both directions.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1610743828)]
        CObjectId HashAlgorithm
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1610743828)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1610743828)]
            [param: System.Runtime.InteropServices.In]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            set;
        }

        /// <summary>
        /// Context selects the store context the key belongs to, the private key object is passed
        /// by reference, and strTemplateName is a BSTR naming an enrollment template.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(1610809345)]
        void InitializeFromPrivateKey([System.Runtime.InteropServices.In] X509CertificateEnrollmentContext Context, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] IX509PrivateKey pPrivateKey, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string strTemplateName);

        /// <summary>
        /// Subject name as a distinguished-name object, typically one whose Encode was already
        /// called with the subject string.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1610809357)]
        CX500DistinguishedName Subject
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1610809357)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1610809357)]
            [param: System.Runtime.InteropServices.In]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            set;
        }

        /// <summary>
        /// Getter only: callers add extensions to the returned collection instead of assigning a
        /// new one.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1610809366)]
        CX509Extensions X509Extensions
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1610809366)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Issuer name; for a self-signed certificate callers commonly set the same name as
        /// Subject.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1610874881)]
        CX500DistinguishedName Issuer
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1610874881)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1610874881)]
            [param: System.Runtime.InteropServices.In]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            set;
        }

        /// <summary>
        /// Start of the validity window, marshaled as a COM date.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1610874883)]
        System.DateTime NotBefore
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1610874883)]
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1610874883)]
            [param: System.Runtime.InteropServices.In]
            set;
        }

        /// <summary>
        /// End of the validity window; it has to be later than NotBefore for the certificate to be
        /// valid at any moment.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1610874885)]
        System.DateTime NotAfter
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1610874885)]
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1610874885)]
            [param: System.Runtime.InteropServices.In]
            set;
        }
    }

    /// <summary>
    /// The scope Guid and full type name let this enum match the type-library enum, so each value
    /// must keep its native number.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.AlgorithmFlags")]
    public enum AlgorithmFlags
    {
        AlgorithmFlagsNone = 0,
        AlgorithmFlagsWrap = 1
    }

    /// <summary>
    /// Kinds of subject alternative name; for example XCN_CERT_ALT_NAME_DNS_NAME (3) marks a DNS
    /// host name entry.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.AlternativeNameType")]
    public enum AlternativeNameType
    {
        XCN_CERT_ALT_NAME_UNKNOWN = 0,
        XCN_CERT_ALT_NAME_OTHER_NAME = 1,
        XCN_CERT_ALT_NAME_RFC822_NAME = 2,
        XCN_CERT_ALT_NAME_DNS_NAME = 3,
        XCN_CERT_ALT_NAME_X400_ADDRESS = 4,
        XCN_CERT_ALT_NAME_DIRECTORY_NAME = 5,
        XCN_CERT_ALT_NAME_EDI_PARTY_NAME = 6,
        XCN_CERT_ALT_NAME_URL = 7,
        XCN_CERT_ALT_NAME_IP_ADDRESS = 8,
        XCN_CERT_ALT_NAME_REGISTERED_ID = 9,
        XCN_CERT_ALT_NAME_GUID = 10,
        XCN_CERT_ALT_NAME_USER_PRINCIPLE_NAME = 11
    }

    /// <summary>
    /// Values up to 13 choose a string format and fit inside XCN_CRYPT_STRING_ENCODEMASK (255). The
    /// larger values are single bits that are ORed with a format, e.g. BASE64 (1) | NOCRLF
    /// (1073741824) gives 1073741825.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.EncodingType")]
    public enum EncodingType
    {
        XCN_CRYPT_STRING_BASE64HEADER = 0,
        XCN_CRYPT_STRING_BASE64 = 1,
        XCN_CRYPT_STRING_BINARY = 2,
        XCN_CRYPT_STRING_BASE64REQUESTHEADER = 3,
        XCN_CRYPT_STRING_HEX = 4,
        XCN_CRYPT_STRING_HEXASCII = 5,
        XCN_CRYPT_STRING_BASE64_ANY = 6,
        XCN_CRYPT_STRING_ANY = 7,
        XCN_CRYPT_STRING_HEX_ANY = 8,
        XCN_CRYPT_STRING_BASE64X509CRLHEADER = 9,
        XCN_CRYPT_STRING_HEXADDR = 10,
        XCN_CRYPT_STRING_HEXASCIIADDR = 11,
        XCN_CRYPT_STRING_HEXRAW = 12,
        XCN_CRYPT_STRING_BASE64URI = 13,
        XCN_CRYPT_STRING_ENCODEMASK = 255,
        XCN_CRYPT_STRING_CHAIN = 256,
        XCN_CRYPT_STRING_TEXT = 512,
        XCN_CRYPT_STRING_PERCENTESCAPE = 134217728,
        XCN_CRYPT_STRING_HASHDATA = 268435456,
        XCN_CRYPT_STRING_STRICT = 536870912,
        XCN_CRYPT_STRING_NOCRLF = 1073741824,
        /// <summary>
        /// -2147483648 is just the top bit 0x80000000 written as a signed int.
        /// </summary>
        XCN_CRYPT_STRING_NOCR = -2147483648
    }
}

#pragma warning restore 1591
