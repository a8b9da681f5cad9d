using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Collection class for the context objects
	/// </summary>
	public class Contexts : EntitySet<Guid, Context>
	{
		private readonly Guid parent;

		internal static Contexts GetInstance(Guid p) => Singleton<Guid, Contexts>.Instance(p, x => new Contexts(x));

		protected override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, parent, CacheBehavior.Default, CacheAccess.Read);


		private Contexts(Guid parent) { this.parent = parent; }

		static readonly Type[] types =
		{
			typeof(ContextScript), typeof(ContextFilter)
		};

		private static readonly EntityCache<Guid, DAL.Context, Context> cache = new EntityCache<Guid, DAL.Context, Context>(3600 * 24, 256, x =>
		{
			var info = x.Type < types.Length ? types[x.Type] : null;
			var ctor = info?.GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.CreateInstance, null, new Type[] { typeof(DAL.Context) }, null);

			try
			{
				if (ctor != null)
					return (Context)ctor.Invoke(new object[] { x });
			}
			catch (global::System.Reflection.TargetInvocationException e)
			{
				if (e.InnerException != null)
					global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				else
					throw;
			}

			return new Context(x);
		});

		/// <summary>
		/// Create new resource in the server
		/// 
		/// Note:	Argument resource "Id" must be empty
		/// </summary>
		/// <param name="context">Environmental context of the calling process</param>
		/// <param name="entity">Resource data to be created</param>
		/// <exception cref="ArgumentException"></exception>
		public override void Add(EnvironmentContext context, Context entity)
		{
			if (entity.GetType() == typeof(Context))
				throw new ArgumentException(Strings.elr("UqtnLxr1EKM2EvUaSbzzVA(("), nameof(entity));

			if (!entity.ParentId.Equals(Guid.Empty))
				throw new ArgumentException(Strings.elr("UqtnLxr1EKM2EvUaSbzzVQ(("), nameof(entity));

			entity.ParentId = parent;
			entity.Commit(context);
		}

		internal static Context GetById(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
		{
			var result = cache.Get(DAL.Contexts.Get(id, behavior, access));
			switch (result)
			{
				case null:
					return null;

				default:
					if (!result.Authorized(context, Strings.elr("UqtnLxr1EKM2EvUaSbzzOQ((")))
						throw new RestAccessDeniedException();
					return result;
			}
		}


		/// <summary>
		/// Method used for resource "Create, Read, Update, Delete" select by resource "Id"
		/// </summary>
		/// <param name="context">Context by which performs process</param>
		/// <param name="id">Resource Id</param>
		/// <param name="behavior">
		/// Caching behavior of the object:
		/// <para>None: No caching is performed whatsoever</para>
		/// <para>Normal: Object will be cached if not already in the cache, and will be returned from cache in next read</para>
		/// <para>Overwrite: Object will always be cached</para>
		/// <para>CacheOnly: Object will only be cached (default value)</para>
		/// </param>
		/// <param name="access">
		/// Cache access intent:
		/// <para>None: No caching behavior is to be performed</para>
		/// <para>Read: Intent is only to read object! (default)</para>
		/// <para>Modify: Intent is to read and/or modify object, and thus confirming a read lock is kept on object retrieved</para>
		/// </param>
		/// <returns>Returns the resource based on the identifier provided. Null if no resource was found.</returns>
		/// <exception cref="RestAccessDeniedException">Thrown if the current context does not have access to the requested resource</exception>
		public override Context Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			var result = cache.Get(DAL.Contexts.Get(id, behavior, access));
			switch (result)
			{
				case null:
				case Context _ when !result.ParentId.Equals(parent):
					return null;
				default:
					if (!result.Authorized(context, Strings.elr("UqtnLxr1EKM2EvUaSbzzPA((")))
						throw new RestAccessDeniedException();
					return result;
			}
		}

		/// <summary>
		/// Method used for resource "Create, Read, Update, Delete" select by resource "Name" in the current context.
		/// </summary>
		/// <param name="name">Name of the operation resource queried for</param>
		/// <param name="behavior">
		/// Caching behavior of the object:
		/// <para>None: No caching is performed whatsoever</para>
		/// <para>Normal: Object will be cached if not already in the cache, and will be returned from cache in next read</para>
		/// <para>Overwrite: Object will always be cached</para>
		/// <para>CacheOnly: Object will only be cached (default value)</para>
		/// </param>
		/// <param name="access">
		/// Cache access intent:
		/// <para>None: No caching behavior is to be performed</para>
		/// <para>Read: Intent is only to read object! (default)</para>
		/// <para>Modify: Intent is to read and/or modify object, and thus confirming a read lock is kept on object retrieved</para>
		/// </param>
		/// <returns>An operation resource with the same name as specified</returns>
		/// <exception cref="RestAccessDeniedException">Thrown if the current context does not have access to the requested resource</exception>
		public Context Get(string name, CacheBehavior behavior, CacheAccess access) => Get(EnvironmentContext.Current, name, behavior, access);

		/// <summary>
		/// Method used for resource "Create, Read, Update, Delete" select by resource "Name"
		/// </summary>
		/// <param name="context">Context by which performs process</param>
		/// <param name="name">Name of the operation resource queried for</param>
		/// <param name="behavior">
		/// Caching behavior of the object:
		/// <para>None: No caching is performed whatsoever</para>
		/// <para>Normal: Object will be cached if not already in the cache, and will be returned from cache in next read</para>
		/// <para>Overwrite: Object will always be cached</para>
		/// <para>CacheOnly: Object will only be cached (default value)</para>
		/// </param>
		/// <param name="access">
		/// Cache access intent:
		/// <para>None: No caching behavior is to be performed</para>
		/// <para>Read: Intent is only to read object! (default)</para>
		/// <para>Modify: Intent is to read and/or modify object, and thus confirming a read lock is kept on object retrieved</para>
		/// </param>
		/// <returns>An operation resource with the same name as specified</returns>
		/// <exception cref="RestAccessDeniedException">Thrown if the current context does not have access to the requested resource</exception>
		public Context Get(EnvironmentContext context, string name, CacheBehavior behavior, CacheAccess access)
		{
			var result = cache.Get(DAL.Contexts.Get(parent, name, behavior, access));
			switch (result)
			{
				case null:
					return null;

				default:
					if (!result.Authorized(context, Strings.elr("UqtnLxr1EKM2EvUaSbzzQQ((")))
						throw new RestAccessDeniedException();
					return result;
			}
		}

		/// <summary>
		/// List cache types entire system
		/// </summary>
		/// <param name="context">Environmental context of the calling process</param>
		/// <param name="behavior">
		/// Caching behavior of the object:
		/// <para>None: No caching is performed whatsoever</para>
		/// <para>Normal: Object will be cached if not already in the cache, and will be returned from cache in next read</para>
		/// <para>Overwrite: Object will always be cached</para>
		/// <para>CacheOnly: Object will only be cached (default value)</para>
		/// </param>
		/// <param name="access">
		/// Cache access intent:
		/// <para>None: No caching behavior is to be performed</para>
		/// <para>Read: Intent is only to read object! (default)</para>
		/// <para>Modify: Intent is to read and/or modify object, and thus confirming a read lock is kept on object retrieved</para>
		/// </param>
		/// <returns>Enumerator with all cache unit objects that the calling process has access to; null if none is found</returns>
		public override IEnumerable<Context> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			foreach (var e in Authorized(context, Strings.elr("UqtnLxr1EKM2EvUaSbzzRg(("), cache.List(DAL.Contexts.List(parent, behavior, access))))
				yield return e;
		}

		/// <summary>
		/// Resolve filter statement for the specified session on the contexts defined in this class, and this class only.
		/// This method will not attempt resolution on more specific/generic scopes, use ContextBundle if this is desired.
		/// </summary>
		/// <param name="session">RestEntry containing the session to be matched against all the specified filters</param>
		/// <param name="behavior">
		/// Caching behavior of the object:
		/// <para>None: No caching is performed whatsoever</para>
		/// <para>Normal: Object will be cached if not already in the cache, and will be returned from cache in next read</para>
		/// <para>Overwrite: Object will always be cached</para>
		/// <para>CacheOnly: Object will only be cached (default value)</para>
		/// <para>ReadCache: Object will only be read from cache, and if not found return null</para>
		/// </param>
		/// <returns>An enumerator of scripts that the specified session matches the resolution statements of</returns>
		public IEnumerable<Context> Resolve(RestEntry session, CacheBehavior behavior = CacheBehavior.Default)
		{
			var l = new List<Context>(cache.List(DAL.Contexts.List(parent, behavior, CacheAccess.Read)));
			l.Sort((x, y) => x.Priority.CompareTo(y.Priority));

			foreach (var e in l)
			{
				if (!e.Enabled)
					continue;
				try
				{
					if (!e.Match(session))
						continue;
				}
				catch (Exception ex)
				{
					LogManager.Write(LogLevel.Critical, Strings.elr("UqtnLxr1EKM2EvUaSbzzQA(("), e.Name, ex);
					continue;
				}
				yield return e;
			}
		}
	}
}
