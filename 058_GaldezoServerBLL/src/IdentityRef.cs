/*
 * Builds a small REST reference to an identity that always carries the ID and type, plus Name and
 * DisplayName when the matching flag bits are set. The context-based Get resolves the ID through
 * Identities.Lookup; when no identity is found it still returns a reference, with type Unknown and
 * the raw ID used for any requested name fields.
 */
using System;
using Galdezo.Rest;
using Galdezo.Cache;
using Galdezo.Server.DAL;
using Galdezo.Json;

namespace Galdezo.Server.BLL
{
	[ RestResource ]
	public class IdentityRef
	{
		[ RestProperty ]
		public string ID { get; }

		[ RestProperty ]
		public IdentityType Type { get; }
		
		[ RestProperty( Searchable = true ) ]
		public string Name { get; }

		[ RestProperty( Searchable = true ) ]
		public string DisplayName { get; }

		protected IdentityRef( Identity identity, IdentityRefType refType )
		{
			this.ID = identity.ID;
			this.Type = identity.Type;

			// The test needs every bit of IdentityRefType.Name to be present, not just some of
			// them.
			if( ( refType & IdentityRefType.Name ) == IdentityRefType.Name )
				Name = identity.Name;

			if( ( refType & IdentityRefType.DisplayName ) == IdentityRefType.DisplayName )
				this.DisplayName = !string.IsNullOrWhiteSpace( identity.DisplayName ) ? identity.DisplayName : identity.Name;
		}

		protected IdentityRef( string id, IdentityRefType refType )
		{
			this.ID = id;
			this.Type = IdentityType.Unknown;

			if( ( refType & IdentityRefType.Name ) == IdentityRefType.Name )
				Name = id;

			if( ( refType & IdentityRefType.DisplayName ) == IdentityRefType.DisplayName )
				this.DisplayName = id;
		}

		IdentityRef( string id, IdentityType type, string name, string displayName )
		{
			this.ID = id;
			this.Type = type;
			this.Name = name;
			this.DisplayName = displayName;
		}

		public static IdentityRef Get( string id, IdentityType type = IdentityType.Unknown, string name = null, string displayName = null )
		{
			return new IdentityRef( id, type, name, displayName );
		}

		public static IdentityRef Get( EnvironmentContext context, string id, IdentityRefType refType = IdentityRefType.Minimal, CacheBehavior behavior = CacheBehavior.Default )
		{
			// A null ID yields null, while an ID that cannot be found still yields a reference.
			if( id == null ) return null;

			Identity identity = Identities.Lookup( context, id, behavior );

			if( identity == null )
				return new IdentityRef( id, refType );

			return new IdentityRef( identity, refType );
		}

		public static IdentityRef Get( Identity entity, IdentityRefType refType = IdentityRefType.Minimal )
		{
			if( entity == null ) return null;

			return new IdentityRef( entity, refType );
		}
	}
}
