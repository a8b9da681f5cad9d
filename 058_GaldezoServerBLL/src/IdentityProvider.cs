/*
 * Wraps a stored identity provider record as a REST entity, exposing its name, enabled flag,
 * description, type and a derived base URL. The constructor installs a JSON transform on the
 * object's contract that encrypts values on serialization and decrypts them on deserialization,
 * keyed by the parent ID. Records already in storage run Initialize at construction, while new
 * ones defer it until InternalCommit has added them. Commit runs the Flush, write and
 * UpdateAttributes steps in that order, and subclasses can override those hooks; storage duplicate
 * and referenced errors are turned into REST exceptions.
 */
using System;
using System.Collections.Generic;

using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	public class IdentityProvider : Entity< global::System.Guid, Galdezo.Server.DAL.IdentityProvider >, IEntity, IEntityName, IRestEntity
	{
		public readonly JsonObjectContract contract = new JsonObjectContract( System.ContractDerivedTypes );

		#region Properties

		[ RestProperty( Required=true, Nullable=false, Searchable=true ) ]
		public String Name
		{ get => data.Name;        set => data.Name        = value; }
		
		[ RestProperty ]
		public Boolean Enabled
		{ get => data.Enabled;     set => data.Enabled     = value; }

		[ RestProperty( Searchable=true ) ]
		public String Description
		{ get => data.Description; set => data.Description = value; }
		
		[ RestProperty( Access = RestPropertyAccessFlags.Read ) ]
		public virtual string RelativeBaseUrl => "~/wellknown/oauth2/" + ID.ToString() + "/";

		[ RestProperty ]
		public virtual string Type => data.Type;
		
		public override IEntity Parent => Entities.Get< Zone >( EnvironmentContext.Current?.Elevated, data.Parent );

		internal global::System.Guid ParentID { get => data.Parent; set => data.Parent    = value; }

		[ RestProperty ]
		public EntityAttributes Attributes => EntityAttributes.Instance( data.ID );
		#endregion

		protected internal IdentityProvider( Galdezo.Server.DAL.IdentityProvider data ) : base( data )
		{
			// The lambda captures the constructor's data record, so the encryption key is read
			// from data.Parent each time a value is transformed, not fixed when the object is
			// built.
			contract.Transform = ( JsonDirection direction, global::System.Type type, ref string name, object value ) => {
				String text = value.ToString();

				if( direction == JsonDirection.Serialize )
				{
					// Values that are already encrypted pass through unchanged, so serializing a
					// second time does not encrypt them twice.
					return Encryption.IsEncrypted( text ) ? value : Encryption.Encrypt( data.Parent, text );
				}
				return Encryption.Decrypt( data.Parent, text );
			};

			// A new record has nothing stored to load yet; InternalCommit calls Initialize right
			// after the record is added.
			if( data.ObjectState == DataObjectState.New ) return;

			Initialize();
		}

		protected virtual void Initialize() {}

		protected virtual void Flush() {}

		protected internal override bool IsAuthorized( EnvironmentContext environment, string action )
		{
			return base.IsAuthorized( environment, action );
		}

		protected sealed override void InternalDelete( EnvironmentContext context )
		{
			if( !Authorized( context, "delete" ) ) throw new RestAccessDeniedException();

			try
			{
				DAL.IdentityProviders.Remove( data.ID );
			}
			catch( DalException e )
			{
				if( e is DalReferencedException ) throw new RestResourceReferencedException( Name );
				else                              throw;
			}
		}

		protected internal sealed override void InternalCommit( EnvironmentContext context, DataObjectState state )
		{
			if( !Authorized( context, state == DataObjectState.New ? "create" : "modify" ) ) throw new RestAccessDeniedException();

			try
			{
				// Flush runs before the record is written so that subclass state reaches the data
				// object first; UpdateAttributes runs only after a successful add or modify.
				Flush();

				if( state == DataObjectState.New ) { DAL.IdentityProviders.Add( data ); Initialize(); }
				else                                DAL.IdentityProviders.Modify( data );

				UpdateAttributes();
			}
			catch( DalException e )
			{
				// A duplicate error on add or modify is reported as a name clash; any other
				// storage error is rethrown unchanged.
				if( e is DalDuplicateException ) throw new RestDuplicateResourceException( "Identity provider with same name already exists." );
				else                             throw;
			}
		}

		protected virtual void UpdateAttributes()
		{
		}
	}
}
