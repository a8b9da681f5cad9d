/*
 * Serves the identity providers of one parent zone, with one shared instance per parent ID handed
 * out by Get. Plugin subclasses are found once, in the static constructor, and keyed by the last
 * segment of their namespace. A cache shared by all zones builds entities through CreateEntity,
 * which picks the subclass whose key equals the record's Type and otherwise uses the base class.
 * Each lookup reads the record through the storage layer, resolves it through the cache, then
 * checks read or list rights.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	public class IdentityProviders : EntitySet< global::System.Guid, IdentityProvider >
	{
		/// <summary>
		/// Key example: a plugin type in namespace "A.B.Ldap" is stored under "ldap"; two plugins
		/// with the same last segment make Dictionary.Add throw inside the static constructor.
		/// </summary>
		static readonly Dictionary< string, Type >          localTypes = new Dictionary< string, Type >( 8 );
		/// <summary>
		/// The first argument works out to 86400, the one-day span noted inline; CreateEntity is
		/// passed as the builder for records the cache has no entity for yet.
		/// </summary>
		static readonly EntityCache< global::System.Guid, Galdezo.Server.DAL.IdentityProvider, IdentityProvider > cache = 
			new EntityCache< global::System.Guid, Galdezo.Server.DAL.IdentityProvider, IdentityProvider >( 60 * 60 * 24 /* 1 day */, 64, CreateEntity );
		readonly global::System.Guid                        parent_id;

		internal static IdentityProviders Get( global::System.Guid parent_id ) => Singleton< global::System.Guid, IdentityProviders >.Instance( parent_id, parent => new IdentityProviders( parent ) );

		protected override IEntity Parent => Entities.Get< Zone >( EnvironmentContext.Current?.Elevated, parent_id );

		IdentityProviders( global::System.Guid parent_id )
		{
			this.parent_id = parent_id;
		}

		static IdentityProviders()
		{
			foreach( Type type in PluginSystem.GetClasses( typeof( IdentityProvider ), true ) )
				localTypes.Add( type.Namespace.Substring( type.Namespace.LastIndexOf( '.' ) + 1 ).ToLower(), type );
		}

		static IdentityProvider CreateEntity( Galdezo.Server.DAL.IdentityProvider data )
		{
			Type type;

			// Keys are lower case and the lookup is case-sensitive, so a stored Type that differs
			// in case matches nothing and gets the base IdentityProvider.
			if( localTypes.TryGetValue( data.Type, out type ) )
			{
				// Only a public instance constructor that takes exactly the storage record
				// qualifies; without one the code falls through to the base class.
				global::System.Reflection.ConstructorInfo constructor = type.GetConstructor( global::System.Reflection.BindingFlags.CreateInstance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance,
																					 null, new Type[] { typeof( Galdezo.Server.DAL.IdentityProvider ) }, null );

				try
				{
					if( constructor != null ) return (IdentityProvider)constructor.Invoke( new object[] { data } );
				}
				catch( global::System.Reflection.TargetInvocationException e )
				{
					// Unwraps the exception thrown inside the plugin constructor and rethrows it
					// with its original stack trace, not the reflection wrapper.
					if( e.InnerException != null ) global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture( e.InnerException ).Throw();
					else                           throw;
				}
			}

			return new IdentityProvider( data );
		}

		public override void Add( EnvironmentContext context, IdentityProvider entity )
		{
			global::System.Guid entity_parent = entity.ParentID;

			// The entity must not belong to a zone yet; this set then assigns it to its own parent
			// before committing.
			if( entity_parent != global::System.Guid.Empty )
				throw new ArgumentException( "Value cannot be a valid Guid!", "entity" );

			entity.ParentID = parent_id;

			entity.Commit( context );
		}

		internal static IdentityProvider Find( EnvironmentContext context, global::System.Guid id, CacheBehavior behavior, CacheAccess access )
		{
			// Unlike Get, no parent check is made, so a provider from any zone is returned as long
			// as read is allowed.
			IdentityProvider e = cache.Get( DAL.IdentityProviders.Get( id, behavior, access ) );

			if( e == null ) return null;

			if( !e.Authorized( context, "read" ) ) throw new Galdezo.Rest.RestAccessDeniedException();

			return e;
		}

		public override IdentityProvider Get( EnvironmentContext context, global::System.Guid id, CacheBehavior behavior, CacheAccess access )
		{
			IdentityProvider e = cache.Get( DAL.IdentityProviders.Get( id, behavior, access ) );

			if( e == null ) return null;

			// A provider from another zone is reported as not found instead of access denied.
			if( !e.ParentID.Equals( parent_id ) ) return null;

			if( !e.Authorized( context, "read" ) ) throw new Galdezo.Rest.RestAccessDeniedException();

			return e;
		}

		public override IEnumerable< IdentityProvider > List( EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = default( CacheAccess ) )
		{
			foreach( IdentityProvider entity in Authorized( context, "list", cache.List( DAL.IdentityProviders.List( parent_id, behavior, access ) ) ) )
				yield return entity;
		}
	}
}
