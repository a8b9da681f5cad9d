/*
 * Provides zone-scoped access to sessions, with one Sessions instance per zone id shared through a
 * singleton lookup. Lookups go to the data layer and then through one static entity cache shared
 * by all zones, which turns data records into Session objects. Results whose parent zone differs
 * from this set's zone are discarded.
 */
using System;
using Galdezo.Cache;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	public class Sessions : EntitySet<Guid, Session>
	{
		/// <summary>
		/// One cache for every zone, built with the arguments 4*60*60 and 256.
		/// </summary>
		private static readonly EntityCache<Guid, DAL.Session, Session> sessionCache = new EntityCache<Guid, DAL.Session, Session>(4 * 60 * 60, 256);

		private readonly Guid parent;


		internal static Sessions Resolve(Guid parent)
		{
			return Common.Singleton<Guid, Sessions>.Instance(parent, (g) => new Sessions(g));
		}



		protected override IEntity Parent
		{
			get { return Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, parent, CacheBehavior.Default, CacheAccess.Read); }
		}






		private Sessions(Guid parent)
		{
			this.parent = parent;
		}


		/// <summary>
		/// Delegates to Session.Create and stores nothing; InternalCommit adds the record once the
		/// new session is committed.
		/// </summary>
		public Session Create(Zone zone, EnvironmentType environment)
		{
			return Session.Create(zone, environment);
		}

		public Session Create(Workspace workspace, User user, EnvironmentType environment)
		{
			return Session.Create(workspace, user, environment);
		}

		public Session Create(Device device)
		{
			return Session.Create(device);
		}


		/// <summary>
		/// Loads a combined record holding the main session, a local device session and the
		/// device's own session. If the record is missing, belongs to another zone or has a type
		/// code other than 16, all three outputs are set to null.
		/// </summary>
		internal void Get(EnvironmentContext context, Guid id, CacheBehavior behavior, ref Session session, out DeviceSession deviceSession, out Session deviceSessionSession)
		{
			var combined = DAL.Sessions.Get(id, behavior);

			if (combined == null || combined.Session.Parent != parent || combined.Session.Type != 16)
			{
				session = null;
				deviceSession = null;
				deviceSessionSession = null;
				return;
			}

			session = sessionCache.Get(combined.Session);
			deviceSession = DeviceSessions.Get(combined.Local);
			deviceSessionSession = sessionCache.Get(combined.Device);
		}



		/// <summary>
		/// Sessions are looked up by their id only; the data layer keeps no list of them.
		/// </summary>
		public override global::System.Collections.Generic.IEnumerable<Session> List(EnvironmentContext context, CacheBehavior behavior, CacheAccess access)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Applies no zone check, so it can return a session from any zone.
		/// </summary>
		internal static Session GetAny(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
		{
			return sessionCache.Get(DAL.Sessions.Get(id, behavior, access));
		}

		public override Session Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
		{
			var data = DAL.Sessions.Get(id, behavior, access);

			if (data == null)
				return null;

			var s = sessionCache.Get(data);

			// A session from another zone is treated as not found rather than as an error.
			if (s == null || s.ParentID != parent)
				return null;

			return s;
		}


		/// <summary>
		/// Clean the sessions of all zones.
		/// </summary>
		internal static void CleanAll(int hours)
		{
			// A null zone removes old sessions across all zones; Clean below passes this set's
			// zone instead.
			DAL.Sessions.Clean(hours, null);
		}

		public void Clean(int hours)
		{
			DAL.Sessions.Clean(hours, parent);
		}

	}
}
