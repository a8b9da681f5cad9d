/*
 * Presents the contacts of one zone as a single set by delegating to that zone's identity sources.
 * Get routes an id of the form "name:rest" to the first enabled source whose name matches that
 * prefix, and List chains the contacts of every enabled source in source order. Sources are always
 * listed with the elevated context, while the contact lookups themselves run with the caller's
 * context. A Default cache behavior is turned into Bypass before any source is asked.
 */
using System;
using System.Collections.Generic;
using System.Net.Cache;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Logger;
using Contact = Galdezo.Server.BLL.Contact;

namespace Galdezo.Server.BLL
{
	public class Contacts : EntitySet<string, Contact>
	{
		/// <summary>
		/// Zone id this set belongs to; Parent resolves it to the Zone entity on each access.
		/// </summary>
		private readonly Guid zone;
		private readonly IdentitySources sources;

		internal static Contacts Instance( Guid id )
		{
			// Singleton is keyed by the zone id, and the lambda builds a new set for an id when
			// one is needed.
			return Singleton<Guid, Contacts>.Instance( id, i => new Contacts( i ) );
		}

		protected override IEntity Parent
		{
			// When there is no current environment, the null-conditional passes a null context to
			// the lookup.
			get { return Entities.Get<Zone>( (EnvironmentContext)EnvironmentContext.Current?.Elevated, zone, CacheBehavior.Default, CacheAccess.Default ); }
		}

		private Contacts( Guid id )
		{
			zone = id;
			sources = IdentitySources.Instance( id );
		}

		protected internal override bool IsAuthorized( EnvironmentContext environment, string action )
		{
			// Not allowed to contact the contacts. That would make our methods very confusing.
			if( action == @"contacts" )
				return false;

			return base.IsAuthorized( environment, action );
		}


		public override Contact Get( EnvironmentContext context, string id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read )
		{
			// Only Default is replaced, so an explicit behavior passes through unchanged; the
			// access argument is never used, and sources get CacheAccess.Default instead.
			behavior = behavior == CacheBehavior.Default ? CacheBehavior.Bypass : behavior;

			// For id "src:x1", a source named "src" matches, but "srcb" does not because the colon
			// is part of the prefix; the first enabled match wins, and no match gives null.
			foreach( var source in sources.List( (EnvironmentContext)context.Elevated, behavior, CacheAccess.Default ) )
				if( source.Enabled && id.StartsWith( source.Name + @":" ) )
					return source.Contacts.Get( context, id, behavior, CacheAccess.Default );

			return null;
		}

		public override IEnumerable<Contact> List( EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Read )
		{
			behavior = behavior == CacheBehavior.Default ? CacheBehavior.Bypass : behavior;

			// Iteration is lazy, so sources are listed only once the caller starts enumerating the
			// result.
			foreach( var source in sources.List( (EnvironmentContext)context.Elevated, behavior, CacheAccess.Default ) )
			{
				if( source.Enabled )
					foreach( var dir in source.Contacts.List( context, behavior, CacheAccess.Default ) )
						yield return dir;
			}
		}
	}
}
