using System;
using Galdezo.DAL;
using System.Collections.Generic;
using System.Data.SqlClient;
using Galdezo.Cache;

namespace Galdezo.Server.DAL
{
	/// <summary>
	/// Provides database access for IdentityProvider objects
	/// </summary>
	public static class IdentityProviders
	{
		/// <summary>
		/// The version stamp of the cache.
		/// </summary>
		private static long databaseVersion;

		/// <summary>
		/// Returns a dictionary of all local data objects.
		/// </summary>
		private static readonly CacheSynchronizer<Dictionary<Guid, IdentityProvider>> synchronizer =
			new CacheSynchronizer<Dictionary<Guid, IdentityProvider>>(Synchronize);

		/// <summary>
		/// SQL statement that inserts a new row.
		/// </summary>
		private static readonly string insertStatement = @"
INSERT INTO IdentityProviders (
	ID,
	Parent,
	Name,
	Type,
	Enabled,
	Description,
	Settings
) VALUES (
	@ID,
	@Parent,
	@Name,
	@Type,
	@Enabled,
	@Description,
	@Settings
)
";

		/// <summary>
		/// The SQL statement that loads a record with a given native key.
		/// </summary>
		private static readonly string selectStatement =
			"SELECT ID, Parent, Name, Type, Enabled, Description, Settings, rv FROM IdentityProviders WHERE ID=@ID";

		/// <summary>
		/// The SQL statement that loads all records.
		/// </summary>
		private static readonly string listStatement =
			"SELECT ID, Parent, Name, Type, Enabled, Description, Settings, rv FROM IdentityProviders WHERE 0=0";

		/// <summary>
		/// The SQL statement that loads all items since a given version.
		/// </summary>
		private static readonly string synchronizeStatement =
			"SELECT @DBV AS DBV, @NEW AS NEW; SELECT Modification, ID, Parent, Name, Type, Enabled, Description, Settings, rv FROM IdentityProviders WHERE rv > @DBV";

		/// <summary>
		/// SQL statement to update a row.
		/// </summary>
		private static readonly string updateStatement = "UPDATE IdentityProviders WITH (ROWLOCK) SET {0} WHERE ID=@ID";

		/// <summary>
		/// SQL statements that delete a row from the database.
		/// </summary>
		private static readonly string deleteStatement = "DELETE IdentityProviders WITH (ROWLOCK) WHERE ID=@ID";

		/// <summary>
		/// Stores a data object into the database.
		/// </summary>
		/// <param name="data">A data object to save.</param>
		public static void Add(IdentityProvider data)
		{
			QueryOptions options;
			CacheScope.Process(out options);
			Database.Execute(insertStatement, options, new SqlParameter("ID", data.ID), new SqlParameter("Parent", data.Parent), new SqlParameter("Name", data.Name), new SqlParameter("Type", data.Type), new SqlParameter("Enabled", data.Enabled),new SqlParameter("Description", data.Description ?? (object)DBNull.Value),new SqlParameter("Settings", data.Settings ?? (object)DBNull.Value));
			data.ObjectVersion = default(ulong);
			data.Commit();
		}

		/// <summary>
		/// Attempts to load the item for a given primary key.
		/// </summary>
		/// <param name="id">The primary key to seek for.</param>
		/// <param name="behavior">Object caching behaviour.</param>
		/// <param name="access">Strategy to access cached instance with.</param>
		/// <returns>An instance of the requested object, or null if it was not found.</returns>
		public static IdentityProvider Get(Guid id,CacheBehavior behavior,CacheAccess access)
		{
			QueryOptions options;
			CacheScope.Process(ref behavior, ref access, out options);
			if (behavior == CacheBehavior.Bypass) {
				using (var r = Database.Query(selectStatement, QueryHint.Default, options | QueryOptions.None, new SqlParameter("ID", id))) {
					if (r.Read()) return ReadItem(r,access);
				}
				return null;
			}
			IdentityProvider item;
			if (GetCache(behavior).TryGetValue(id, out item)) return item.Instance<IdentityProvider>(access);
			return null;
		}

		/// <summary>
		/// Returns a simple enumeration of objects which match the given criteria.
		///  </summary>
		/// <param name="parent">The parent to list the objects of.</param>
		/// <param name="behavior">Object caching behaviour.</param>
		/// <param name="access">Strategy to access cached instance with.</param>
		/// <returns>An enumeration of instances.</returns>
		public static IEnumerable<IdentityProvider> List(Guid parent,CacheBehavior behavior,CacheAccess access)
		{
			QueryOptions options;
			CacheScope.Process(ref behavior, ref access, out options);
			if (behavior == CacheBehavior.Bypass) {
				using (var r = Database.Query(listStatement, QueryHint.Default, options | QueryOptions.None, new SqlParameter("Parent", parent))) {
					while (r.Read()) {
						var item = ReadItem(r, access);
						if (!parent.Equals(item.Parent)) continue;
						yield return item;
					}
				}
				yield break;
			}
			var items = GetCache(behavior);
			var id = parent;
			foreach (var item in items.Values) {
				if (!id.Equals(item.Parent)) continue;
				yield return item.Instance<IdentityProvider>(access);
			}
		}

		/// <summary>
		/// Loads the current cache dictionary.
		/// </summary>
		/// <param name="behavior">Object caching behaviour.</param>
		/// <returns>A dictionary.</returns>
		private static Dictionary<Guid, IdentityProvider> GetCache(CacheBehavior behavior)
		{
			Dictionary<Guid, IdentityProvider> items;
			while ((items = CacheScope.Current?.Get<Dictionary<Guid, IdentityProvider>>("{21210095-315D-4559-97A7-1CD32A44AF34}", ref behavior, () => synchronizer.Value(ref behavior))) == null) {
				items = synchronizer.Value(behavior);
				break;
			}
			return items;
		}

		/// <summary>
		/// To be invoked from an SqlDataReader instance pointing to a row containing all fields
		/// to fill the data object with.
		/// </summary>
		/// <param name="reader">The data reader.</param>
		/// <param name="access">The instance flags to use.</param>
		/// <returns>A filled data object.</returns>
		private static IdentityProvider ReadItem(SqlDataReader reader, CacheAccess access)
		{
			var item = new IdentityProvider(reader.GetGuid(0)) {
				Parent = reader.GetGuid(1),
				Name = reader.GetString(2),
				Type = reader.GetString(3),
				Enabled = reader.GetBoolean(4),
			};
			item.Description = !reader.IsDBNull(5) ? reader.GetString(5) : null;
			item.Settings = !reader.IsDBNull(6) ? reader.GetString(6) : null;
			item.ObjectVersion = reader.GetTimestamp(7);
			return item.InstanceSelf<IdentityProvider>(access);
		}

		/// <summary>
		/// Synchronizes changes from the server to the local instance dictionary.
		/// </summary>
		/// <param name="state">The state object.</param>
		/// <param name="current">The current cache object.</param>
		/// <returns>An alternative cache object to store.</returns>
		private static Dictionary<Guid, IdentityProvider> Synchronize(object state, Dictionary<Guid, IdentityProvider> current)
		{
			QueryOptions options;
			CacheScope.Process(out options);
			var result = current;
			var reader = Database.Query(synchronizeStatement, QueryHint.Default, (options | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None, new SqlParameter("DBV", current != null ? databaseVersion : 0));
			try {
				if (!reader.Read()) throw new DalUnexpectedException("No result set.");
				databaseVersion = reader.GetInt64(0);
				var incremental = reader.GetBoolean(1) && current != null;
				if (!reader.NextResult()) {
					databaseVersion = 0;
					throw new DalUnexpectedException("No second result set available.");
				}
				var count = 0;
				while (reader.Read()) {
					if (count++ == 0) result = incremental ? new Dictionary<Guid, IdentityProvider>(current) : new Dictionary<Guid, IdentityProvider>(current?.Count ?? 0);
					var id = reader.GetGuid(0);
					switch (reader.GetString(1)[0]) {
						case 'I':
						case 'U':
							result[id] = new IdentityProvider(id) {
								Parent = reader.GetGuid(2),
								Name = reader.GetString(3),
								Type = reader.GetString(4),
								Enabled = reader.GetBoolean(5),
								Description = !reader.IsDBNull(6) ? reader.GetString(6) : null,
								Settings = !reader.IsDBNull(7) ? reader.GetString(7) : null,
								ObjectVersion = reader.GetTimestamp(8),
							};
							break;
						default:
						   result.Remove(id);
							break;
					}
				}
				if (count == 0 && !incremental) result = new Dictionary<Guid, IdentityProvider>();
				return result;
			} finally {
				reader?.Dispose();
			}
		}

		/// <summary>
		/// Modifies an existing data object.
		/// </summary>
		/// <param name="data">A data object to save.</param>
		public static void Modify(IdentityProvider data)
		{
			var fields = data.Changed();
			if (fields.Count == 0) return;
			var query = new QueryBuilder(updateStatement, new SqlParameter("ID", data.ID));
			if (fields.Contains("Name")) query.AddValue("Name",  data.Name);
			if (fields.Contains("Enabled")) query.AddValue("Enabled",  data.Enabled);
			if (fields.Contains("Description")) query.AddValue("Description",  data.Description ?? (object)DBNull.Value);
			if (fields.Contains("Settings")) query.AddValue("Settings",  data.Settings ?? (object)DBNull.Value);
			QueryOptions options;
			CacheScope.Process(out options);
			if (Database.Execute(query.ToString(), options, query.Parameters) == 0) return;
			data.Commit();
		}

		/// <summary>
		/// Removes an data object.
		/// </summary>
		/// <param name="id">The ID of the data object to remove.</param>
		/// <returns>True if the object was deleted by the call to this function.</returns>
		public static bool Remove(Guid id)
		{
			QueryOptions options;
			CacheScope.Process(out options);
			return Database.Execute(deleteStatement, options, new SqlParameter("ID", id)) > 0;
		}
	}
}
