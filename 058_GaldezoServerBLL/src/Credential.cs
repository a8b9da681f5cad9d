/*
 * Wraps a stored credential row as a REST-visible entity whose properties read and write straight
 * through to the row, with the numeric type held as a byte. Delete and commit first check a
 * permission named after the operation, then call the data layer and turn its reference and
 * duplicate errors into REST errors. Commit calls the Flush hook before persisting, so subclasses
 * can copy extra state into the row first. The owning zone is resolved on demand from the stored
 * parent ID.
 */
namespace Galdezo.Server.BLL {

    using LQ = Galdezo.Server.DAL.Credential;

    using Galdezo.Cache;
    using Galdezo.DAL;
    using Galdezo.Rest;
    using Galdezo.Server.DAL;

    using global::System;
    using global::System.Collections.Generic;

    public class Credential : Entity<Guid, LQ>, IEntity, IEntityName {

        [RestProperty( Required = true, Nullable = false, Searchable = true )]
        public string Name {
            get { return data.Name; }
            set { data.Name = value; }
        }

        [RestProperty( Required = true, Nullable = false, Searchable = true )]
        public string Username {
            get { return data.Username; }
            set { data.Username = value; }
        }

        [RestProperty( Searchable = true )]
        public string Description {
            get { return data.Description; }
            set { data.Description = value; }
        }

        [RestProperty]
        public CredentialType Type {
            get { return (CredentialType)data.Type; }
            set { data.Type = (Byte)value; }
        }

        public override IEntity Parent {
            // Resolves the owning Zone with the elevated form of the current context; when there
            // is no current context, null is passed as the context.
            get { return Entities.Get<Zone>( EnvironmentContext.Current?.Elevated, data.Parent ); }
        }

        internal Guid ZoneID {
            get { return data.Parent; }
            set { data.Parent = value; }
        }

        internal Credential( LQ c ) : base( c ) {
        }

        protected override void InternalDelete( EnvironmentContext context ) {
            if(!Authorized( context, "credential.delete" ))
                throw new RestAccessDeniedException();

            try {
                Galdezo.Server.DAL.Credentials.Remove( ID );
            }
            catch(DalReferencedException) {
                // A credential still referenced elsewhere cannot be removed; the error carries the
                // credential's name.
                throw new RestResourceReferencedException( Name );
            }
        }

        /// <summary>
        /// Hook run by InternalCommit after authorization and before the data layer call; the base
        /// version does nothing.
        /// </summary>
        protected virtual void Flush() { }

        protected internal override void InternalCommit( EnvironmentContext context, DataObjectState state ) {
            // A new object needs the add permission and any other state needs the modify
            // permission.
            if(!Authorized( context, state == DataObjectState.New ? "credential.add" : "credential.modify" ))
                throw new RestAccessDeniedException();

            Flush();

            try {
                if(state == DataObjectState.New)
                    Galdezo.Server.DAL.Credentials.Add( data );
                else
                    Galdezo.Server.DAL.Credentials.Modify( data );
            }
            catch(DalDuplicateException) {
                // Any duplicate from the data layer is reported as a username conflict, whichever
                // field collided.
                throw new RestDuplicateResourceException( "credential.conflict.username" );
            }
        }

        /// <summary>
        /// Exposed as a REST function that always asks for dependents with CacheBehavior.Valid.
        /// </summary>
        [RestOperation( Type = RestOperationKind.Function )]
        public IEnumerable<EntityDependency> GetDependents() {
            return Dependents( CacheBehavior.Valid );
        }

        public override IEnumerable<EntityDependency> Dependents( CacheBehavior behavior ) {
            // Re-yields lazily, so the dependency lookup runs only as the caller enumerates.
            foreach(EntityDependency d in EntityAttributes.Dependents( this, behavior ))
                yield return d;
        }

    }

}
