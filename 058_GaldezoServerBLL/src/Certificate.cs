namespace Galdezo.Server.BLL
{
	using global::System;
	using global::System.Collections.Generic;
	using global::System.IO;
	using global::System.Linq;
	using global::System.Security.Cryptography;
	using global::System.Security.Cryptography.X509Certificates;
	using global::System.Text;
	using global::System.Text.RegularExpressions;
	using Galdezo.AzureStorage;
	using Galdezo.Cache;
	using Galdezo.Rest;
	using Galdezo.WebServer;

	/// <summary>
	/// Represents an X.509 certificate entity.
	/// </summary>
	public class Certificate : Entity<Guid, DAL.Certificate>, IEntity, IRestEntity, IEntityName, IEntityTags
	{
		/// <summary>
		/// Construct a BLL object for an existing Certificate stored in the database.
		/// </summary>
		/// <param name="entity">Corresponding Database Entity</param>
		internal Certificate(DAL.Certificate entity) : base(entity) => Initialize();

		/// <summary>
		/// Construct a BLL object for a new Certificate to be stored in the database.
		/// </summary>
		public Certificate() : base(new DAL.Certificate()) { }

		/// <summary>
		/// Attaches to a DAL certificate after it was loaded.
		/// </summary>
		protected virtual void Initialize()
		{
		}

		/// <summary>
		/// Flushes potential changes from the business layer to the data layer.
		/// </summary>
		protected virtual void Flush()
		{
			if (pem != null)
			{
				data.RawData = Encoding.UTF8.GetBytes(Encryption.Encrypt(
				    data.Parent, pem, id: ID));
			}
		}

		/// <summary>
		/// <see cref="Entity{TKey, TDal}.InternalDelete" />.
		/// </summary>
		/// <param name="context">Environment context</param>
		protected sealed override void InternalDelete(EnvironmentContext context)
		{
			if (!Authorized(context, "Delete"))
			{
				throw new RestAccessDeniedException();
			}

			if (EntityAttributes.HasLinks(this, CacheBehavior.Bypass))
			{
				throw new RestResourceReferencedException(SubjectName);
			}

			try
			{
				DAL.Certificates.Remove(ID);
			}
			catch (Galdezo.DAL.DalException e)
			{
				switch (e)
				{
					case Galdezo.DAL.DalReferencedException _:
						throw new RestResourceReferencedException(SubjectName);

					default:
						throw;
				}
			}
		}

		/// <summary>
		/// <see cref="Entity{TKey, TDal}.InternalCommit" />.
		/// </summary>
		/// <param name="context">Environment context</param>
		/// <param name="state">State of data record to commit</param>
		protected internal sealed override void
		    InternalCommit(EnvironmentContext context,
		        Galdezo.DAL.DataObjectState state)
		{
			if (!Authorized(
			    context, state == Galdezo.DAL.DataObjectState.New ? "Create" : "Modify"))
			{
				throw new RestAccessDeniedException();
			}

			Flush();

			try
			{
				//
				// Some certificate meta-data.
				//

				if (data.KeySize == 0)
				{
					data.KeySize = X509?.PublicKey?.Key?.KeySize ?? 0;
				}

				var tags = GetAutoTags();
				var autoTags = new List<Tag>();

				foreach (var tag in Database.System.Tags.List(EnvironmentContext.Current.Elevated))
				{
					if (tag.Managed && tag.Type == TagType.Management && tags.Contains(tag.Name))
					{
						autoTags.Add(tag);
					}
				}

				if (state == Galdezo.DAL.DataObjectState.New)
				{
					DAL.Certificates.Add(data);
					Initialize();
				}
				else
				{
					var changes = data.Changed();

					DAL.Certificates.Modify(data);

					var removeTags = new List<Tag>();

					foreach (var tag in this.Tags.List(EnvironmentContext.Current.Elevated))
					{
						if (tag.Managed && tag.Type == TagType.Management)
						{
							var keep = false;

							foreach (var newTag in autoTags)
							{
								if (tag.ID == newTag.ID)
								{
									keep = true;
									autoTags.Remove(newTag);
									break;
								}
							}

							if (!keep)
							{
								removeTags.Add(tag);
							}
						}
					}

					foreach (var tag in removeTags)
					{
						Tags.ManagedRemove(EnvironmentContext.System, tag);
					}

					//
					// If sensitive data within certificate was changed, servers need to be updated.
					//

					if (changes.Contains(nameof(DAL.Certificate.RawData)))
					{
						foreach (var link in GetDependents())
						{
							if (link.Entity?.Type == EntityType.Zone)
							{
								Database.System.Servers.ApplySoftwarePackages(EnvironmentContext.System);
								break;
							}
						}
					}
				}

				foreach (var tag in autoTags)
				{
					Tags.ManagedAdd(EnvironmentContext.System, tag);
				}
			}
			catch (Galdezo.DAL.DalException e)
			{
				switch (e)
				{
					case Galdezo.DAL.DalDuplicateException _:
						throw new RestDuplicateResourceException("Thumbprint");

					default:
						throw;
				}
			}
		}

		private static readonly Regex safeFilename = new Regex(
		    @"[\\/:*?""<>|]", RegexOptions.Compiled | RegexOptions.Singleline);

		/// <summary>
		/// <see cref="IEntityTags.Tags" />.
		/// </summary>
		[RestProperty]
		public EntityTags Tags => EntityTags.Instance(ID, tags);

		/// <summary>
		/// <see cref="IEntityTags.GetAutoTags" />.
		/// </summary>
		public List<string> GetAutoTags()
		{
			var tags = new List<string>();
			var cert = X509;

			if (Subject.Equals(Issuer))
			{
				tags.Add("Self-Signed");
			}

			var hasCodeSignEku = false;
			var hasServAuthEku = false;
			var hasDigSigKu = false;
			var hasKeyEncKu = false;
			var kuCritical = false;
			var ekuCritical = false;
			var isCA = false;

			foreach (var ext in cert.Extensions)
			{
				switch (ext.Oid.Value)
				{
					case "2.5.29.15":
						{
							if (ext is X509KeyUsageExtension d)
							{
								kuCritical = d.Critical;

								var flags = d.KeyUsages;

								if (flags.HasFlag(X509KeyUsageFlags.DigitalSignature))
								{
									hasDigSigKu = true;
								}

								if (flags.HasFlag(X509KeyUsageFlags.KeyEncipherment))
								{
									hasKeyEncKu = true;
								}
							}
							break;
						}

					case "2.5.29.37":
						{
							if (ext is X509EnhancedKeyUsageExtension e)
							{
								ekuCritical = e.Critical;

								foreach (var oid in e.EnhancedKeyUsages)
								{
									if (oid.Value.Equals("1.3.6.1.5.5.7.3.3"))
									{
										hasCodeSignEku = true;
									}
									else if (oid.Value.Equals("1.3.6.1.5.5.7.3.1"))
									{
										hasServAuthEku = true;
									}
								}
							}
							break;
						}

					case "2.5.29.19":
						{
							if (ext is X509BasicConstraintsExtension bce)
							{
								isCA = bce.CertificateAuthority;
							}
							break;
						}
				}
			}

			if ((hasKeyEncKu || hasCodeSignEku) && (!kuCritical || hasKeyEncKu) && (!ekuCritical || hasCodeSignEku))
			{
				tags.Add("Code Signing");
			}

			if ((hasDigSigKu || hasServAuthEku) && (!kuCritical || hasDigSigKu) && (!ekuCritical || hasServAuthEku))
			{
				tags.Add("TLS");
			}

			if (isCA)
			{
				tags.Add("CA");
			}

			return tags;
		}

		/// <summary>
		/// Recursively looks up the certificate authority parents and adds them to the given store.
		/// </summary>
		/// <param name="zone">Zone to search in</param>
		/// <param name="subject">Name of subject to find</param>
		/// <param name="store">Store to add found authorities to</param>
		private static void BuildAuthorityList(Zone zone, string subject, X509Certificate2Collection store)
		{
			foreach (var candidate in zone.Certificates.GetBySubject(EnvironmentContext.Current, subject, CacheBehavior.Default))
			{
				var x = candidate.X509;

				if (!store.Contains(x))
				{
					store.Add(x);

					if (x.Subject.Equals(x.Issuer))
					{
						continue;
					}

					BuildAuthorityList(zone, x.Issuer, store);
				}
			}
		}

		/// <summary>
		/// Performs the operation "chain".
		/// </summary>
		[RestOperation(Type = RestOperationKind.Action)]
		public List<Certificate> GetChain()
		{
			var chain = new List<Certificate>();

			var tester = new X509Chain(true);

			var zone = Parent as Zone;

			BuildAuthorityList(zone, Issuer, tester.ChainPolicy.ExtraStore);

			if (!tester.Build(X509))
			{
				return chain;
			}

			foreach (var link in tester.ChainElements)
			{
				var x = link.Certificate;

				if (x == null)
				{
					return chain;
				}

				//
				// We already handled this one, no need to provide a reference to ourself.
				//

				if (x.Thumbprint.Equals(Thumbprint))
				{
					continue;
				}

				//
				// If this link is not included in the extended store, then it was retrieved from the
				// system (within a SYSTEM elevated context) and was not stored in our database.
				// No point in continueing, as authorities from the system will never recurr.
				//

				if (!tester.ChainPolicy.ExtraStore.Contains(x))
				{
					return chain;
				}

				chain.Add(
				    zone.Certificates.GetByThumbprint(
				            EnvironmentContext.Current, x.Thumbprint, CacheBehavior.Valid)
				        .First());
			}

			return chain;
		}

		/// <summary>
		/// <see cref="IEntityName.Name" />.
		/// </summary>
		[RestProperty(Required = false, Nullable = false, Searchable = true)]
		public string Name => SubjectName;

		/// <summary>
		/// Issuer LDAP distinguished name.
		/// </summary>
		[RestProperty(Required = false, Nullable = false, Searchable = true)]
		public string Issuer => data.Issuer;

		/// <summary>
		/// Issuer friendly name.
		/// </summary>
		[RestProperty(Required = false, Nullable = false)]
		public string IssuerName => data.IssuerName;

		/// <summary>
		/// Validity notbefore date.
		/// </summary>
		[RestProperty(Required = false, Nullable = false)]
		public DateTime NotBefore => data.NotBefore;

		/// <summary>
		/// Validity notafter date.
		/// </summary>
		[RestProperty(Required = false, Nullable = false)]
		public DateTime NotAfter => data.NotAfter;

		/// <summary>
		/// Size of key.
		/// </summary>
		[RestProperty(Required = false, Nullable = false)]
		public int KeySize => data.KeySize;

		/// <summary>
		/// X509 serial number.
		/// </summary>
		[RestProperty(Required = false, Nullable = false, Searchable = true)]
		public string SerialNumber => data.SerialNumber;

		/// <summary>
		/// Subject LDAP distinguished name.
		/// </summary>
		[RestProperty(Required = false, Nullable = false, Searchable = true)]
		public string Subject => data.Subject;

		/// <summary>
		/// Subject friendly name.
		/// </summary>
		[RestProperty(Required = false, Nullable = false)]
		public string SubjectName => data.SubjectName;

		/// <summary>
		/// Certificate signature.
		/// </summary>
		[RestProperty(Required = false, Nullable = false)]
		public string Thumbprint => data.Thumbprint;

		/// <summary>
		/// Extension within certificate.
		/// </summary>
		[RestResource]
		public class Extension
		{
			/// <summary>
			/// <see cref="X509Extension.Critical" />.
			/// </summary>
			[RestProperty]
			public bool Critical { get; internal set; }

			/// <summary>
			/// <see cref="X509Extension.Oid.FriendlyName" />.
			/// </summary>
			[RestProperty]
			public string Name { get; internal set; }

			/// <summary>
			/// <see cref="X509Extension.Oid.Value" />.
			/// </summary>
			[RestProperty]
			public string Oid { get; internal set; }

			/// <summary>
			/// <see cref="X509Extension.Format" />.
			/// </summary>
			[RestProperty]
			public string Details { get; internal set; }
		}

		/// <summary>
		/// Get list of X509 extensions.
		/// </summary>
		[RestOperation(Type = RestOperationKind.Action)]
		public IEnumerable<Extension> GetExtensions()
		{
			var list = new List<Extension>();

			foreach (var e in X509.Extensions)
			{
				if (!string.IsNullOrEmpty(e.Oid.FriendlyName))
				{
					list.Add(new Extension
					{
						Name = e.Oid.FriendlyName,
						Oid = e.Oid.Value,
						Critical = e.Critical,
						Details = e.Format(true).Trim()
					});
				}
			}

			return list;
		}

		internal int ParseNameValueItem(string s, out string n, out string v, int index = 0)
		{
			var enc = -1;

			//
			// No "=" was found, or "=" is the first character.
			//

			if (s.Length <= index || (enc = s.IndexOf('=', index)) <= index)
			{
				n = null;
				v = null;
				return -1;
			}

			n = s.Substring(index, enc - index).Trim();

			var start = enc + 1;
			var sb = new StringBuilder(s.Length - start);

			for (; start < s.Length; start++)
			{
				if (s[start] == '\\')
				{
					if (start + 1 == s.Length)
					{
						break;
					}

					start++;
				}
				else if (s[start] == ',')
				{
					break;
				}

				sb.Append(s[start]);
			}

			v = sb.ToString().Trim();

			return start + 1;
		}

		internal string LookupRDN(string s)
		{
			for (var scan = 0;;)
			{
				int start = scan;

				if ((scan = ParseNameValueItem(s, out var attr, out var value, start)) == -1)
				{
					break;
				}

				if (attr.Equals(LDAP.CommonName, StringComparison.OrdinalIgnoreCase))
				{
					return value;
				}
			}

			return null;
		}

		private byte[] pem;

		/// <summary>
		/// Contains the DER representation of the certificate.
		/// </summary>
		private byte[] Pem
		{
			get
			{
				var bytes = this.pem;

				if (bytes == null && data.RawData.Length != 0)
				{
					this.pem = Encryption.DecryptBytes(data.Parent, Encoding.ASCII.GetString(data.RawData), id: ID);
				}

				return this.pem;
			}

			set => this.pem = value;
		}

		/// <summary>
		/// Raw (PEM downcoded) representation of X509 certificate.
		/// </summary>
		public byte[] RawData
		{
			set
			{
				if (value == null || value.Length == 0)
				{
					throw new RestBadRequestException("Bad request did not include certificate blob.");
				}

				try
				{
					x509 = new X509Certificate2(
					    value, (string)null, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable |
					    X509KeyStorageFlags.PersistKeySet);
				}
				catch (Exception e)
				{
					x509 = null;

					throw new RestBadRequestException("Bad request unrecognized certificate format. " + e.Message);
				}

				Pem = value;

				data.HasPrivateKey = x509.HasPrivateKey;
				data.Issuer = x509.Issuer;
				data.IssuerName = LookupRDN(x509.Issuer) ?? x509.Issuer;
				data.NotAfter = x509.NotAfter.ToUniversalTime();
				data.NotBefore = x509.NotBefore.ToUniversalTime();
				data.SerialNumber = x509.SerialNumber;
				data.Subject = x509.Subject;
				data.SubjectName = LookupRDN(x509.Subject) ?? x509.Subject;
				data.Thumbprint = x509.Thumbprint;
				data.KeySize = x509.PublicKey.Key.KeySize;
			}
		}

		/// <summary>
		/// Certificate message.
		/// </summary>
		[RestProperty(Searchable = true)]
		public string Description
		{
			get => data.Description;

			set => data.Description = value;
		}

		/// <summary>
		/// Gets a value indicating whether the certificate has a private key stored with it.
		/// </summary>
		[RestProperty(Required = false, Nullable = false, Access = RestPropertyAccessFlags.Read)]
		public bool HasPrivateKey => data.HasPrivateKey;

		private X509Certificate2 x509;

		/// <summary>
		/// Contains the X.509 representation of the certificate.
		/// </summary>
		public X509Certificate2 X509
		{
			get
			{
				var x = x509;

				if (x == null && data.RawData.Length != 0)
				{
					try
					{
						x509 = new X509Certificate2(
						    Pem, (string)null, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable |
						    X509KeyStorageFlags.PersistKeySet);
					}
					catch (Exception e)
					{
						throw new RestBadRequestException("Disk-based certificate cannot be loaded. " + e.Message);
					}
				}

				return x509;
			}
		}

		private RSACryptoServiceProvider rsa;

		/// <summary>
		/// Gets the certificate's private key cast to RSA provider cryptographic interface.
		/// </summary>
		public RSACryptoServiceProvider PrivateKey
		{
			get
			{
				if (rsa != null)
				{
					return rsa;
				}

				if (X509 == null || !X509.HasPrivateKey)
				{
					return null;
				}

				var p = new CspParameters
				{
					ProviderType = 24, ProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider",
					Flags = CspProviderFlags.UseMachineKeyStore
				};

				rsa = new RSACryptoServiceProvider(p);
				rsa.ImportParameters((x509.PrivateKey as RSACryptoServiceProvider).ExportParameters(true));

				return rsa;
			}
		}

        private readonly TagType[] tags = new[] { TagType.Management };

        /// <summary>
        /// Imports a PKCS12 certificate.
        /// </summary>
        /// <param name="stream">File stream</param>
        /// <param name="description">Description</param>
        /// <param name="password">Password</param>
        /// <param name="includeChain">True to include the certificate authorities in the certificate chain (if present), otherwise false</param>
        [RestOperation(Type = RestOperationKind.Action)]
		public Certificate Import(MultipartDecoder stream, string description = null, string password = null, bool includeChain = false)
		{
			return this.Find<Zone>().Certificates.Import(stream, description, password, includeChain, this);
		}

		/// <summary>
		/// Creates a new self-signed certificate and key for identity purposes.
		/// </summary>
		/// <param name="commonName">Common name to specify the certificate identity</param>
		/// <param name="description">Description to assign to certificate</param>
		/// <param name="daysValid">Days that the certificate remains valid, maximum of 1 year, default 1 year</param>
		/// <param name="keySize">Requested RSA key size, 512 to 16384, default 2048</param>
		[RestOperation(Type = RestOperationKind.Action)]
		public Certificate CreateSelfSigned(string commonName, string description = "", uint daysValid = 365, int keySize = 2048)
		{
			var zone = this.Find<Zone>();

			return zone.Certificates.CreateSelfSigned(EnvironmentContext.Current, commonName, description,
			    daysValid, keySize, this);
		}

		/// <summary>
		/// Describes valid export formats.
		/// </summary>
		public enum ExportFormat
		{
			pfx,
			pem,
			key,
			der
		}

		/// <summary>
		/// Performs the operation "download".
		/// </summary>
		[RestOperation(Type = RestOperationKind.Action, Format = RestOutputFormat.Raw)]
		public CertificateStreamProvider Export(ExportFormat exportType, bool includeChain = false, string password = null)
		{
			if (!Authorized(EnvironmentContext.Current, "DownloadCertificate"))
			{
				throw new RestAccessDeniedException();
			}

			var filename = SubjectName.Replace('.', '-');

			if (safeFilename.IsMatch(filename))
			{
				filename = "unknown";
			}

			byte[] output;

			var collection = new X509Certificate2Collection();

			collection.Add(X509);

			if (includeChain)
			{
				foreach (var chained in this.GetChain())
				{
					collection.Add(chained.X509);
				}
			}

			string contentType;

			switch (exportType)
			{
				case ExportFormat.pfx:
					if (password != null && HasPrivateKey)
					{
						output = collection.Export(X509ContentType.Pfx, password);
					}
					else
					{
						output = collection.Export(X509ContentType.Pfx);
					}

					filename += ".pfx";
					contentType = "application/x-pkcs12";
					break;

				case ExportFormat.pem:
					{
						var builder = new StringBuilder();

						foreach (var x in collection)
						{
							if (builder.Length != 0)
							{
								builder.AppendLine();
							}

							builder.AppendLine("-----BEGIN CERTIFICATE-----");
							builder.AppendLine(Convert.ToBase64String(x.Export(X509ContentType.Cert, (string)null),
							    Base64FormattingOptions.InsertLineBreaks));
							builder.AppendLine("-----END CERTIFICATE-----");
						}

						output = Encoding.ASCII.GetBytes(builder.ToString());
					}

					filename += ".pem";
					contentType = "application/x-pem-file";
					break;

				case ExportFormat.der:
					output = X509.Export(X509ContentType.Cert, (string)null);
					filename += ".cer";
					contentType = "application/x-pem-file";
					break;

				default:
					throw new RestBadRequestException("Bad request invalid export format.");
			}

			return new CertificateStreamProvider(new MemoryStream(output), filename, contentType);
		}

		/// <summary>
		/// Provides store content as databoundary.
		/// </summary>
		[RestResource]
		public class CertificateStreamProvider : IRestEntity, IRestStreamProvider
		{
			private readonly DateTime modified = DateTime.UtcNow;

			private readonly string contentType;

			/// <summary>
			/// Constructs stream provider from existing stream.
			/// </summary>
			/// <param name="stream">Stream containing the CRL</param>
			/// <param name="filename">File name</param>
			/// <param name="contentType">Mime content type</param>
			public CertificateStreamProvider(MemoryStream stream, string filename, string contentType)
			{
				this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
				FileName = filename ?? throw new ArgumentNullException(nameof(filename));
				this.contentType = contentType ?? throw new ArgumentNullException(nameof(contentType));
			}

			string IRestStreamProvider.ContentType => contentType;

			private readonly MemoryStream stream;

			Stream IRestStreamProvider.GetStream(RestRequestContext request)
			    => stream;
			bool IRestStreamProvider.IsInline(RestRequestContext request) => false;
			DateTime IRestStreamProvider.LastModified => modified;
			long IRestStreamProvider.Length => stream.Length;
			bool IRestStreamProvider.AllowCompression => true;
			bool IRestStreamProvider.PreventCaching => true;

			/// <summary>
			/// <see cref="IRestEntity.GetAnnotations" />.
			/// </summary>
			/// <param name="request">Request</param>
			IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations(RestRequestContext request)
			{
				yield break;
			}

			/// <summary>
			/// <see cref="IRestEntity.ID" />.
			/// </summary>
			string IRestEntity.ID => throw new NotSupportedException();

			/// <summary>
			/// <see cref="IRestEntity.Set" />.
			/// </summary>
			void IRestEntity.Set(RestRequestContext request, string segment, IRestEntity entity)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// <see cref="IRestEntity.Patch(RestRequestContext, RestEntry)" />.
			/// </summary>
			IRestEntity IRestEntity.Patch(RestRequestContext request, RestEntry input)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// <see cref="IRestEntity.Delete" />.
			/// </summary>
			void IRestEntity.Delete(RestRequestContext request)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Provides file name for clients.
			/// </summary>
			public string FileName { get; }
		}

		/// <summary>
		/// Gets a list of entities which are dependent on this certificate.
		/// </summary>
		/// <param name="behavior">Caching behavior</param>
		public override IEnumerable<EntityDependency> Dependents(CacheBehavior behavior)
		{
			foreach (var dep in EntityAttributes.Dependents(this, behavior))
			{
				yield return dep;
			}

			foreach (var zone in Database.System.Zones.List(EnvironmentContext.System, behavior))
			{
	#pragma warning disable 618
				if (zone.CertificateRef?.ID == ID)
				{
					yield return new EntityDependency(EntityRef.Get(zone, EntityRefType.Name));
					continue;
				}
	#pragma warning restore 618

				// Check ACME certificate.

				if (zone.config.acme.certificate != ID)
				{
					continue;
				}

				yield return new EntityDependency(EntityRef.Get(zone, EntityRefType.Name));
			}
		}

		/// <summary>
		/// Gets a list of entities which are dependent on this certificate.
		/// </summary>
		[RestOperation(Type = RestOperationKind.Action)]
		public IEnumerable<EntityDependency> GetDependents() => Dependents(CacheBehavior.Valid);

		/// <summary>
		/// <see cref="Entity{TKey, TDal}.Parent" />.
		/// </summary>
		public override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, data.Parent);

		/// <summary>
		/// Zone ID reference stored in data layer.
		/// </summary>
		internal Guid parent
		{
			get => data.Parent;
			set => data.Parent = value;
		}
	}
}
