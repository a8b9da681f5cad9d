using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;

using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL {
	/// <summary>Logic for dealing with <see cref="Zone"/>.</summary>
	public static class Zones {

		/// <summary>Add a new zone.</summary>
		/// <param name="data">The data of the zone to add.</param>
		public static void Add(Zone data) {
			CacheScope.Process(out var qoptions);
			Database.Execute(_Add, qoptions, new SqlParameter("ID", data.ID), new SqlParameter("Parent", data.Parent), new SqlParameter("Name", data.Name), new SqlParameter("Enabled", data.Enabled), new SqlParameter("VirtualHost", data.VirtualHost), new SqlParameter("Secret", data.Secret), new SqlParameter("Description", data.Description ?? (object)DBNull.Value), new SqlParameter("Certificate", data.Certificate ?? (object)DBNull.Value), new SqlParameter("Settings", data.Settings ?? (object)DBNull.Value));
			data.ObjectVersion = 0UL;
			data.Commit();
		}   //f(Add)

		/// <summary>Fetch data of zone identified by its <paramref name="id"/>.</summary>
		/// <param name="id">The ID of the zone to find.</param>
		/// <param name="behavior">Caching behavior.</param>
		/// <param name="access">Assignment behavior of caching.</param>
		/// <returns>The associated data.</returns>
		public static Zone Get(Guid id, CacheBehavior behavior, CacheAccess access) {
			CacheScope.Process(ref behavior, ref access, out var qoptions);
			if (behavior == CacheBehavior.Bypass) {
				using(var reader = Database.Query(_Get, QueryHint.Default, qoptions|QueryOptions.None, new SqlParameter("ID",id))) {
					if (reader.Read())
						return _Read(reader, access);
				}   //u
			} else {
				var state = _CurrentState(behavior);
				if (state.Entities.TryGetValue(id, out var entity))
					return entity.Instance<Zone>(access);
			}   //if

			return null;
		}   //M:Get(Guid,CacheBehavior,CacheAccess):Zone

		/// <summary>Fetch last login timestamp of a zone identified by its <paramref name="id"/>.</summary>
		/// <param name="id">The ID of the zone to use.</param>
		/// <param name="behavior">Caching behavior.</param>
		/// <returns>The instant of last login or <c>null</c> if never logged in or login times are not included.</returns>
		public static DateTime? GetLastLogin(Guid id, CacheBehavior behavior) {
			CacheScope.Process(ref behavior, out var qoptions);
			if (behavior == CacheBehavior.Bypass)
				return Database.ExecuteScalar<DateTime?>(_GetLastLogin, qoptions|QueryOptions.None, new SqlParameter("ID", id));
			else if (_SynchronizedLoginState(behavior).TryGetValue(id, out var login))
				return login;
			return null;
		}   //M:GetLastLogin(Guid,CacheBehavior):nullableDateTime

		/// <summary>Fetch data of primary zone.</summary>
		/// <param name="behavior">Caching behavior.</param>
		/// <param name="access">Assignment behavior of caching.</param>
		/// <returns>The associated data.</returns>
		public static Zone GetPrimary(CacheBehavior behavior, CacheAccess access) {
			CacheScope.Process(ref behavior, ref access, out var qoptions);
			if (behavior == CacheBehavior.Bypass) {
				using(var reader = Database.Query(_GetPrimary, QueryHint.Default, qoptions|QueryOptions.None)) {
					if (reader.Read())
						return _Read(reader, access);
				}   //u
			} else {
				var state = _CurrentState(behavior).Primary;
				if (state != null)
					return state.Instance<Zone>(access);
			}   //if

			return null;
		}   //M:GetPrimary(CacheBehavior,CacheAccess):Zone

		/// <summary>Resolve a zone by a virtual host it is associated with.</summary>
		/// <param name="virtualHost">The virtual host to find a zone for.</param>
		/// <param name="behavior">Caching behavior.</param>
		/// <param name="access">Assignment behavior of caching.</param>
		/// <returns>The associated data.</returns>
		public static Zone Resolve(string virtualHost, CacheBehavior behavior, CacheAccess access) {
			CacheScope.Process(ref behavior, ref access, out var qoptions);
			if (behavior == CacheBehavior.Bypass) {
				using(var reader = Database.Query(_Resolve, QueryHint.Default, qoptions|QueryOptions.None, new SqlParameter("VirtualHost", virtualHost))) {
					if (reader.Read())
						return _Read(reader, access);
				}   //u
			} else {
				var state = _CurrentState(behavior);
				if (state.Names.TryGetValue(virtualHost, out var id) && state.Entities.TryGetValue(id, out var entity))
					return entity.Instance<Zone>(access);
			}   //if

			return null;
		}   //M:Resolve(string,CacheBehavior,CacheAccess):Zone

		/// <summary>Fetch a list of zones under the parent specified in <paramref name="parent"/>.</summary>
		/// <param name="parent">The ID of the parent zone.</param>
		/// <param name="behavior">Caching behavior.</param>
		/// <param name="access">Assignment behavior of caching.</param>
		/// <returns>The associated data.</returns>
		public static IEnumerable<Zone> List(Guid parent, CacheBehavior behavior, CacheAccess access) {
			CacheScope.Process(ref behavior, ref access, out var qoptions);
			if (behavior == CacheBehavior.Bypass) {
				using(var reader = Database.Query(_List, QueryHint.Default, qoptions|QueryOptions.None, new SqlParameter("Parent",parent))) {
					while (reader.Read())
						yield return _Read(reader, access);
				}   //u
			} else {
				var state = _CurrentState(behavior);
				foreach (var entity in state.Entities.Values) {
					if (parent.Equals(entity.Parent))
						yield return entity.Instance<Zone>(access);
				}   //f
			}   //if
		}   //M:List(Guid,CacheBehavior,CacheAccess):IEnumerable<Zone>

		/// <summary>Execute a SELECT-Statement using the common projection into <see cref="Zone"/>.</summary>
		/// <param name="record">The record to read data from.</param>
		/// <param name="access">Object assignment behavior.</param>
		/// <returns>An instance of <see cref="Zone"/>.</returns>
		private static Zone _Read(SqlDataReader record, CacheAccess access) {
			var instance = new Zone(record.GetGuid(0)) {
				Parent = record.GetGuid(1),
				Name = record.GetString(2),
				Enabled = record.GetBoolean(3),
				VirtualHost = record.GetString(4),
				License = !record.IsDBNull(5) ? record.GetBytes(5) : null,
				Secret = record.GetBytes(6),
				Description = !record.IsDBNull(7) ? record.GetString(7) : null,
				Primary = record.GetBoolean(8),
				Certificate = !record.IsDBNull(9) ? record.GetGuid(9) : default(Guid?),
				Settings = !record.IsDBNull(10) ? record.GetString(10) : null,
				ObjectVersion = record.GetTimestamp(11)
			};
			return instance.InstanceSelf<Zone>(access);
		}   //M:_Read(SqlDataReader,CacheAccess):Zone

		/// <summary>Create an identical copy of the <paramref name="state"/> provided.</summary>
		/// <param name="state">The state to duplicate.</param>
		/// <returns>Deep copy of <paramref name="state"/>.</returns>
		private static _SynchronizedState _DuplicateState(_SynchronizedState state) {
			return new _SynchronizedState {
				Primary = state.Primary,
				Entities = new Dictionary<Guid, Zone>(state.Entities),
				Names = new Dictionary<string, Guid>(state.Names, StringComparer.OrdinalIgnoreCase)
			};
		}   //M:_DuplicateState(_SynchronizedState):_SynchronizedState

		/// <summary>Process a synchronization event.</summary>
		/// <param name="state">The current synchronous state.</param>
		/// <param name="carrier">State carrier with additional relations or <c>null</c>.</param>
		/// <returns>The updated state.</returns>
		private static _SynchronizedState _SynchronizeState(object state, _SynchronizedState carrier) {
			CacheScope.Process(out var qoptions);
			
			_SynchronizedState result = carrier;

			using(var reader = Database.Query(_SynchronLoad, QueryHint.Default, (qoptions|QueryOptions.None|QueryOptions.None)&~QueryOptions.None, new SqlParameter("Revision", carrier!=null?_SynchronizationRevision:0L))) {
				if (!reader.Read())
					throw new DalUnexpectedException("Expected synchronization result containing the global revision.");
				_SynchronizationRevision = reader.GetInt64(0);
				var incremental = reader.GetBoolean(1) && (carrier != null);
				if (!reader.NextResult()) {
					_SynchronizationRevision = 0;
					throw new DalUnexpectedException("Expected to receive a result set containing synchronization data.");
				}   //if

				int readcount = 0;
				while (reader.Read()) {	//sync
					if (readcount++ == 0)	//first row
						result = incremental ? _DuplicateState(carrier) : new _SynchronizedState {Names = new Dictionary<string,Guid>(carrier != null ? carrier.Names.Count : 1, StringComparer.OrdinalIgnoreCase), Entities = new Dictionary<Guid,Zone>(carrier != null ? carrier.Entities.Count : 1 )};
					var id = reader.GetGuid(0);
					switch (reader.GetString(1)[0]) {
						case 'D':
						default: {
								//remove record from state
								if (result.Entities.TryGetValue(id, out var removed)) {
									result.Names.Remove(removed.VirtualHost);
									result.Entities.Remove(id);
								}   //if
								var primary = result.Primary;
								if (primary?.ID.Equals(id) ?? false)
									result.Primary = null;
							}   break;

						case 'I':
						case 'U': {
								//create or update record in state.
								var update = new Zone(id) {
									Parent = reader.GetGuid(2),
									Name = reader.GetString(3),
									Enabled = reader.GetBoolean(4),
									VirtualHost = reader.GetString(5),
									License = !reader.IsDBNull(6) ? reader.GetBytes(6) : null,
									Secret = reader.GetBytes(7),
									Description = !reader.IsDBNull(8) ? reader.GetString(8) : null,
									Primary = reader.GetBoolean(9),
                                    Certificate = !reader.IsDBNull(10) ? reader.GetGuid(10) : default(Guid?),
                                    Settings = !reader.IsDBNull(11) ? reader.GetString(11) : null,
									ObjectVersion = reader.GetTimestamp(12)
								};
								if(!result.Entities.TryGetValue(id, out var original) || !string.Equals(original.VirtualHost, update.VirtualHost, StringComparison.OrdinalIgnoreCase)) {	//only touch when changed; be advised to delegate id resolution.
									if ((original != null) && result.Names.TryGetValue(original.VirtualHost, out var check) && check.Equals(id))
										result.Names.Remove(original.VirtualHost);
									result.Names[update.VirtualHost] = id;
								}   //if
								result.Entities[id] = update;
								if (update.Primary)
									result.Primary = update;
							}	break;
					}   //switch
				}   //w

				if(readcount == 0 && !incremental)	//empty: nothing set! Must not be null.
					result = new _SynchronizedState {
						Names = new Dictionary<string,Guid>(StringComparer.OrdinalIgnoreCase),
						Entities = new Dictionary<Guid, Zone>()
					};
			}   //u
			return result;
		}   //M:_SynchronizeState(Object, _SynchronizedState):_SynchronizedState

		/// <summary>Fetch of login times for the zone specified.</summary>
		/// <returns>A dictionary keyed by zone id carrying last login instant.</returns>
		private static Dictionary<Guid, DateTime?> _SynchronizeLogins(object state, Dictionary<Guid, DateTime?> carrier) {
			CacheScope.Process(out var qoptions);
			var reval = new Dictionary<Guid, DateTime?>();
			using(var reader = Database.Query(_LoginLoad, QueryHint.Default, qoptions|QueryOptions.None|QueryOptions.None, new SqlParameter[] { })) {
				while (reader.Read())
					reval[reader.GetGuid(0)] = reader.GetDateTimeUtc(1);
			}   //u
			return reval;
		}   //M:_SynchronizeLogins(Object, Dictionary<Guid,DateTime?>):Dictionary<Guid,Nullable<DateTime>>

		/// <summary>Associate a license with a zone.</summary>
		/// <param name="id">The ID of the zone to assign the license to.</param>
		/// <param name="license">The license to assign, or <c>null</c> to clear.</param>
		/// <returns>Flag whether the license was assigned; false if invalid.</returns>
		public static bool SetLicense(Guid id, byte[] license) {
			CacheScope.Process(out var qoptions);
			return Database.Execute(_SetLicense, qoptions, new SqlParameter("ID",id), new SqlParameter("License", license != null ? (SqlBinary)license : SqlBinary.Null)) > 0;
		}   //M:SetLicense(Guid,)

		/// <summary>Assign a zone to be primary.</summary>
		/// <param name="id">The ID of the zone to assign as primary.</param>
		/// <returns>Flag whether the zone was assigned; false if invalid.</returns>
		public static bool SetPrimary(Guid id) {
			CacheScope.Process(out var qoptions);
			return Database.Execute(_SetPrimary, qoptions, new SqlParameter("ID", id)) > 0;
		}   //M:SetPrimary(Guid):bool

		/// <summary>Update an existing zone.</summary>
		/// <param name="data">The data to update.</param>
		public static void Modify(Zone data) {
			var changes = data.Changed();
			if(changes.Count == 0)
				return;
			var update = new QueryBuilder(_Modify, new SqlParameter("ID", data.ID));
			if (changes.Contains("Name"))
				update.AddValue("Name", data.Name);
			if (changes.Contains("Enabled"))
				update.AddValue("Enabled", data.Enabled);
			if (changes.Contains("VirtualHost"))
				update.AddValue("VirtualHost", data.VirtualHost);
			if (changes.Contains("Description"))
				update.AddValue("Description", data.Description ?? (object)DBNull.Value);
			if (changes.Contains("Certificate"))
				update.AddValue("Certificate", data.Certificate ?? (object)DBNull.Value);
			if(changes.Contains("Settings"))
				update.AddValue("Settings", data.Settings ?? (object)DBNull.Value);
			CacheScope.Process(out var qoptions);
			if (Database.Execute(update.ToString(), qoptions, update.Parameters) == 0)
				return;
			data.Commit();
		}   //M:Modify(Zone)

		/// <summary>Remove a zone identifier from the database.</summary>
		/// <param name="id">The ID of the zone to remove.</param>
		/// <returns>Flag whether the removal was performed - the zone is still present in case of <c>false</c>.</returns>
		public static bool Remove(Guid id) {
			#region Purge related data.
			Tasks.Clear(id);
			Events.Clear(id);
			#endregion
			CacheScope.Process(out var qoptions);
			return Database.Execute(_Remove, qoptions, 1800, new SqlParameter("ID", id)) > 0;
		}   //M:Remove(Guid)

		#region Query statements

		/// <summary>Query statement to insert record.</summary>
		private const string _Add = @"INSERT INTO [Zones]
	(ID, Parent, Name, Enabled, VirtualHost, Secret, Description, Certificate, Settings)
VALUES
	(@ID, @Parent, @Name, @Enabled, @VirtualHost, @Secret, @Description, @Certificate, @Settings);";

		/// <summary>Query statement to read one record.</summary>
		const string _Get = @"SELECT ID, Parent, Name, Enabled, VirtualHost, License, Secret, Description, Kind, Certificate, Settings, Modified FROM [Zones] WHERE ID = @ID;";

		/// <summary>Query to read single record containing last login timestamp for a specific zone.</summary>
		const string _GetLastLogin = @"SELECT MAX(Z.LastUpdate) FROM Events.ZoneLogins AS Z WHERE Z.Zone = @ID;";

		/// <summary>Query to read single record; requesting the primary zone.</summary>
		const string _GetPrimary = @"SELECT ID, Parent, Name, Enabled, VirtualHost, License, Secret, Description, Kind, Certificate, Settings, Modified FROM [Zones] WHERE Kind = 128;";

		/// <summary>Query to read one matching against its virtual host.</summary>
		const string _Resolve = @"SELECT ID, Parent, Name, Enabled, VirtualHost, License, Secret, Description, Kind, Certificate, Settings, Modified FROM [Zones] WHERE VirtualHost = @VirtualHost;";

		/// <summary>Query to read domain zone identifiers for the zone specified in the <c>@Parent</c> parameter.</summary>
		const string _List = @"SELECT ID, Parent, Name, Enabled, VirtualHost, License, Secret, Description, Kind, Certificate, Settings, Modified FROM [Zones] WHERE Parent = @Parent;";

		/// <summary>Query to process synchronization.</summary>
		const string _SynchronLoad = @"SELECT CONVERT(BigInt,SIN.[Value]),CONVERT(Bit,MIN(CONVERT(Int,SIN.[IsFull]))) FROM [Sync].[Login] AS SIN GROUP BY SIN.[Value]; SELECT S.Target, S.Operation,Z.Parent,Z.Name,Z.Enabled,Z.VirtualHost,Z.License,Z.Secret,Z.Description,Z.Kind,Z.Certificate,Z.Settings,Z.Modified FROM [Sync].[Login] AS S LEFT JOIN [Zones] AS Z ON(Z.ID = S.Target) WHERE S.Value > @Revision ORDER BY S.Value ASC;";

		/// <summary>Query to fetch current state of zone logins for login purpose.</summary>
		const string _LoginLoad = @"WITH L AS(SELECT L.Zone, L.LastUpdate, ROW_NUMBER() OVER (PARTITION BY Zone ORDER BY LastUpdate DESC) AS Rn FROM [Events].[ZoneLogins] AS L) SELECT L.Zone, L.LastUpdate FROM L WHERE (Rn = 1);";

		/// <summary>Query statement to set value of <c>License</c>.</summary>
		const string _SetLicense = @"UPDATE [Zones] SET License=@License WHERE ID = @ID;";

		/// <summary>Query statement to act upon <see cref="SetPrimary"/>.</summary>
		const string _SetPrimary = @"UPDATE [Zones] SET Kind = 128 WHERE ([ID] = @ID); UPDATE [Zones] SET Kind = 0 WHERE ([ID] != @ID) AND (Kind & 128 != 0);";

		/// <summary>Query prefix to alter an existing record.</summary>
		const string _Modify = @"UPDATE [Zones] SET {0} WHERE ID = @ID;";

		/// <summary>Query statement to remove an existing record.</summary>
		const string _Remove = @"
DELETE FROM [Zones] WHERE (ID = @ID) OR (Parent = @ID);
";
		#endregion
		#region State synchronization

		/// <summary>Processing duration for each scan operation upon cached state.</summary>
		const int _SynchronizationTimeout = 5 * 60 * 1000;

		/// <summary>Mask local object carrying the synchronization timestamp to measure changes.</summary>
		static long _SynchronizationRevision = 0;
		/// <summary>The callback to apply changes to the synchronized state.</summary>
		static readonly CacheSynchronizer<_SynchronizedState> _Synchronized = new CacheSynchronizer<_SynchronizedState>(_SynchronizeState);
		/// <summary>One-time callback to process synchronization for a shared storage associated with <see cref="GetLastLogin"/>.</summary>
		static readonly CacheSynchronizer<Dictionary<Guid, DateTime?>> _SynchronizedLogin = new CacheSynchronizer<Dictionary<Guid, DateTime?>>(null, _SynchronizeLogins, _SynchronizationTimeout);

		/// <summary>Reflect current synchronization state.</summary>
		/// <param name="behavior">The caching behavior which controls <see cref="CacheScope"/>.</param>
		/// <returns>A reference to the shared synchronization data.</returns>
		private static _SynchronizedState _CurrentState(CacheBehavior behavior) => CacheScope.Current?.Get<_SynchronizedState>(null, ref behavior, () => _Synchronized.Value(ref behavior)) ?? _Synchronized.Value(behavior);
		/// <summary>Reflect current synchronization state for the <see cref="GetLastLogin"/> relation.</summary>
		/// <param name="behavior">The caching behavior which controls <see cref="CacheScope"/>.</param>
		/// <returns>A reference to the shared synchronization data.</returns>
		private static Dictionary<Guid, DateTime?> _SynchronizedLoginState(CacheBehavior behavior) => CacheScope.Current?.Get<Dictionary<Guid, DateTime?>>(null, ref behavior, () => _SynchronizedLogin.Value(ref behavior)) ?? _SynchronizedLogin.Value(behavior);

		class _SynchronizedState {

			internal Zone Primary;

			/// <summary>Current state of mapping virtual host to identifiers.</summary>
			internal Dictionary<string, Guid> Names;

			/// <summary>Current state of known entities.</summary>
			internal Dictionary<Guid, Zone> Entities;
		}   //_SynchronizedState
		
		#endregion
	}   //class Zones
}   //ns:Galdezo.Server.DAL
