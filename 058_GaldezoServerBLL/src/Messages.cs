/*
 * Exposes the messages under one parent entity as an entity set, with one instance per parent id.
 * Rows come from the DAL Messages store and pass through a shared cache whose factory,
 * Instantiate, chooses the Message subclass from the row's type byte. Get, GetMessage and List
 * each run the messages access check on the resulting entity. Get and List also keep only this
 * parent's messages of type T, and Add attaches a new parentless entity to this parent and commits
 * it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class Messages<T> : EntitySet<Guid, T> where T : Message
	{
		protected internal override AuthorizationType Authorization => AuthorizationType.Parent;
		
		/// <summary>
		/// Indexed by the DAL type byte. A null slot, or a byte beyond the table's end, makes
		/// Instantiate build a plain Message.
		/// </summary>
		private static readonly Type[] _Types =
		{
			null,

			typeof( MessageQuestion ),

			// MessageType.Review = 2
			typeof( MessageReview ),

			null,

			null,

			typeof( MessageProblem ),
		};

		private static Message Instantiate( DAL.Message c )
		{
			for ( byte tpe = 0; tpe < _Types.Length; ++tpe )
			{
				if ( c.Type == tpe && _Types[ tpe ] != null )
				{
					// Finds a constructor of any visibility that takes a DAL.Message; if there is
					// none, the loop breaks and falls back to a plain Message.
					var cs = _Types[ tpe ].GetConstructor( BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.CreateInstance, null, new []{ typeof( DAL.Message ) }, null );

					try
					{
						if ( cs != null )
							return ( Message )cs.Invoke( new object[] { c } );
					}
					catch ( TargetInvocationException exc )
					{
						// Rethrows the constructor's own exception with its original stack instead
						// of the reflection wrapper.
						if ( exc.InnerException != null )
							global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture( exc.InnerException ).Throw();
						else
							throw;
					}

					break;
				}
			}

			return new Message( c );
		}

		private static readonly EntityCache<Guid, DAL.Message, Message> _Cache = new EntityCache<Guid, DAL.Message, Message>( 4 * 60 * 60, 256, Instantiate );

		/// <summary>
		/// Unlike Get, this applies no parent or type filter.
		/// </summary>
		internal static Message GetMessage( EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access )
		{
			if ( _Cache.Get( DAL.Messages.Get( id, behavior, access ) ) is Message msg )
			{
				if ( !msg.Authorized( context, Properties.Resources.Access_cc_Api_cc_Messages ) )
					throw new RestAccessDeniedException();

				return msg;
			}

			return null;
		}

		internal static Messages<T> GetInstance( Guid c ) => Singleton<Guid, Messages<T>>.Instance( c, i => new Messages<T>( i ) );

		private readonly Guid _parentId;

		private Messages( Guid c )
		{
			_parentId = c;
		}

		protected override IEntity Parent => Entities.Get( EnvironmentContext.Current?.Elevated, _parentId );
		
		public override T Get( EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access )
		{
			if ( _Cache.Get( DAL.Messages.Get( id, behavior, access ) ) is Message c)
			{
				if ( c.ParentId.Equals( _parentId ) )
				{
					if ( !c.Authorized( context, Properties.Resources.Access_cc_Api_cc_Messages ) )
						throw new RestAccessDeniedException();

					// A message of a subclass other than T gives null here.
					return c as T;
				}
			}

			return default( T );
		}

		public override void Add( EnvironmentContext context, T entity )
		{
			if ( typeof( T ) == typeof( Message ) )
				throw new ArgumentException( Properties.Resources.GenericArgumentMustBeAtLeastMessage, nameof( entity ) );

			// The entity must not already belong to a parent.
			if ( !entity.ParentId.Equals( Guid.Empty ) )
				throw new ArgumentException( Properties.Resources.Type_cc__2_EntryIsNotQuestionMessage, nameof( entity ) );

			// The parent id is set before Commit so that the stored row is linked to this parent.
			entity.ParentId = _parentId;
			entity.Commit( context );
		}

		public override IEnumerable<T> List( EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default )
		{
			foreach ( var entry in _Cache.List( DAL.Messages.List( _parentId, behavior, access ) ) )
			{
				// Entries the caller may not access are skipped silently, whereas Get throws for
				// them.
				if ( entry is T msg && entry.Authorized( context, Properties.Resources.Access_cc_Api_cc_Messages ) )
					yield return msg;
			}

			yield break;
		}

    }
}
