/*
 * Loads a System by id with one single-row, read-only query that selects only its Secret column.
 * If a row is found, the result is built with that secret and ObjectVersion set to zero; otherwise
 * null is returned.
 */
using System;
using System.Data.SqlClient;
using Galdezo.DAL;
using Galdezo.Cache;

namespace Galdezo.Server.DAL
{
	/// <summary>
	///  Methods
	/// </summary>
	public static class Systems
	{
		// Methods
		public static System Get(Guid id, CacheBehavior behavior)
		{
			QueryOptions options;
			SqlParameter[] parameters;

			CacheScope.Process(out options);

			parameters = new SqlParameter[]
			{
				new SqlParameter("@Id", id)
			};

			using (SqlDataReader reader = Database.Query(sqlGet, QueryHint.SingleRow, options | QueryOptions.ReadOnly, parameters))
			{
				if (reader.Read() == true)
				{
					return new System(id)
					{
						Secret = reader.GetBytes(0x0),
						ObjectVersion = 0x0UL,
					};
				}
			}

			// Reached only when the query returned no row for this id.
			return null;
		}

		// Internal constants
		private static readonly String sqlGet = "SELECT [Secret] FROM [System] WHERE [Id]=@Id";
	}
}
