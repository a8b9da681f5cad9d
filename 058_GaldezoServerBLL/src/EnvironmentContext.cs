/*
 * Abstract per-call environment that exposes the caller's user, device, workspace, token, session
 * and related objects as REST properties, while concrete subclasses supply the values. It also
 * keeps an in-memory entity cache keyed by ID, and a context built from a parent shares that
 * cache. Single-action authorization overloads route to one abstract array form. Current reads the
 * ambient context from EnvironmentScope, and System falls back to a token context for
 * Tokens.System when no elevated context exists.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
using Jwt = Galdezo.Jwt;

namespace Galdezo.Server.BLL
{
	[RestResource]
	public abstract class EnvironmentContext
	{
		/// <summary>The context as a REST entry, as policy and licence filters read it.</summary>
		internal virtual RestEntry ToEntry()
		{
			return Database.Model.ToEntry(this);
		}

		/// <summary>
		/// Per-ID entity cache; a later entity with the same ID replaces the earlier one.
		/// </summary>
		private readonly Dictionary<Guid, Entity<Guid>> entities = new Dictionary<Guid, Entity<Guid>>(8);
		internal Dictionary<Guid, IEnumerable<Policy>> Policies { get; } = new Dictionary<Guid, IEnumerable<Policy>>(8);
		[RestProperty]
		public abstract User User { get; }
		[RestProperty]
		public abstract Device Device { get; }
		[RestProperty]
		public abstract Workspace Workspace { get; }
		[RestProperty]
		public abstract AccessToken Token { get; }
		[RestProperty]
		public abstract Server Server { get; }
		[RestProperty]
		public abstract Zone Zone { get; }
		[RestProperty]
		public abstract EnvironmentSession LocalSession { get; }
		[RestProperty]
		public abstract EnvironmentRequest Request { get; }
		[RestProperty]
		public abstract ICollection<string> Identities { get; }
		[RestProperty]
		public virtual string ContentToken { get; } = null;
		public abstract ICollection<Context> Contexts { get; }
		public abstract Context PrimaryContext { get; }
		public abstract IDictionary<string, object> Data { get; }
		public abstract Session Session { get; }
		public abstract IdentitySourceAuthenticator Authenticator { get; }
		public abstract VariableSet VariableSet { get; }
		public abstract EnvironmentContextElevated Elevated { get; }

		protected EnvironmentContext()
		{
		}

		/// <summary>
		/// The parent's dictionary is shared by reference, not copied, so entries cached through
		/// either context are visible to both; a null parent keeps this context's own empty cache.
		/// </summary>
		protected EnvironmentContext(EnvironmentContext parent) : this()
		{
			if (parent != null)
				entities = parent.entities;
		}

		internal void CacheEntity(Entity<Guid> entity)
		{
			if (entity == null)
				return;
			// Entities of these six types are never stored, and passing one is a silent no-op.
			if (entity is PersonalPackage || entity is Deployment || entity is WorkspaceTeam || entity is WorkspaceApproval || entity is WorkspaceCredential || entity is WorkspaceTag)
				return;
			entities[entity.ID] = entity;
		}

		internal void CacheEntities(params Entity<Guid>[] entities)
		{
			foreach (var entity in entities)
				CacheEntity(entity);
		}

		/// <summary>
		/// This base version ignores behavior and returns null both when the ID is absent and when
		/// the cached entity is not a T, because the as cast yields null.
		/// </summary>
		internal virtual T GetEntity<T>(Guid id, CacheBehavior behavior) where T: Entity<Guid>
		{
			if (!entities.TryGetValue(id, out var entity))
				return default(T);
			return entity as T;
		}

		public static EnvironmentContext Current => EnvironmentScope.Environment;
		public static EnvironmentContext System
		{
			get
			{
				EnvironmentContext elevated = Current?.Elevated;
				// When there is no current context or it has no elevated context, a new
				// EnvironmentContextToken is created on every read rather than reused.
				return elevated ?? new EnvironmentContextToken(Tokens.System);
			}
		}
		protected static readonly Type environmentContextType = typeof(EnvironmentContext);

		public bool Authorized(IEntity parent, Type type, string action)
		{
			// Wraps the action in a one-element array with EffectiveDepth.Top and returns the
			// single result.
			return Authorized(parent, type, EffectiveDepth.Top, new[] { action })[0];
		}
		public bool Authorized(IEntity parent, Type type, EffectiveDepth depth, string action)
		{
			return Authorized(parent, type, depth, new[] { action })[0];
		}
		public abstract bool[] Authorized(IEntity parent, Type type, EffectiveDepth depth, string[] actions);

		public void Flush()
		{
			var session = Session;
			// Nothing is committed when there is no session or the session is not writable.
			if (session != null && session.IsWritable)
				session.Commit();
		}
	}
}
