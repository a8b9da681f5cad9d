/*
 * Entity that pairs an identity source with an authenticator and carries a prefix and suffix,
 * wrapping one data-layer row whose Parent field holds the identity source id. Authorization
 * follows the parent identity source. The object properties resolve the authenticator and identity
 * source through the owning zone's collections with Valid caching, and the Ref properties build
 * name references under the elevated context. Commit writes the row with a single Set call for
 * both new and existing rows, and Delete removes it by id.
 */
using System;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;

using Dal = Galdezo.Server.DAL;

namespace Galdezo.Server.BLL {
	public class IdentitySourceAuthenticator : Entity<Guid, Galdezo.Server.DAL.IdentitySourceAuthenticator>, IEntity {
		protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

		[RestProperty(Required = true, Nullable = false)]
		public Authenticator Authenticator {
			get { return Find<Zone>().Authenticators.Get(data.Authenticator, CacheBehavior.Valid); }
			// Only the authenticator's id is stored, and the getter resolves it again through the
			// zone on each read.
			set { data.Authenticator = value.ID; }
		}

		[RestProperty]
		public EntityRef AuthenticatorRef => EntityRef.Get(EnvironmentContext.Current.Elevated, EntityType.Authenticator, data.Authenticator, EntityRefType.Name, CacheBehavior.Valid);

		[RestProperty]
		public IdentitySource IdentitySource => Find<Zone>().IdentitySources.Get(data.Parent, CacheBehavior.Valid);

		[RestProperty]
		public EntityRef IdentitySourceRef => EntityRef.Get(EnvironmentContext.Current.Elevated, EntityType.IdentitySource, data.Parent, EntityRefType.Name, CacheBehavior.Valid);
		
		[RestProperty]
		public string Prefix {
			get { return data.Prefix; }
			set { data.Prefix = value; }
		}

		[RestProperty]
		public string Suffix {
			get { return data.Suffix; }
			set { data.Suffix = value; }
		}

		/// <summary>
		/// Wraps a new empty row; the internal constructor wraps a row already loaded from the data
		/// layer.
		/// </summary>
		public IdentitySourceAuthenticator() : base(new Galdezo.Server.DAL.IdentitySourceAuthenticator()) {
		}

		internal IdentitySourceAuthenticator(Galdezo.Server.DAL.IdentitySourceAuthenticator dao) : base(dao) {
		}

		public override IEntity Parent => Entities.Get<IdentitySource>(EnvironmentContext.Current?.Elevated, data.Parent);

		internal Guid IdentitySourceID {
			get => data.Parent;
			set => data.Parent = value;
		}

		/// <summary>
		/// Reads and writes the same Parent field as IdentitySourceID.
		/// </summary>
		internal Guid GroupSource {
			get { return data.Parent; }
			set { data.Parent = value; }
		}

		protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state) {
			if(!Authorized(context, state == DataObjectState.New ? "" : ""))
				throw new RestAccessDeniedException();
			
			Dal.IdentitySourceAuthenticators.Set(data);
		}

		protected override void InternalDelete(EnvironmentContext context) {
			if(!Authorized(context, ""))
				throw new RestAccessDeniedException();

			try {
				Dal.IdentitySourceAuthenticators.Remove(data.ID);
			} catch(DalException ex) {
				// A row that is still referenced is reported by its id; other data-layer errors
				// propagate unchanged.
				if(ex is DalReferencedException)
					throw new RestResourceReferencedException(data.ID.ToString());

				throw;
			}
		}
	}
}
