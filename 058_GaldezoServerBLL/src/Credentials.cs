/*
 * Gives per-zone access to credentials. There is one Credentials instance per zone ID, and every
 * instance shares a single static EntityCache. Rows come from the data layer and are turned into
 * entities through the cache. FromData picks the entity subclass from the row's type byte. Reads
 * return null when nothing is found and throw when the caller lacks the read permission. Add
 * attaches an unattached entity to this set's zone before committing it.
 */
namespace Galdezo.Server.BLL {

    using LQ = Galdezo.Server.DAL.Credential;

    using Galdezo.Cache;
    using Galdezo.Common;
    using Galdezo.DAL;
    using Galdezo.Rest;
    using Galdezo.Server.DAL;

    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Linq.Expressions;
    using global::System.Reflection;

    public class Credentials : EntitySet<Guid, Credential> {

        /// <summary>
        /// ID of the zone this set serves. It is set by Get and filters reads, the name lookup and
        /// listing.
        /// </summary>
        private readonly Guid zone;

        protected override IEntity Parent {
            get { return Entities.Get<Zone>( EnvironmentContext.Current?.Elevated, zone ); }
        }

        /// <summary>
        /// Entries expire 14400 seconds after their last access. The 64 is only the initial
        /// dictionary size, and FromData builds entities on a miss.
        /// </summary>
        private static readonly EntityCache<Guid, LQ, Credential> cache = new EntityCache<Guid, LQ, Credential>( 14400, 64, FromData );

        /// <summary>
        /// Indexed by the row's Type byte: 0 gives CredentialStatic and 1 gives CredentialTemplate.
        /// </summary>
        private static readonly Type[] Types = new Type[] {
            typeof(CredentialStatic),
            typeof(CredentialTemplate)
        };

        private Credentials( Guid id ) {
            zone = id;
        }

        internal static Credentials Get( Guid id ) {
            // Returns the same instance for a given zone ID, creating it on first request.
            return Singleton<Guid, Credentials>.Instance( id, x => new Credentials( x ) );
        }

        private static Credential FromData( LQ data ) {
            // Type is a byte, so only values past the table's end fall through; for example a type
            // of 2 yields a plain Credential.
            if(data.Type < Types.Length) {
                // NonPublic is included because the subclasses take the row through an internal
                // constructor.
                ConstructorInfo ctor = Types[data.Type].GetConstructor( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.CreateInstance | BindingFlags.Instance, null, new Type[] {
                    typeof(LQ)
                }, null );

                try {
                    if(ctor != null)
                        return (Credential)ctor.Invoke( new Object[] {
                            data
                        } );
                }
                catch(TargetInvocationException e) {
                    // Rethrows the constructor's own exception with its original stack, not the
                    // reflection wrapper.
                    if(e.InnerException != null)
                        global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture( e.InnerException ).Throw(); //Preserving Stack trace when throwing
                    else
                        throw;
                }
            }

            // Used when the type is out of range or the subclass has no constructor that takes the
            // row.
            return new Credential( data );
        }

        public override void Add( EnvironmentContext context, Credential entity ) {
            // Only the exact base type is refused; subclasses such as CredentialTemplate pass.
            if(entity.GetType() == typeof(Credential))
                throw new ArgumentException( "credential.legacy.addnotallowed", "entity" );

            // Guid.Empty marks an entity not yet placed in a zone.
            if(!entity.ZoneID.Equals( Guid.Empty ))
                throw new ArgumentException( "Unable to add entities that are already associated with a parent.", "entity" );

            // The zone is assigned before Commit so the row is persisted with its parent.
            entity.ZoneID = zone;
            entity.Commit( context );
        }

        /// <summary>
        /// Unlike Get, this does not check that the credential belongs to a particular zone.
        /// </summary>
        internal static Credential Lookup( EnvironmentContext c, Guid id, CacheBehavior behavior, CacheAccess access ) {
            Credential r = cache.Get( Galdezo.Server.DAL.Credentials.Get( id, behavior, access ) );
            if(r == null)
                return null;

            if(!r.Authorized( c, "credential.read" ))
                throw new RestAccessDeniedException();

            return r;
        }

        public override Credential Get( EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access ) {
            Credential r = cache.Get( Galdezo.Server.DAL.Credentials.Get( id, behavior, access ) );
            // A credential from another zone is reported as not found rather than as access
            // denied.
            if(r == null || !r.ZoneID.Equals( zone ))
                return null;

            if(!r.Authorized( context, "credential.read" ))
                throw new RestAccessDeniedException();

            return r;
        }

        public Credential Get( String name, CacheBehavior behavior, CacheAccess access ) {
            // Uses the ambient context of the current call.
            return Get( EnvironmentContext.Current, name, behavior, access );
        }

        public Credential Get( EnvironmentContext context, String name, CacheBehavior behavior, CacheAccess access ) {
            // The zone is passed to the data layer, so names are looked up within this zone.
            Credential r = cache.Get( Galdezo.Server.DAL.Credentials.Get( zone, name, behavior, access ) );
            if(r == null)
                return null;

            if(!r.Authorized( context, "credential.read" ))
                throw new RestAccessDeniedException();

            return r;
        }

        public override IEnumerable<Credential> List( EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = default(CacheAccess) ) {
            // Cached entities for the zone's rows are passed through Authorized with the read
            // permission before being yielded.
            foreach(Credential c in Authorized( context, "credential.read", cache.List( Galdezo.Server.DAL.Credentials.List( zone, behavior, access ) ) ))
                yield return c;
        }


    }

}
