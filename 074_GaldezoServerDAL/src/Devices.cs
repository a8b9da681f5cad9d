/*
 * Reads and writes device records in SQL Server and keeps an in-memory dictionary of all devices,
 * keyed by ID, that is refreshed incrementally from a change log. Every public method first calls
 * CacheScope.Process to get query options, and Get and List may also have their cache behavior and
 * access adjusted by it. With Bypass, reads go straight to the database through read; otherwise
 * they use cacheGet, which prefers the current CacheScope and falls back to the shared
 * synchronizer. The synchronizer calls Synchronized, which merges change rows into a copy of the
 * previous dictionary and records the change-log timestamp in a static field used by the next
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	public static class Devices
	{
		#region Attributes

		/// <summary>
		/// Change-log timestamp stored by the last Synchronized call and sent back on the next one;
		/// it is set to 0 when the change result set is missing. It is static, so one value is
		/// shared by every caller.
		/// </summary>
		private static long synctstamp;
		/// <summary>
		/// Produces the cached device map; the static constructor builds it around Synchronized,
		/// which supplies each refreshed dictionary.
		/// </summary>
		private static readonly CacheSynchronizer<Dictionary<Guid, Device>> sync;

		#endregion

		#region Queries

		/// <summary>
		/// The SQL texts are assigned once, in the static constructor.
		/// </summary>
		private static readonly string qAdd;
		private static readonly string qGet;
		private static readonly string qList;
		private static readonly string qModify;
		private static readonly string qRegister;
		private static readonly string qRemove;
		private static readonly string qSynchronize;
		private static readonly string qClean;

		#endregion

		#region Methods

		/// <summary>
		/// Returns the whole cached map, not a filtered copy. An active CacheScope is asked first
		/// under the key "Devices", with a factory that reads the synchronizer; behavior is passed
		/// by ref, so the scope can change what the factory receives. With no scope, or a null
		/// result from it, the synchronizer is read directly with the caller's behavior.
		/// </summary>
		private static Dictionary<Guid, Device> cacheGet(CacheBehavior behavior)
		{
			Dictionary<Guid, Device> devices;

			while (true)
			{
				if ((devices = CacheScope.Current?.Get<Dictionary<Guid, Device>>("Devices", ref behavior, () => Devices.sync.Value(ref behavior))) != null)
				{
					break;
				}

				devices = Devices.sync.Value(behavior);

				break;
			}

			return devices;
		}

		/// <summary>
		/// Inserts a new row; null optional strings become DBNull and LastContact is always
		/// inserted as NULL. Zero affected rows throws DalUnexpectedException. Otherwise the device
		/// gets ObjectVersion 0 and is committed.
		/// </summary>
		public static void Add(Device data)
		{
			while (true)
			{
				CacheScope.Process(out QueryOptions qoptions);

				if (Database.Execute(Devices.qAdd,
					qoptions,
					new[]
					{
						new SqlParameter("@ID", data.ID),
						new SqlParameter("@Parent", data.Parent),
						new SqlParameter("@Name", data.Name),
						new SqlParameter("@FQDN", data.FQDN),
						new SqlParameter("@IP", data.IP),
						new SqlParameter("@Subnet", data.Subnet ?? (object)DBNull.Value),
						new SqlParameter("@MAC", data.MAC ?? (object)DBNull.Value),
						new SqlParameter("@AgentVersion", data.AgentVersion ?? (object)DBNull.Value),
						new SqlParameter("@Platform", data.Platform),
						new SqlParameter("@PlatformType", data.PlatformType),
						new SqlParameter("@PlatformName", data.PlatformName ?? (object)DBNull.Value),
						new SqlParameter("@PlatformVersion", data.PlatformVersion ?? (object)DBNull.Value),
						new SqlParameter("@PlatformArch", data.PlatformArch),
						new SqlParameter("@PlatformLanguage", data.PlatformLanguage ?? (object)DBNull.Value),
						new SqlParameter("@Manufacturer", data.Manufacturer ?? (object)DBNull.Value),
						new SqlParameter("@Model", data.Model ?? (object)DBNull.Value),
						new SqlParameter("@LastIdentity", data.LastIdentity ?? (object)DBNull.Value),
					}
				) == 0)
				{
					throw new DalUnexpectedException();
				}

				// qAdd returns no row version, so none is read back here.
				data.ObjectVersion = 0;

				break;
			}

			data.Commit();
		}

		public static Guid Register(Device data)
		{
			CacheScope.Process(out QueryOptions qoptions);

			return Database.ExecuteScalar<Guid>(Devices.qRegister,
				qoptions,
				new[]
				{
					new SqlParameter("@ID", data.ID),
					new SqlParameter("@Parent", data.Parent),
					new SqlParameter("@Name", data.Name),
					new SqlParameter("@FQDN", data.FQDN),
					new SqlParameter("@IP", data.IP),
					new SqlParameter("@Subnet", data.Subnet ?? (object)DBNull.Value),
					new SqlParameter("@MAC", data.MAC ?? (object)DBNull.Value),
					new SqlParameter("@AgentVersion", data.AgentVersion ?? (object)DBNull.Value),
					new SqlParameter("@Platform", data.Platform),
					new SqlParameter("@PlatformType", data.PlatformType),
					new SqlParameter("@PlatformName", data.PlatformName ?? (object)DBNull.Value),
					new SqlParameter("@PlatformVersion", data.PlatformVersion ?? (object)DBNull.Value),
					new SqlParameter("@PlatformArch", data.PlatformArch),
					new SqlParameter("@PlatformLanguage", data.PlatformLanguage ?? (object)DBNull.Value),
					new SqlParameter("@Manufacturer", data.Manufacturer ?? (object)DBNull.Value),
					new SqlParameter("@Model", data.Model ?? (object)DBNull.Value),
					new SqlParameter("@LastIdentity", data.LastIdentity ?? (object)DBNull.Value),
				}
			);
		}

		/// <summary>
		/// CacheScope.Process may rewrite behavior and access before they are used. With Bypass,
		/// the device is read from a single-row query; if there is no row, the method returns null.
		/// Otherwise the ID is looked up in the cached map, and a hit returns the cached object's
		/// Instance for the requested access.
		/// </summary>
		public static Device Get(Guid id, CacheBehavior behavior, CacheAccess access)
		{
			while (true)
			{
				CacheScope.Process(ref behavior, ref access, out QueryOptions qoptions);

				if (behavior == CacheBehavior.Bypass)
				{
					using (SqlDataReader dreader = Database.Query(Devices.qGet, QueryHint.SingleResultSet, qoptions | QueryOptions.None, new SqlParameter("@ID", id)))
					{
						if (dreader.Read())
						{
							return Devices.read(dreader, access);
						}
					}

					break;
				}

				if (Devices.cacheGet(behavior).TryGetValue(id, out Device useData))
				{
					return useData.Instance<Device>(access);
				}

				break;
			}

			return null;
		}

		/// <summary>
		/// This is an iterator, so Process and the query run only when enumeration starts. In the
		/// Bypass branch the reader stays open until enumeration finishes or the enumerator is
		/// disposed. The cached branch scans every cached device and compares Parent, so results
		/// come in dictionary order.
		/// </summary>
		public static IEnumerable<Device> List(Guid parent, CacheBehavior behavior, CacheAccess access)
		{
			while (true)
			{
				CacheScope.Process(ref behavior, ref access, out QueryOptions qoptions);

				if (behavior == CacheBehavior.Bypass)
				{
					using (SqlDataReader dreader = Database.Query(Devices.qList, QueryHint.Default, qoptions | QueryOptions.None, new SqlParameter("@Parent", parent)))
					{
						while (dreader.Read())
						{
							yield return Devices.read(dreader, access);
						}
					}
				}
				else
				{
					foreach (Device useData in Devices.cacheGet(behavior).Values)
					{
						if (parent.Equals(useData.Parent))
						{
							yield return useData.Instance<Device>(access);
						}
					}
				}

				break;
			}
		}

		/// <summary>
		/// Maps one row by column position, so the select lists of qGet and qList must keep this
		/// order: 0 ID, 1 Parent, 2 to 17 the device columns, and 18 the version read by
		/// GetTimestamp. Nullable strings and LastContact become null when the column is DBNull.
		/// </summary>
		private static Device read(SqlDataReader dreader, CacheAccess access)
		{
			Device data = new Device(dreader.GetGuid(0))
			{
				Parent = dreader.GetGuid(1),
				Name = dreader.GetString(2),
				FQDN = dreader.GetString(3),
				IP = dreader.GetString(4),
				Subnet = !dreader.IsDBNull(5) ? dreader.GetString(5) : null,
				MAC = !dreader.IsDBNull(6) ? dreader.GetString(6) : null,
				AgentVersion = !dreader.IsDBNull(7) ? dreader.GetString(7) : null,
				Platform = dreader.GetByte(8),
				PlatformType = dreader.GetByte(9),
				PlatformName = !dreader.IsDBNull(10) ? dreader.GetString(10) : null,
				PlatformVersion = !dreader.IsDBNull(11) ? dreader.GetString(11) : null,
				PlatformArch = dreader.GetByte(12),
				PlatformLanguage = !dreader.IsDBNull(13) ? dreader.GetString(13) : null,
				Manufacturer = !dreader.IsDBNull(14) ? dreader.GetString(14) : null,
				Model = !dreader.IsDBNull(15) ? dreader.GetString(15) : null,
				LastContact = !dreader.IsDBNull(16) ? dreader.GetDateTimeUtc(16) : (DateTime?)null,
				LastIdentity = !dreader.IsDBNull(17) ? dreader.GetString(17) : null,
				ObjectVersion = dreader.GetTimestamp(18),
			};

			return data.InstanceSelf<Device>(access);
		}

		/// <summary>
		/// Called by the synchronizer with the previous dictionary, which is null when nothing is
		/// cached yet. In that case 0 is sent instead of the stored timestamp. The first result set
		/// must hold one row with the new timestamp and a flag; keepData is true only when the flag
		/// is set and previous data exists. A missing second result set resets synctstamp to 0
		/// before throwing, so the next pass does not reuse the timestamp just stored.
		/// </summary>
		private static Dictionary<Guid, Device> Synchronized(object tstamp, Dictionary<Guid, Device> other)
		{
			while (true)
			{
				CacheScope.Process(out QueryOptions qoptions);

				Dictionary<Guid, Device> mergeddata = other;

				using (SqlDataReader dreader = Database.Query(Devices.qSynchronize, QueryHint.Default, (qoptions | QueryOptions.None | QueryOptions.None) & ~QueryOptions.None, new SqlParameter("@Timestamp", other != null ? Devices.synctstamp : 0L)))
				{
					if (!dreader.Read())
					{
						throw new DalUnexpectedException("Synchronization timestamp missing.");
					}

					Devices.synctstamp = dreader.GetInt64(0);

					bool keepData = dreader.GetBoolean(1) && other != null;

					if (!dreader.NextResult())
					{
						Devices.synctstamp = 0;

						throw new DalUnexpectedException("Synchronization changes missing.");
					}

					int rowcount = 0;

					while (dreader.Read())
					{
						if (rowcount++ == 0)
						{
							// The first change row creates a new dictionary: a copy of other when
							// keepData is true, otherwise an empty map sized to other's count.
							// Because of this, the previous dictionary itself is never modified
							// here.
							mergeddata = keepData ? new Dictionary<Guid, Device>(other) : new Dictionary<Guid, Device>(other?.Count ?? 0);
						}

						Dictionary<Guid, Device> usedata = mergeddata;

						Guid deviceId = dreader.GetGuid(0);

						// The first character of the change type decides the action. 'I' and 'U'
						// replace the entry with a device built from columns 2 to 19, and anything
						// else removes it. For example, rows (A,'U') then (A,'D') leave A absent,
						// because rows are applied in order.
						switch (dreader.GetString(1)[0])
						{
							case 'I':
							case 'U':
							{
								usedata[deviceId] = new Device(deviceId)
								{
									Parent = dreader.GetGuid(2),
									Name = dreader.GetString(3),
									FQDN = dreader.GetString(4),
									IP = dreader.GetString(5),
									Subnet = !dreader.IsDBNull(6) ? dreader.GetString(6) : null,
									MAC = !dreader.IsDBNull(7) ? dreader.GetString(7) : null,
									AgentVersion = !dreader.IsDBNull(8) ? dreader.GetString(8) : null,
									Platform = dreader.GetByte(9),
									PlatformType = dreader.GetByte(10),
									PlatformName = !dreader.IsDBNull(11) ? dreader.GetString(11) : null,
									PlatformVersion = !dreader.IsDBNull(12) ? dreader.GetString(12) : null,
									PlatformArch = dreader.GetByte(13),
									PlatformLanguage = !dreader.IsDBNull(14) ? dreader.GetString(14) : null,
									Manufacturer = !dreader.IsDBNull(15) ? dreader.GetString(15) : null,
									Model = !dreader.IsDBNull(16) ? dreader.GetString(16) : null,
									LastContact = !dreader.IsDBNull(17) ? dreader.GetDateTimeUtc(17) : (DateTime?)null,
									LastIdentity = !dreader.IsDBNull(18) ? dreader.GetString(18) : null,
									ObjectVersion = dreader.GetTimestamp(19),
								};

								break;
							}
							case 'D':
							default:
							{
								usedata.Remove(deviceId);

								break;
							}
						}
					}

					// With no change rows, keepData returns the same other instance unchanged.
					// Otherwise the result is a new empty map, so a first load with no rows gives
					// an empty dictionary, not null.
					if (rowcount == 0 && !keepData)
					{
						mergeddata = new Dictionary<Guid, Device>();
					}
				}

				return mergeddata;
			}
		}

		/// <summary>
		/// Changed lists the names of the modified attributes; an empty list returns without
		/// touching the database or calling Commit. Each listed column adds a SET entry to the
		/// UPDATE head in qModify.
		/// </summary>
		public static void Modify(Device data)
		{
			ICollection<string> attributes = data.Changed();

			while (true)
			{
				if (attributes.Count == 0)
				{
					return;
				}

				QueryBuilder queryb = new QueryBuilder(Devices.qModify, new SqlParameter("@ID", data.ID));

				if (attributes.Contains("Name"))
				{
					queryb.AddValue("Name", data.Name);
				}

				if (attributes.Contains("FQDN"))
				{
					queryb.AddValue("FQDN", data.FQDN);
				}

				if (attributes.Contains("IP"))
				{
					queryb.AddValue("IP", data.IP);
				}

				if (attributes.Contains("Subnet"))
				{
					queryb.AddValue("Subnet", data.Subnet ?? (object)DBNull.Value);
				}

				if (attributes.Contains("MAC"))
				{
					queryb.AddValue("MAC", data.MAC ?? (object)DBNull.Value);
				}

				if (attributes.Contains("AgentVersion"))
				{
					queryb.AddValue("AgentVersion", data.AgentVersion ?? (object)DBNull.Value);
				}

				if (attributes.Contains("Platform"))
				{
					queryb.AddValue("Platform", data.Platform);
				}

				if (attributes.Contains("PlatformType"))
				{
					queryb.AddValue("PlatformType", data.PlatformType);
				}

				if (attributes.Contains("PlatformName"))
				{
					queryb.AddValue("PlatformName", data.PlatformName ?? (object)DBNull.Value);
				}

				if (attributes.Contains("PlatformVersion"))
				{
					queryb.AddValue("PlatformVersion", data.PlatformVersion ?? (object)DBNull.Value);
				}

				if (attributes.Contains("PlatformArch"))
				{
					queryb.AddValue("PlatformArch", data.PlatformArch);
				}

				if (attributes.Contains("PlatformLanguage"))
				{
					queryb.AddValue("PlatformLanguage", data.PlatformLanguage ?? (object)DBNull.Value);
				}

				if (attributes.Contains("Manufacturer"))
				{
					queryb.AddValue("Manufacturer", data.Manufacturer ?? (object)DBNull.Value);
				}

				if (attributes.Contains("Model"))
				{
					queryb.AddValue("Model", data.Model ?? (object)DBNull.Value);
				}

				if (attributes.Contains("LastIdentity"))
				{
					queryb.AddValue("LastIdentity", data.LastIdentity ?? (object)DBNull.Value);
				}

				if (attributes.Contains("LastContact"))
				{
					// The parameters start with @ID alone, so a count of 1 means LastContact is
					// the only change. If the stored LastContact plus 45 seconds is still at or
					// after now, the database write is skipped and only Commit runs. Example: a
					// stored 12:00:00 skips at 12:00:30 but writes at 12:00:50.
					if (queryb.Parameters.Count == 1)
					{
						DateTime tstamp = DateTime.UtcNow;

						if (data.LastContact.HasValue && data.LastContact != DateTime.MinValue && data.LastContact?.AddSeconds(45) >= tstamp)
						{
							data.Commit();

							return;
						}
					}

					// This fragment carries OUTPUT INSERTED.tstamp and WHERE ID=@ID, and it is
					// added after all the plain column values.
					queryb.AddQuery("LastContact", @"LastContact=@now
	OUTPUT INSERTED.tstamp
	WHERE ID=@ID ");
				}

				CacheScope.Process(out QueryOptions qoptions);

				// If no row was updated, the method returns without calling Commit.
				if (Database.Execute(queryb.ToString(), qoptions, queryb.Parameters) == 0)
				{
					return;
				}

				break;
			}

			data.Commit();
		}

		/// <summary>
		/// Returns true when at least one row was deleted.
		/// </summary>
		public static bool Remove(Guid id)
		{
			CacheScope.Process(out QueryOptions qoptions);

			return Database.Execute(Devices.qRemove,
				qoptions,
				new SqlParameter("@ID", id)) > 0;
		}

		/// <summary>
		/// Deletes devices whose LastContact is more than days before the current UTC time, limited
		/// to one parent when one is given. For example, days=30 matches contacts older than 30
		/// days. In SQL a NULL LastContact never satisfies the comparison, so devices that have
		/// never made contact are kept.
		/// </summary>
		public static bool Clean(int days, Guid? parent = null)
		{
			CacheScope.Process(out QueryOptions qoptions);

			return Database.Execute(Devices.qClean,
				qoptions,
				new SqlParameter("@Days", days),
				new SqlParameter("@Parent", parent != null ? (object)parent : DBNull.Value)) > 0;
		}

		#endregion

		/// <summary>
		/// Runs before any member of the class is first used, so sync and every query are set
		/// before Add, Get or cacheGet can run.
		/// </summary>
		static Devices()
		{
			Devices.sync = new CacheSynchronizer<Dictionary<Guid, Device>>(Devices.Synchronized);
			Devices.qAdd = @"
DECLARE @tstamp timestamp;

INSERT INTO Devices (ID, Parent,
	Name, FQDN, IP, Subnet, MAC, AgentVersion, Platform, PlatformType,
	PlatformName, PlatformVersion, PlatformArch, PlatformLanguage, Manufacturer, Model,
	LastContact, LastIdentity
	) VALUES (@ID, @Parent,
	@Name, @FQDN, @IP, @Subnet, @MAC, @AgentVersion, @Platform, @PlatformType,
	@PlatformName, @PlatformVersion, @PlatformArch, @PlatformLanguage, @Manufacturer, @Model,
	NULL, @LastIdentity
);";
			// Its column order must match read, and the last column, LWT, is the one read as the
			// version.
			Devices.qGet = @"
SELECT dev.ID, dev.Parent,
	dev.Name, dev.FQDN, dev.IP, dev.Subnet, dev.MAC, dev.AgentVersion, dev.Platform, dev.PlatformType,
	dev.PlatformName, dev.PlatformVersion, dev.PlatformArch, dev.PlatformLanguage, dev.Manufacturer, dev.Model,
	dev.LastContact, dev.LastIdentity, Tree.LWT
	FROM (
		SELECT t.ID, CAST(t.TopLWT AS bigint) As LWT
			FROM (
				SELECT [Child During] ID, EndTime, MAX(seg.LWT) OVER
				(ORDER BY EndTime ASC ROWS UNBOUNDED PRECEDING) AS TopLWT
					FROM (
						SELECT t.ID Parent, t.EndTime,
							SUM(CAST(t.LWT AS bigint) - t.FWT + 1) OVER (ORDER BY EndTime ASC ROWS UNBOUNDED PRECEDING) LWT,
							LAG(SUM(CAST(t.LWT AS bigint) - t.FWT + 1) OVER (ORDER BY EndTime ASC ROWS UNBOUNDED PRECEDING), 1) OVER (ORDER BY EndTime ASC) AS FWT
							FROM Devices Child
							INNER JOIN Devices_Tree t ON Child.ID=t.ID
							WHERE t.Subtype='D'
							GROUP BY t.ID, t.EndTime) As seg(Parent, EndTime, LWT, FWT)
					INNER JOIN Devices_Tree t ON seg.Parent=t.ID
					WHERE t.Subtype='D') t
			WHERE t.ID=@ID) Tree
  LEFT JOIN Devices dev With(INDEX (IX_Devices_Parent)) ON Tree.ID=dev.ID;";
			// Returns every device under @Parent, in read's column order, with LWT as the last
			// column.
			Devices.qList = @"
SELECT dev.ID, dev.Parent,
	dev.Name, dev.FQDN, dev.IP, dev.Subnet, dev.MAC, dev.AgentVersion, dev.Platform, dev.PlatformType,
	dev.PlatformName, dev.PlatformVersion, dev.PlatformArch, dev.PlatformLanguage, dev.Manufacturer, dev.Model,
	dev.LastContact, dev.LastIdentity, dev.LWT
	FROM Devices dev With(INDEX (IX_Devices_Parent))
	WHERE dev.Parent=@Parent;";
			// This is only the start of an UPDATE; QueryBuilder in Modify appends the changed
			// columns after it.
			Devices.qModify = @"
DECLARE @tstamp timestamp;

UPDATE Devices
	SET tstamp=@tstamp=tstamp,
";
			Devices.qRegister = @"
DECLARE @tstamp timestamp;

INSERT INTO Devices (ID, Parent,
	Name, FQDN, IP, Subnet, MAC, AgentVersion, Platform, PlatformType,
	PlatformName, PlatformVersion, PlatformArch, PlatformLanguage, Manufacturer, Model,
	LastContact, LastIdentity
	) VALUES (@ID, @Parent,
	@Name, @FQDN, @IP, @Subnet, @MAC, @AgentVersion, @Platform, @PlatformType,
	@PlatformName, @PlatformVersion, @PlatformArch, @PlatformLanguage, @Manufacturer, @Model,
	NULL, @LastIdentity
);

SELECT @ID;";
			Devices.qRemove = @"
DECLARE @tstamp timestamp;

DELETE FROM Devices
	WHERE ID=@ID;";
			// Runs a self-assignment update on the change-log row, then returns two result sets:
			// first the row's tstamp and disposed flag, then every device change row. If
			// GETUTCDATE has moved behind the captured @now, @now is reset and the batch waits.
			// Finally it deletes change entries disposed more than 30 seconds before @now.
			Devices.qSynchronize = @"
DECLARE @now datetime = GETUTCDATE();

UPDATE Changes
	SET tstamp=tstamp WHERE Modeltype='9D504A87-1F57-4546-85B2-D9EA2B85F4A9' AND Subtype='L';

SELECT tstamp, disposed
	FROM Changes With(INDEX (PKCL_Changes_tstamp))
	WHERE Modeltype='9D504A87-1F57-4546-85B2-D9EA2B85F4A9' AND Subtype='L';

SELECT dlog.*
	FROM Changes_Devices dlog With(INDEX (PKCL_Changes_Devices_ChangeID));

IF @now > GETUTCDATE()
BEGIN
	SET @now=GETUTCDATE();
	WAITFOR TIME DATEADD(ms, 1, @now);
END;

DELETE FROM Changes
	WHERE disposed < DATEADD(s,-30,@now);";
			Devices.qClean = @"
DELETE FROM Devices
	WHERE LastContact < DATEADD(d, -@Days, GETUTCDATE())
		AND (@Parent IS NULL OR Parent=@Parent);";
		}
	}
}
