using System;
using System.Data.SqlClient;
using System.Linq;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	/// <summary>
	/// The entity index: which kind of entity an id belongs to. It is read live from the entity
	/// tables (each table stands for one kind; the numbers are those of the business layer's
	/// EntityType), so it holds no rows of its own.
	/// </summary>
	public static class Entities
	{
		// Tables with an id column and the kind of entity their rows are. Kinds whose tables are
		// not in the schema (their SQL is hidden) are not found here.
		private static readonly (string table, string id, int type)[] tables =
		{
			("[System]", "[Id]", 1),
			("[Server]", "[ID]", 2),
			("[Zones]", "[ID]", 3),
			("[Core].[AuthSource]", "[ID]", 5),
			("[Devices]", "[ID]", 6),
			("[dbo].[User]", "[ID]", 7),
			("[dbo].[tblDeviceCollection]", "[CollectionID]", 9),
			("[Actions]", "[ID]", 13),
			("[FilterSet]", "[ID]", 14),
			("[Filters]", "[ID]", 15),
			("[Workspaces]", "[ID]", 16),
			("[dbo].[Context]", "[Context]", 18),
			("[Galdezo].[View]", "[ViewID]", 19),
			("[dbo].[MailServer]", "[ID]", 20),
			("[dbo].[Licenses]", "[ID]", 21),
			("[dbo].[Team]", "[ID]", 22),
			("[Authenticators]", "[ID]", 23),
			("[Connector]", "[ID]", 24),
			("[Credentials]", "[ID]", 25),
			("[ScheduledTask]", "[id]", 26),
			("[FilterCollection]", "[ID]", 27),
			("[dbo].[Contents]", "[ID]", 29),
			("[IdentityProviders]", "[ID]", 30),
			("[certificates]", "[ID]", 31),
			("[galdezo].[updates]", "[ID]", 32),
			("[Session]", "[ID]", 200),
			("[Tasks]", "[ID]", 204),
		};

		// Packages are plain packages (10), deployments (28) or personal packages (35) by their type.
		private static readonly string sqlGet =
			"SELECT CASE [Type] WHEN @Deployment THEN 28 WHEN @Path THEN 35 WHEN @Uri THEN 35 ELSE 10 END FROM [Packages] WHERE [ID]=@ID" +
			string.Concat(tables.Select(t => " UNION ALL SELECT " + t.type + " FROM " + t.table + " WHERE " + t.id + "=@ID"));

		/// <summary>Gets the index entry of <paramref name="id"/>; null if no entity has that id.</summary>
		public static Entity Get(Guid id, CacheBehavior behavior)
		{
			QueryOptions options;

			CacheScope.Process(out options);

			using (SqlDataReader reader = Database.Query(sqlGet, QueryHint.SingleRow, options | QueryOptions.ReadOnly,
				new SqlParameter("@ID", id), new SqlParameter("@Deployment", PackageType.Deployment),
				new SqlParameter("@Path", PackageType.Path), new SqlParameter("@Uri", PackageType.Uri)))
			{
				if (reader.Read())
					return new Entity(id) { Type = Convert.ToByte(reader.GetValue(0)) };
			}

			return null;
		}

		/// <summary>Removes stale index entries and returns how many went. The index is read live
		/// from the entity tables, so none are ever stale.</summary>
		public static int Clean()
		{
			return 0;
		}
	}
}
