/*
 * Reads and writes variables scoped to branches, answering reads either straight from
 * syst_variables or from a cached map keyed by branch and then by case-insensitive variable name.
 * A CacheSynchronizer keeps that map by calling Synchronize, which asks the server for changes
 * since the last known version and applies them to a copy, or rebuilds the map when the server
 * reports no incremental sync. Get and List treat the first parent as the requested branch and
 * search the rest in order, turning values found on later parents into inherited copies owned by
 * that branch. Set and Unset go through stored procedures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	public static class Variables
	{
		private static long version=0;
		private static readonly CacheSynchronizer<Dictionary<Guid, Dictionary<string, Variable>>> sync = new CacheSynchronizer<Dictionary<Guid, Dictionary<string, Variable>>>(Synchronize);
		private static readonly string QRY_SCHEMA = "SELECT sysvar_id,sysvar_sysbranch_id,sysvar_value,sysvar_timestamp FROM syst_variables WHERE sysvar_sysbranch_id IN ({0}) AND NOT sysvar_deleted";
		private static readonly string QRY_SCHEMA_ID = "SELECT sysvar_id,sysvar_sysbranch_id,sysvar_value,sysvar_timestamp FROM syst_variables WHERE sysvar_sysbranch_id IN ({0}) AND sysvar_id=@id AND NOT sysvar_deleted";
		private static readonly string UPD_SCHEMA = "SELECT t.sysvar_id,t.sysvar_sysbranch_id,t.sysvar_value,m.Modification from SYST_VARIABLES_MODLIST(@sync) m LEFT OUTER JOIN syst_variables t ON m.sysvar_id=t.sysvar_id AND m.sysvar_sysbranch_id=t.sysvar_sysbranch_id ORDER BY sysvar_id";
		/// <summary>
		/// Inside an active CacheScope the map is fetched through the scope under the "Variables"
		/// key; otherwise the synchronizer is asked directly.
		/// </summary>
		private static Dictionary<Guid, Dictionary<string, Variable>> UpdateCache(CacheBehavior behavior) => CacheScope.Current?.Get("Variables", ref behavior, () => sync.Value(ref behavior)) ?? sync.Value(behavior);
		public static void Set(Variable data)
		{
			const string query = "EXECUTE SYSP_VARIABLE_SET @variable,@branch,@value";
			// A null Value is sent as DBNull so the procedure receives SQL NULL.
			Database.Execute(query, new SqlParameter("@variable", data.ID), new SqlParameter("@branch", data.Parent), new SqlParameter("@value", data.Value ?? (object)DBNull.Value));
			data.Inherited = false;
			data.ObjectVersion = 0;
			data.Commit();
		}
		public static Variable Get(ICollection<Guid> parents, string id, CacheBehavior behavior, CacheAccess access)
		{
			CacheScope.Process(ref behavior, ref access);
			// The first parent is the branch being read, so parents must not be empty.
			var branch = parents.First();
			if (behavior == CacheBehavior.Bypass)
            {
				// Parent GUIDs are formatted into the IN list, while the variable id travels as a
				// parameter.
				using (var sr = Database.Query(string.Format(QRY_SCHEMA_ID, QueryBuilder.FormatArray(parents)), QueryHint.Default, new SqlParameter("@id", id)))
				{
					if (sr.Read())
						return Get(sr, branch, access);
				}
				return null;
            }
			var data = UpdateCache(behavior);
			// The first parent holding the id wins, so earlier entries shadow later ones.
			foreach (var parent in parents)
			{
				if (data.TryGetValue(parent, out var delta) && delta.TryGetValue(id, out var v))
				{
					if (parent.Equals(branch))
						return v.Instance<Variable>(access);
					// A hit on an ancestor is copied with Parent set to the requested branch and
					// Inherited true, so the cached entry keeps its own branch.
					Variable tdata = new Variable(v.ID) { Inherited = true, Parent=branch, Value = v.Value, ObjectVersion = v.ObjectVersion };
					return tdata.Instance<Variable>(access);
				}
			}
			return null;
		}
		public static IEnumerable<Variable> List(ICollection<Guid> parents, CacheBehavior behavior, CacheAccess access)
		{
			CacheScope.Process(ref behavior, ref access);
			var branch = parents.First();
			if (behavior == CacheBehavior.Bypass)
            {
				using (var sr = Database.Query(string.Format(QRY_SCHEMA, QueryBuilder.FormatArray(parents)), QueryHint.Default))
					while (sr.Read())
						yield return Get(sr, branch, access);
				yield break;
            }
			// Keys compare case-insensitively, so "Color" on one parent and "COLOR" on another
			// count as one variable.
			var cdata = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
			var data = UpdateCache(behavior);
			foreach (var parent in parents)
			{
				if (parent.Equals(branch))
				{
					if (data.TryGetValue(parent, out var delta))
						foreach (var d in delta)
							cdata[d.Key] = d.Value;
				}
				else if (data.TryGetValue(parent, out var delta))
					foreach (var d in delta)
						if (!cdata.ContainsKey(d.Key))
							cdata[d.Key] = new Variable(d.Value.ID) { Inherited=true, Parent = branch, Value = d.Value.Value, ObjectVersion = d.Value.ObjectVersion };
			}
			foreach (var v in cdata)
				yield return v.Value.Instance<Variable>(access);
		}
		private static Variable Get(SqlDataReader reader, Guid branch, CacheAccess access)
		{
			// Marked inherited when the row belongs to a branch other than the requested one.
			var r = new Variable(reader.GetString(0)) { Parent = branch, Inherited = reader.GetGuid(1)!=branch };
			r.Value =  reader.IsDBNull(2) ? null : reader.GetString(2);
			r.ObjectVersion = reader.GetTimestamp(3);
			return r.InstanceSelf<Variable>(access);
		}
		private static Dictionary<Guid, Dictionary<string, Variable>> Copy(Dictionary<Guid, Dictionary<string, Variable>> data)
		{
			var copy = new Dictionary<Guid, Dictionary<string, Variable>>(data.Count);
			foreach (var d in data)
				copy[d.Key] = new Dictionary<string, Variable>(d.Value, StringComparer.OrdinalIgnoreCase);
			return copy;
		}
		private static Dictionary<Guid, Dictionary<string, Variable>> Synchronize(object state, Dictionary<Guid, Dictionary<string, Variable>> data)
		{
			// Without a cached map the version sent is 0, so the whole table comes back.
			using (var reader = Database.Query(UPD_SCHEMA, default(QueryHint), QueryOptions.None, new SqlParameter("@sync", data!=null ? version : 0L)))
			{
				if (!reader.Read())
					throw new DalUnexpectedException("Missing synchronization header.");
				version = reader.GetInt64(0);
				// The header's flag allows incremental updates only when there is an existing map
				// to build on.
				bool sync = reader.GetBoolean(1) && data != null;
				if (!reader.NextResult())
				{
					version = 0;
					throw new DalUnexpectedException("Missing synchronization data.");
				}
				int i = 0;
				while (reader.Read())
				{
					if (i ++== 0)
						data = sync ? Copy(data) : new Dictionary<Guid, Dictionary<string, Variable>>(data!=null ? data.Count : 0);
					var id = reader.GetString(0);
					var parent = reader.GetGuid(1);
					// The first character of Modification selects the action: 'I' or 'U' upserts,
					// anything else deletes.
					switch (reader.GetString(2)[0])
					{
						case 'I':
						case 'U':
							if (!data.TryGetValue(parent, out var delta))
								data[parent] = delta = new Dictionary<string, Variable>(1, StringComparer.OrdinalIgnoreCase);
							delta[id] = new Variable(id) { Parent = parent,  Value = reader.IsDBNull(3) ? null : reader.GetString(3), ObjectVersion = reader.GetTimestamp(4) };
							break;
						case 'D':
						default:
							if (data.TryGetValue(parent, out var gdelta))
							{
								gdelta.Remove(id);
								// Emptied branches are removed so a branch missing from the map
								// means it has no variables.
								if (gdelta.Count == 0)
									data.Remove(parent);
							}
							break;
					}

				}
				if (i == 0 && !sync)
					data = new Dictionary<Guid, Dictionary<string, Variable>>();
			}
			return data;
		}
		public static bool Unset(Guid parent, string id)
		{
			const string query = "EXECUTE SYSP_VARIABLE_UNSET @branch,@variable";
			// True when the procedure reports at least one affected row.
			return Database.Execute(query, new SqlParameter("@branch", parent), new SqlParameter("@variable", id)) > 0;
		}
	}
}
