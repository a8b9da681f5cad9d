/*
 * Keeps certificate entities for one parent zone: it builds key pairs and certificate requests
 * through the Windows CertEnroll COM objects, reads uploaded certificate files, and stores the
 * results through the DAL. Every read path goes DAL lookup, then the shared static _cache, then a
 * parent match (except the static Singleton), then an authorization check. A self-signed
 * certificate takes this order: CreateCertEnrollResponse, CreateRequest, InstallResponce into the
 * machine store, then RawData exports the PFX bytes and removes the store copy, and only then is
 * the entity committed. Import reads the upload, rejects a thumbprint already found, commits, and
 * can store the rest of the chain.
 */
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using Galdezo.WebServer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Galdezo.Server.BLL
{
	public class Certificates : EntitySet<Guid, Certificate>, IRestEntitySet
	{
		const bool CommitOnCreate = true;

		readonly Guid parent;

		private static readonly EntityCache<Guid, DAL.Certificate, Certificate>
			_cache = new EntityCache<Guid, DAL.Certificate, Certificate>(14400, 256);

		/// <summary>
		/// Builds a PKCS#10 request for a CA rather than a finished certificate: it sets no issuer
		/// and no validity dates, so daysValid takes no part in the result. The returned wrapper's
		/// CreateRequest gives the encoded request, and InstallResponce later installs what the CA
		/// sends back.
		/// </summary>
		internal static CertEnrollRequest CreateCertEnrollRequest(string subject, uint daysValid, int keySize, string algorithm = "RSA")
		{
			var crq = new CERTENROLLLib.CX509CertificateRequestPkcs10();

			// Only these four names pass, compared ordinally and so case-sensitively: "rsa" or
			// "ECDH_P256 " throws a bad-request error before any key is made.
			var algorithmName = (algorithm.Equals("RSA", StringComparison.Ordinal) ||
								 algorithm.Equals("ECDH_P256", StringComparison.Ordinal) ||
								 algorithm.Equals("ECDH_P384", StringComparison.Ordinal) ||
								 algorithm.Equals("ECDH_P521", StringComparison.Ordinal)) ? algorithm : throw new RestBadRequestException("/CertEnroll/Methods/UnsupportedAlgorithm");
			var hashAlgorithm = new CERTENROLLLib.CObjectId();
			hashAlgorithm.InitializeFromAlgorithmName(CERTENROLLLib.ObjectIdGroupId.XCN_CRYPT_ANY_GROUP_ID,
							CERTENROLLLib.ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
							CERTENROLLLib.AlgorithmFlags.AlgorithmFlagsNone, algorithmName);

			// Any other length throws, for example 3072. The same five lengths are required
			// whatever algorithm was chosen, including the ECDH names.
			switch (keySize)
			{
				case 512:
				case 1024:
				case 2048:
				case 4096:
				case 8192:
					break;
				default:
					throw new RestBadRequestException("/CertEnroll/Methods/UnsupportedKeySize");
			}

			var privateKey = new CERTENROLLLib.CX509PrivateKey();
			privateKey.Algorithm = hashAlgorithm;
			privateKey.Length = keySize;
			privateKey.ProviderName = "Microsoft Enhanced Cryptographic Provider v1.0";
			privateKey.KeySpec = CERTENROLLLib.X509KeySpec.XCN_AT_KEYEXCHANGE;
			privateKey.KeyUsage = CERTENROLLLib.X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_ALL_USAGES;
			// The key is made in the machine context and marked exportable, plaintext included,
			// because RawData later writes it into a PFX.
			privateKey.MachineContext = true;
			privateKey.ExportPolicy = CERTENROLLLib.X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_FLAG | CERTENROLLLib.X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG;
			privateKey.Create();
			crq.InitializeFromPrivateKey(CERTENROLLLib.X509CertificateEnrollmentContext.ContextMachine, privateKey, null);

			var subjectIdentifierType = new CERTENROLLLib.CObjectId();

			var sanAlternativeName = new CERTENROLLLib.CAlternativeName();
			var sanAlternativeNames = new CERTENROLLLib.CAlternativeNames();
			var sanSuchName = new CERTENROLLLib.CX509ExtensionAlternativeNames();
			var sanExtension = new CERTENROLLLib.CX509Extension();

			// The same subject text goes into both the DNS subject alternative name and the CN, so
			// a request for "host.example" carries that name in both places.
			sanAlternativeName.InitializeFromString(CERTENROLLLib.AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME, subject);
			sanAlternativeNames.Add(sanAlternativeName);
			sanSuchName.InitializeEncode(sanAlternativeNames);
			crq.X509Extensions.Add((CERTENROLLLib.CX509Extension)sanSuchName);

			var hashAlgorithmID = new CERTENROLLLib.CObjectId();
			// SHA256 is the hash that signs the request; it is set separately from the key
			// algorithm resolved above.
			hashAlgorithmID.InitializeFromAlgorithmName(CERTENROLLLib.ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
														CERTENROLLLib.ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
														CERTENROLLLib.AlgorithmFlags.AlgorithmFlagsNone, "SHA256");

			var cert = new CERTENROLLLib.CX500DistinguishedName();
			cert.Encode("CN=" + subject, CERTENROLLLib.X500NameFlags.XCN_CERT_NAME_STR_NONE);

			crq.Subject = cert;
			crq.HashAlgorithm = hashAlgorithmID;
			crq.Encode();

			var enrollment = new CERTENROLLLib.CX509Enrollment();
			enrollment.InitializeFromRequest(crq);
			enrollment.CertificateFriendlyName = subject;
			enrollment.CertificateDescription = "Galdezo MDM";
			return new CertEnrollRequest(enrollment);
		}

		/// <summary>
		/// Builds a self-signed certificate instead of a request, and takes the same algorithm and
		/// key-size checks and key settings as CreateCertEnrollRequest. It adds key usage for
		/// digital signature and key encipherment and extended usage for server and client
		/// authentication.
		/// </summary>
		internal static CertEnrollRequest CreateCertEnrollResponse(string subject, uint daysValid, int keySize, string algorithm = "RSA")
		{
			var crq = new CERTENROLLLib.CX509CertificateRequestCertificate();

			// ECDH_P256, ECDH_P384, and ECDH_P521
			var algorithmName = (algorithm.Equals("RSA", StringComparison.Ordinal) ||
				 algorithm.Equals("ECDH_P256", StringComparison.Ordinal) ||
				 algorithm.Equals("ECDH_P384", StringComparison.Ordinal) ||
				 algorithm.Equals("ECDH_P521", StringComparison.Ordinal)) ? algorithm : throw new RestBadRequestException("/CertEnroll/Methods/UnsupportedAlgorithm");
			var hashAlgorithm = new CERTENROLLLib.CObjectId();
			hashAlgorithm.InitializeFromAlgorithmName(CERTENROLLLib.ObjectIdGroupId.XCN_CRYPT_ANY_GROUP_ID,
							CERTENROLLLib.ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
							CERTENROLLLib.AlgorithmFlags.AlgorithmFlagsNone, algorithmName);

			switch (keySize)
			{
				case 512:
				case 1024:
				case 2048:
				case 4096:
				case 8192:
					break;
				default:
					throw new RestBadRequestException("/CertEnroll/Methods/UnsupportedKeySize");
			}

			var privateKey = new CERTENROLLLib.CX509PrivateKey();
			privateKey.Algorithm = hashAlgorithm;
			privateKey.Length = keySize;
			privateKey.ProviderName = "Microsoft Enhanced Cryptographic Provider v1.0";
			privateKey.KeySpec = CERTENROLLLib.X509KeySpec.XCN_AT_KEYEXCHANGE;
			privateKey.KeyUsage = CERTENROLLLib.X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_ALL_USAGES;
			privateKey.MachineContext = true;
			privateKey.ExportPolicy = CERTENROLLLib.X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_FLAG | CERTENROLLLib.X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG;
			privateKey.Create();
			crq.InitializeFromPrivateKey(CERTENROLLLib.X509CertificateEnrollmentContext.ContextMachine, privateKey, null);

			var keyUsage = new CERTENROLLLib.CX509ExtensionKeyUsage();
			// These key-usage bits are combined with the enhanced usage list below, and all three
			// extensions are added to the request before the subject name.
			keyUsage.InitializeEncode(CERTENROLLLib.X509KeyUsageFlags.XCN_CERT_DIGITAL_SIGNATURE_KEY_USAGE |
										CERTENROLLLib.X509KeyUsageFlags.XCN_CERT_KEY_ENCIPHERMENT_KEY_USAGE
							);

			var objectIds = new CERTENROLLLib.CObjectIds();
			var serverAuthObj = new CERTENROLLLib.CObjectId();
			serverAuthObj.InitializeFromValue("1.3.6.1.5.5.7.3.1"); // Server Authentication
			objectIds.Add(serverAuthObj);
			var clientAuthObj = new CERTENROLLLib.CObjectId();
			clientAuthObj.InitializeFromValue("1.3.6.1.5.5.7.3.2");  // Client Authentication
			objectIds.Add(clientAuthObj);

			var enhancedKeyUsage = new CERTENROLLLib.CX509ExtensionEnhancedKeyUsage();
			enhancedKeyUsage.InitializeEncode(objectIds);

			crq.X509Extensions.Add((CERTENROLLLib.CX509Extension)keyUsage);
			crq.X509Extensions.Add((CERTENROLLLib.CX509Extension)enhancedKeyUsage);

			var subjectIdentifierType = new CERTENROLLLib.CObjectId();

			var sanAlternativeName = new CERTENROLLLib.CAlternativeName();
			var sanAlternativeNames = new CERTENROLLLib.CAlternativeNames();
			var sanSuchName = new CERTENROLLLib.CX509ExtensionAlternativeNames();
			var sanExtension = new CERTENROLLLib.CX509Extension();

			sanAlternativeName.InitializeFromString(CERTENROLLLib.AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME, subject);
			sanAlternativeNames.Add(sanAlternativeName);
			sanSuchName.InitializeEncode(sanAlternativeNames);
			crq.X509Extensions.Add((CERTENROLLLib.CX509Extension)sanSuchName);

			var hashAlgorithmID = new CERTENROLLLib.CObjectId();
			hashAlgorithmID.InitializeFromAlgorithmName(CERTENROLLLib.ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
														CERTENROLLLib.ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
														CERTENROLLLib.AlgorithmFlags.AlgorithmFlagsNone, "SHA256");

			var cert = new CERTENROLLLib.CX500DistinguishedName();
			cert.Encode("CN=" + subject, CERTENROLLLib.X500NameFlags.XCN_CERT_NAME_STR_NONE);

			crq.Subject = cert;
			// Making the issuer equal to the subject is what makes the encoded result self-signed
			// rather than a request for a CA.
			crq.Issuer = cert;
			// UtcNow is read twice, so NotAfter is daysValid days after a moment slightly later
			// than NotBefore; daysValid 365 gives about one year, and 0 gives a certificate that
			// expires almost at once.
			crq.NotBefore = DateTime.UtcNow;
			crq.NotAfter = DateTime.UtcNow.AddDays(daysValid);
			crq.HashAlgorithm = hashAlgorithmID;
			crq.Encode();

			var certEnroll = new CERTENROLLLib.CX509Enrollment();
			certEnroll.InitializeFromRequest(crq);
			certEnroll.CertificateFriendlyName = subject;
			certEnroll.CertificateDescription = "Galdezo MDM";

			return new CertEnrollRequest(certEnroll);
		}

		[JsonObject(MemberSerialization = MemberSerialization.OptOut)]
		private class ImportOptions
		{
			public string password;
			public string description;
			public Certificate certificate;
		}

		/// <summary>
		/// Wraps one enrollment object, whose calls must come in order: CreateRequest, then
		/// InstallResponce, then RawData, which can only export a certificate that has been
		/// installed.
		/// </summary>
		internal class CertEnrollRequest
		{
			private readonly CERTENROLLLib.CX509Enrollment certEnroll;

			internal CertEnrollRequest(CERTENROLLLib.CX509Enrollment certEnroll)
			{
				this.certEnroll = certEnroll;
			}

			/// <summary>
			/// NOCRLF keeps the encoded output on one line; InstallResponce defaults to the same
			/// base encoding, so CreateSelfSigned can pass this string straight back.
			/// </summary>
			internal string CreateRequest(CERTENROLLLib.EncodingType encoding = CERTENROLLLib.EncodingType.XCN_CRYPT_STRING_BASE64URI | CERTENROLLLib.EncodingType.XCN_CRYPT_STRING_NOCRLF)
			{
				return certEnroll.CreateRequest(encoding);
			}

			internal void InstallResponce(string responce, CERTENROLLLib.EncodingType encoding = CERTENROLLLib.EncodingType.XCN_CRYPT_STRING_BASE64URI)
			{
				// Untrusted certificates and roots are allowed because a self-signed certificate
				// has no trusted root in the store; the PFX password argument is empty.
				this.certEnroll.InstallResponse(CERTENROLLLib.InstallResponseRestrictionFlags.AllowUntrustedCertificate | CERTENROLLLib.InstallResponseRestrictionFlags.AllowUntrustedRoot, responce, encoding, "");
			}

			internal byte[] RawData()
			{
				// The PFX holds the whole chain with root and has an empty password; after base64
				// decoding, the variable holds raw PFX bytes, not base64 text.
				var base64Blob = Convert.FromBase64String(this.certEnroll.CreatePFX("", CERTENROLLLib.PFXExportOptions.PFXExportChainWithRoot, CERTENROLLLib.EncodingType.XCN_CRYPT_STRING_BASE64));

				// The PFX is loaded here only so the matching entry can be found in the
				// LocalMachine personal store.
				var cert = new X509Certificate2(base64Blob, "", X509KeyStorageFlags.Exportable);
				try
				{
					var Cert_store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
					Cert_store.Open(OpenFlags.ReadWrite);
					try
					{
						// Removes the installed copy so the certificate lives only in the returned
						// bytes; any failure opening or changing the store is ignored and the
						// bytes are still returned.
						Cert_store.Remove(cert);
					}
					finally
					{
						Cert_store.Close();
					}
				}
				catch
				{
					; //ignored
				}
				return base64Blob;
			}
		}

		internal static Certificates Singleton(Guid parent)
		{
			// Returns the instance kept by Singleton for this parent id, and the factory makes one
			// with the private constructor when none exists yet.
			return Galdezo.Common.Singleton<Guid, Certificates>.Instance(parent, id => new Certificates(id));
		}

		private Certificates(Guid parent) : base()
		{
			this.parent = parent;
		}

		/// <summary>
		/// Loads the parent zone with the elevated form of the current context; when there is no
		/// current context, null is passed.
		/// </summary>
		protected override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, parent, CacheBehavior.Default, CacheAccess.Read);

		public override void Add(EnvironmentContext context, Certificate entity)
		{
			// An empty parent is filled with this set's parent. Any entity that already has a
			// non-empty parent is rejected, even if it equals this set's parent.
			if (entity.parent.Equals(Guid.Empty))
			{
				entity.parent = parent;
			}
			else if (!entity.parent.Equals(Guid.Empty))
			{
				throw new ArgumentException("Cannot change parent.", "cert.parent");
			}
			entity.Commit(context);
		}

		internal static Certificate Singleton(
					EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
		{
			// Unlike Get, this static lookup does no parent check, so it returns a certificate
			// from any zone as long as the caller may read it.
			var cert = DAL.Certificates.Get(id, behavior, access);
			var e = _cache.Get(cert);
			return e == null ? null : e.Authorized(context, "Read") ? e : throw new RestAccessDeniedException();
		}

		public override Certificate Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read)
		{
			var cert = DAL.Certificates.Get(id, behavior, access);
			var e = _cache.Get(cert);

			// A certificate that is missing or belongs to another parent gives null; one in this
			// parent that the caller may not read throws access denied.
			return e?.parent.Equals(parent) == true ? e.Authorized(context, "Read") == true ? e : throw new RestAccessDeniedException() : null;
		}

		public IEnumerable<Certificate> GetByThumbprint(EnvironmentContext context, string thumbprint, CacheBehavior behavior, CacheAccess access = CacheAccess.Read)
		{
			// Runs lazily on enumeration; entries from other parents or ones the caller may not
			// read are skipped silently, not thrown on as in Get.
			foreach (var c in DAL.Certificates.GetByThumbprint(thumbprint, behavior, access))
			{
				var e = _cache.Get(c);
				if (e != null && e.parent.Equals(parent) && e.Authorized(context, "Read"))
					yield return e;
			}
		}

        public IEnumerable<Certificate> GetBySubject(EnvironmentContext context, string subject, CacheBehavior behavior, CacheAccess access = CacheAccess.Read)
        {
            foreach (var c in DAL.Certificates.GetBySubject(subject, behavior, access))
            {
                var e = _cache.Get(c);
                if (e != null && e.parent.Equals(parent) && e.Authorized(context, "Read"))
                    yield return e;
            }
        }

        public override IEnumerable<Certificate> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.ReadWrite)
		{
			// The DAL list is limited to this parent, then mapped through the cache, and the base
			// class keeps only entries passing the "List" check.
			foreach (var c in Authorized(context, "List", _cache.List(DAL.Certificates.List(parent, behavior, access))))
				yield return c;
		}
		
		[RestOperation(Type = RestOperationKind.Function)]
		public Certificate Import(MultipartDecoder stream, string description = null, string password = null, bool includeChain = false) => Import(stream, description, password, includeChain, null);

		/// <summary>
		/// When certificate is non-null, its content is replaced instead of creating a new entity
		/// under this parent.
		/// </summary>
		public Certificate Import(MultipartDecoder stream, string description, string password, bool importChain, Certificate certificate)
		{
			var data = new byte[0];
			using (var ms = new global::System.IO.MemoryStream())
			{
				// The whole multipart body is buffered in memory, because the same bytes are read
				// again for chain import.
				stream.CopyTo(ms);
				data = ms.ToArray();
			}

			var tmpcert = certificate ?? new Certificate(new DAL.Certificate { Parent = this.parent });

			X509Certificate2 kk;
			// With a password the upload is re-exported as PFX before storing; without one, the
			// uploaded bytes are stored unchanged after an empty-password load succeeds.
			if (!String.IsNullOrEmpty(password))
			{
				try
				{
					kk = new X509Certificate2(data, password, X509KeyStorageFlags.MachineKeySet|X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);                    
				}
				catch (global::System.Security.Cryptography.CryptographicException ex)
				{
					if (ex.Message.StartsWith("ASN1 bad tag value", StringComparison.OrdinalIgnoreCase))  // as this only work for .p12 from windows we force .p12 on uploaded cert
						throw new RestException(HttpStatusCode.BadRequest, "/Methods/CertificateAsnBadTag", "No valid passwort");
					else
						throw new RestException(HttpStatusCode.BadRequest, "/Methods/CertificateLookup", "Could not read certificate", new Dictionary<string, object> { { "reason", ex.Message } });
				}
				catch (Exception ex)
				{
					throw new RestBadRequestException("/Methods/NotAvalidPfxCert",ex.Message);
				}

				// Export is called with no password, so the stored PFX is not protected by the
				// upload password.
				tmpcert.RawData = kk.Export(X509ContentType.Pfx);
			}
			else
			{
				try
				{
					kk = new X509Certificate2(data, "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
				}
				catch (global::System.Security.Cryptography.CryptographicException ex)
				{
					if (ex.Message.StartsWith("ASN1 bad tag value", StringComparison.OrdinalIgnoreCase))  // as this only work for .p12 from windows we force .p12 on uploaded cert
						throw new RestException(HttpStatusCode.BadRequest, "/Methods/CertificateAsnBadTag", "No valid passwort");
					else
						throw new RestException(HttpStatusCode.BadRequest, "/Methods/CertificateLookup", "Could not read certificate", new Dictionary<string, object> { { "reason", ex.Message } });
				}
				catch (Exception ex)
				{
					throw new RestBadRequestException("/Methods/NotAvalidPfxCert", ex.Message);
				}

				tmpcert.RawData = data;
			}

			// The duplicate check runs for a new import, or when replacing with a different
			// thumbprint; re-uploading the same certificate over itself skips it. It runs before
			// Commit, so a duplicate stores nothing.
			if (certificate == null || !certificate.Thumbprint.Equals(kk.Thumbprint))
			{
				// This searches the current context's zone with fresh data, and the result only
				// includes certificates that context may read.
				var existing = EnvironmentContext.Current.Zone.Certificates.GetByThumbprint(EnvironmentContext.Current, kk.Thumbprint, CacheBehavior.Fresh, CacheAccess.Read).FirstOrDefault();
				if(existing != null)
					throw new RestBadRequestException("/Methods/CertExisting");
            }

			if (!String.IsNullOrEmpty(description))
			{
				tmpcert.Description = description;
			}

			// The main certificate is committed before the chain is read, so it stays stored even
			// if chain import fails; such failures here are swallowed without logging.
			tmpcert.Commit();

			if (importChain)
			{
				try
				{
					X509Certificate2Collection collection = new X509Certificate2Collection();
					collection.Import(data, password ?? "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
					foreach (var remaining in collection)
					{
						// Skips the leaf itself and any certificate this parent already has, so
						// repeating an import does not duplicate chain members.
						if (!remaining.Thumbprint.Equals(kk.Thumbprint) && GetByThumbprint(EnvironmentContext.Current, remaining.Thumbprint, CacheBehavior.Fresh, CacheAccess.Read).FirstOrDefault() == null)
						{
							var dalcert = new Certificate(new DAL.Certificate { Parent = parent, Description = "Chain Certificate: " + tmpcert.SubjectName });
							// Chain members are stored as their DER certificate only, without a
							// private key.
							dalcert.RawData = remaining.Export(X509ContentType.Cert);
							dalcert.Commit();
						}
					}
				} 
				catch(Exception)
				{
				}
			}

			return tmpcert;
		}

		[RestOperation(Type = RestOperationKind.Function)]
		public Certificate CreateSelfSigned(string commonName, string description = "", uint daysValid = 365, int keySize = 2048, string algorithm = "RSA")
		{
			// Always creates a new entity, since no existing certificate is passed, and uses the
			// current context.
			return CreateSelfSigned(EnvironmentContext.Current, commonName, description, daysValid, keySize, null, algorithm);
		}

		internal Certificate CreateSelfSigned(EnvironmentContext context, string commonName, string description, uint daysValid, int keySize, Certificate certificate, string algorithm = "RSA")
		{
			// Builds, encodes and installs the certificate in the machine store before RawData can
			// export it, following the order CertEnrollRequest requires.
			var ccr = Certificates.CreateCertEnrollResponse(commonName, daysValid, keySize, algorithm);
			var rawData = ccr.CreateRequest();
			ccr.InstallResponce(rawData);

			// Chain import is turned off here, because a self-signed PFX holds only its own
			// certificate.
			return CreateSelfSigned(context, ccr, description, false, certificate);
		}

		internal Certificate CreateSelfSigned(EnvironmentContext context, Certificates.CertEnrollRequest ccr, string description, bool importChain = false, Certificate certificate = null)
		{
			var dalcert = certificate ?? new Certificate(new DAL.Certificate { Parent = this.parent });

			if (!String.IsNullOrEmpty(description))
				dalcert.Description = description;

			// RawData also removes the installed store copy, so this call must come after
			// InstallResponce and before anything else reads the store.
			var rawData = ccr.RawData();
			
			dalcert.RawData = rawData;
			dalcert.Commit(context);

			// Unlike Import, this path does no duplicate-thumbprint check before committing.
			if (importChain)
			{
				try
				{
					X509Certificate2Collection collection = new X509Certificate2Collection();
					collection.Import(rawData, "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
					foreach (var remaining in collection)
					{
						if (!remaining.Thumbprint.Equals(dalcert.Thumbprint) && GetByThumbprint(EnvironmentContext.Current, remaining.Thumbprint, CacheBehavior.Fresh, CacheAccess.Read).FirstOrDefault() == null)
						{
							var dalcert2 = new Certificate(new DAL.Certificate { Parent = parent, Description = "Chain Certificate: " + dalcert.SubjectName });
							dalcert2.RawData = remaining.Export(X509ContentType.Cert);
							dalcert2.Commit(context);
						}
					}
				}
				catch (Exception ex)
				{
					// Here chain errors are logged, whereas Import ignores them; the main
					// certificate has already been committed either way.
					Logger.LogManager.Write(Logger.LogLevel.Error, "Cannot import additional certificates in chain", ex);
				}
		}

			return dalcert;
		}

	}
}
