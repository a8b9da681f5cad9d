/*
 * Keeps Session rows in SQL Server and a cache of combined session objects keyed by session ID,
 * built from a session row plus its device session and its device-session row. Reads through the
 * cache go to FetchSession, which refreshes an existing cached object rather than rebuilding it.
 * Writes that change the database (Modify, Remove) expire the cache entry afterwards. Each public
 * call first asks CacheScope.Process for the query options it passes to Database.
 */
#pragma warning disable 1591

using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	#region Session

	public static class Sessions
	{
		/// <summary>
		/// FetchSession is the loader for this cache; its second argument is treated as the
		/// previously cached value, or null when there is none.
		/// </summary>
		private static readonly Galdezo.Cache.CacheProvider<global::System.Guid, CombinedSession> mCacheProvider = new Galdezo.Cache.CacheProvider<global::System.Guid, CombinedSession>(FetchSession);

		#region Constants

		/// <summary>
		/// The trailing SELECT returns the CreatedAt and RefreshedAt values that the database
		/// assigned to the new row, so Add can copy them back onto the object.
		/// </summary>
		private static readonly string cAdd = "INSERT INTO [Session] ([ID], [Parent], [Type], [Entity], [Settings]) VALUES (@ID, @Parent, @Type, @Entity, @Settings); SELECT [CreatedAt], [RefreshedAt] FROM [Session] WHERE [ID]=@ID" + global::System.Environment.NewLine;
		/// <summary>
		/// Two result sets: the session row, then its device session and device-session row. The
		/// second set is only returned where session and device refreshed-at equal the passed
		/// parameters and the session type is not 6.
		/// </summary>
		private static readonly string cFilterSingle = "SELECT [Session].[RefreshedAt], [Session].[Parent], [Session].[Type], [Session].[Entity], [Session].[Settings], [Session].[CreatedAt] FROM [Session] WHERE [Session].[ID]=@ID; SELECT [Device].[ID], [Device].[RefreshedAt], [Device].[Parent], [Device].[Type], [Device].[Entity], [Device].[Settings], [Device].[CreatedAt], [DeviceSession].[ID], [DeviceSession].[Parent], [DeviceSession].[SessionID], [DeviceSession].[UserName], [DeviceSession].[RemoteIP], [DeviceSession].[Language], [DeviceSession].[ParentSession], [DeviceSession].[RefreshedAt] FROM [Session] INNER JOIN [Device] ON [Session].[Parent]=[Device].[ID] LEFT OUTER JOIN [DeviceSession] ON [DeviceSession].[SessionID]=[Session].[ID] WHERE [Session].[ID]=@ID AND @SessionRefreshedAt=[Session].[RefreshedAt] AND [Session].[Type]!=6 AND @DeviceRefreshedAt=[Device].[RefreshedAt]" + global::System.Environment.NewLine;
		private static readonly string cGetSingle = "SELECT [Parent], [Type], [Entity], [Settings], [CreatedAt], [RefreshedAt] FROM [Session] WHERE [ID]=@ID" + global::System.Environment.NewLine;
		private static readonly string cRefresh = "UPDATE [Session] SET [RefreshedAt]=GETUTCDATE() WHERE [ID]=@ID" + global::System.Environment.NewLine;
		private static readonly string cModify = "UPDATE [Session] SET {0} WHERE [ID]=@ID" + global::System.Environment.NewLine;
		private static readonly string cRemove = "DELETE FROM [Session] WHERE [ID]=@ID" + global::System.Environment.NewLine;
		/// <summary>
		/// Rows are matched on the device's Parent column, not the session's own Parent, so the
		/// optional parent filter selects sessions by the device's owner.
		/// </summary>
		private static readonly string cClean = "DELETE TOP (@Count) [Session] OUTPUT [deleted].[ID], [deleted].[Parent], [deleted].[Type] FROM [Session] INNER JOIN [Device] ON [Session].[Parent]=[Device].[ID] WHERE [Session].[RefreshedAt]<DATEADD(hour, -@Hours, GETUTCDATE()) AND (@Parent IS NULL OR [Device].[Parent]=@Parent)" + global::System.Environment.NewLine;

		#endregion
		#region Helper Methods

		private static CombinedSession FetchSession(global::System.Guid pID, CombinedSession pData)
		{
			var queryOptions = Galdezo.DAL.QueryOptions.None;

			// Scope options are only taken for a fresh load; revalidating a cached object queries
			// with QueryOptions.None.
			if (pData == null)
				Galdezo.DAL.CacheScope.Process(out queryOptions);

			using (var reader = Galdezo.DAL.Database.Query(cFilterSingle, Galdezo.DAL.QueryHint.Default, queryOptions | Galdezo.DAL.QueryOptions.None,
				new global::System.Data.SqlClient.SqlParameter("@ID", pID),
				new global::System.Data.SqlClient.SqlParameter("@SessionRefreshedAt", (object)pData?.Session?.RefreshedAt ?? global::System.DBNull.Value),
				new global::System.Data.SqlClient.SqlParameter("@DeviceRefreshedAt", (object)pData?.Device?.RefreshedAt ?? global::System.DBNull.Value)))
			{
				if (reader.Read())
				{
					if (pData == null)
						pData = new CombinedSession();

					var sessionRefreshedAt = reader.GetDateTimeUtc(0);

					// Check session
					if (pData.Session == null || pData.Session.RefreshedAt != sessionRefreshedAt)
						pData.Session = new Session(pID) { Parent = reader.GetGuid(1), Type = reader.GetByte(2), Entity = reader.GetGuid(3), Settings = reader.GetString(4), CreatedAt = reader.GetDateTimeUtc(5), RefreshedAt = sessionRefreshedAt, ObjectVersion = (ulong)sessionRefreshedAt.Ticks };

					// Check device session
					if (pData.Session.Type != 6 && reader.NextResult() && reader.Read())
					{
						var deviceID = reader.GetGuid(0);
						var deviceRefreshedAt = reader.GetDateTimeUtc(1);

						// The device object is replaced when the row names another device or its
						// refreshed-at differs.
						if (pData?.Device == null || !pData.Device.ID.Equals(deviceID) || pData.Device.RefreshedAt != deviceRefreshedAt)
							pData.Device = new Session(deviceID) { Parent = reader.GetGuid(2), Type = reader.GetByte(3), Entity = reader.GetGuid(4), Settings = reader.GetString(5), CreatedAt = reader.GetDateTimeUtc(6), RefreshedAt = deviceRefreshedAt, ObjectVersion = (ulong)deviceRefreshedAt.Ticks };

						// The device-session object is rebuilt on every successful read; nullable
						// columns map to null rather than throwing.
						pData.Local = new DeviceSession(reader.GetGuid(7)) { Parent = reader.GetGuid(8), Session = pID, SessionID = reader.GetInt32(9), UserName = reader.IsDBNull(10) ? null : reader.GetString(10), RemoteIP = reader.IsDBNull(11) ? null : reader.GetString(11), Language = reader.IsDBNull(12) ? null : reader.GetString(12), ParentSession = reader.IsDBNull(13) ? (global::System.Guid?)null : reader.GetGuid(13), ObjectVersion = reader.GetTimestamp(14) };
					}
					else
					{
						pData.Local = null;
						pData.Device = null;
					}
				}
				else
					pData = null;
			}

			return pData;
		}

		#endregion
		#region Add

		public static void Add(Session data)
		{
			Galdezo.DAL.QueryOptions queryOptions;

			Galdezo.DAL.CacheScope.Process(out queryOptions);

			try
			{
				using (var reader = Galdezo.DAL.Database.Query(cAdd, Galdezo.DAL.QueryHint.Default, queryOptions, 
					new global::System.Data.SqlClient.SqlParameter("@ID", data.ID),
					new global::System.Data.SqlClient.SqlParameter("@Parent", data.Parent),
					new global::System.Data.SqlClient.SqlParameter("@Type", data.Type),
					new global::System.Data.SqlClient.SqlParameter("@Entity", data.Entity),
					new global::System.Data.SqlClient.SqlParameter("@Settings", data.Settings)))
				{
					// No row back from the trailing SELECT is reported as a duplicate; SQL errors
					// are converted by Database.RaiseException instead.
					if (!reader.Read())
						throw new Galdezo.DAL.DalDuplicateException();

					data.CreatedAt = reader.GetDateTimeUtc(0);
					data.RefreshedAt = reader.GetDateTimeUtc(1);
				}
			}
			catch (global::System.Data.SqlClient.SqlException ex)
			{
				throw Galdezo.DAL.Database.RaiseException(ex);
			}

			// The version is derived from the database RefreshedAt, the same way FetchSession
			// derives it, so a newly added object and a later fetched one agree.
			data.ObjectVersion = (ulong)data.RefreshedAt.Ticks;
		}

		#endregion
		#region Get

		/// <summary>
		/// Get data object.
		/// </summary>
		/// <param name="id">ID of the data object.</param>
		/// <param name="behavior">Cache behavior.</param>
		public static CombinedSession Get(global::System.Guid id, Galdezo.Cache.CacheBehavior behavior) => mCacheProvider.GetOrAdd(id, behavior);

		/// <summary>
		/// Process may change behavior and access by reference, so the branch below tests the
		/// adjusted value. Bypass reads the single row straight from the database; otherwise the
		/// session part of the cached combined object is returned.
		/// </summary>
		public static Session Get(global::System.Guid id, Galdezo.Cache.CacheBehavior behavior, Galdezo.Cache.CacheAccess access)
		{
			Galdezo.DAL.QueryOptions queryOptions;

			Galdezo.DAL.CacheScope.Process(ref behavior, ref access, out queryOptions);

			if (behavior == Galdezo.Cache.CacheBehavior.Bypass)
			{
				using (var reader = Galdezo.DAL.Database.Query(cGetSingle, Galdezo.DAL.QueryHint.Default, queryOptions | Galdezo.DAL.QueryOptions.None, new global::System.Data.SqlClient.SqlParameter("@ID", id)))
				{
					if (reader.Read())
					{
						var item = new Session(id) { Parent = reader.GetGuid(0), Type = reader.GetByte(1), Entity = reader.GetGuid(2), Settings = reader.GetString(3), CreatedAt = reader.GetDateTimeUtc(4), RefreshedAt = reader.GetDateTimeUtc(5), ObjectVersion = (ulong)reader.GetDateTimeUtc(5).Ticks };
						return item.InstanceSelf<Session>(access);
					}

					return null;
				}
			}
			else
			{
				var combinedItem = mCacheProvider.GetOrAdd(id, behavior);

				// A non-null combined object from FetchSession always has Session set, so only the
				// combined object itself needs the null check.
				return combinedItem?.Session.Instance<Session>(access);
			}
		}

		#endregion
		#region Refresh

		/// <summary>
		/// Sets RefreshedAt to the server's UTC time immediately; DeferRefresh runs the same
		/// statement through Database.DeferExecute instead. Neither expires the cache entry.
		/// </summary>
		public static void Refresh(global::System.Guid id)
		{
			Galdezo.DAL.QueryOptions queryOptions;

			Galdezo.DAL.CacheScope.Process(out queryOptions);
			Galdezo.DAL.Database.Execute(cRefresh, queryOptions, new global::System.Data.SqlClient.SqlParameter("@ID", id));
		}

		public static void DeferRefresh(global::System.Guid id)
		{
			Galdezo.DAL.QueryOptions queryOptions;

			Galdezo.DAL.CacheScope.Process(out queryOptions);
			Galdezo.DAL.Database.DeferExecute(cRefresh, queryOptions, new global::System.Data.SqlClient.SqlParameter("@ID", id));
		}

		#endregion
		#region Modify

		/// <summary>
		/// Only Settings, Type and Entity are written; other changed field names are ignored. With
		/// no changes at all, only a deferred refresh is issued.
		/// </summary>
		public static void Modify(Session data)
		{
			var fieldNames = data.Changed();

			// Check if only refresh is necessary...
			if (fieldNames.Count == 0)
			{
				DeferRefresh(data.ID);

				return;
			}

			// The {0} placeholder in cModify receives the assignments added below, with @ID as the
			// row key.
			var queryBuilder = new Galdezo.DAL.QueryBuilder(cModify, new global::System.Data.SqlClient.SqlParameter("@ID", data.ID));

			if (fieldNames.Contains("Settings"))
				queryBuilder.AddValue("Settings", data.Settings);

			if (fieldNames.Contains("Type"))
				queryBuilder.AddValue("Type", data.Type);

			if (fieldNames.Contains("Entity"))
				queryBuilder.AddValue("Entity", data.Entity);

			Galdezo.DAL.QueryOptions queryOptions;

			Galdezo.DAL.CacheScope.Process(out queryOptions);

			// Update the database and check if anything has been modified at all
			if (Galdezo.DAL.Database.Execute(queryBuilder.ToString(), queryOptions, queryBuilder.Parameters) == 0)
				return;

			mCacheProvider.Expire(data.ID);

			// Commit runs only after the database update and cache expiry succeed.
			data.Commit();
		}

		#endregion
		#region Remove

		public static bool Remove(global::System.Guid id)
		{
			Galdezo.DAL.QueryOptions queryOptions;

			Galdezo.DAL.CacheScope.Process(out queryOptions);

			// The cache entry is expired only when a row was actually deleted; the result tells
			// whether one was.
			if (Galdezo.DAL.Database.Execute(cRemove, queryOptions, new global::System.Data.SqlClient.SqlParameter("@ID", id)) > 0)
			{
				mCacheProvider.Expire(id);

				return true;
			}

			return false;
		}

		#endregion
		#region Clean

		/// <summary>
		/// Remove old sessions from database..
		/// </summary>
		/// <param name="hours">Remove all sessions where the RefreshedAt field is older than the specified amount.</param>
		/// <param name="parent">The parent device associated with the session.</param>
		public static bool Clean(int hours, global::System.Guid? parent = null)
		{
			Galdezo.DAL.QueryOptions queryOptions;

			Galdezo.DAL.CacheScope.Process(out queryOptions);

			// Returns true when at least one session was deleted. A null parent is sent as DBNull,
			// which disables the device-parent filter in the query.
			return (Galdezo.DAL.Database.Execute(cClean, queryOptions | Galdezo.DAL.QueryOptions.None, 1800, new global::System.Data.SqlClient.SqlParameter("@Hours", hours), new global::System.Data.SqlClient.SqlParameter("@Parent", (object)parent ?? global::System.DBNull.Value)) > 0);
		}

		#endregion
	}

	#endregion
}
