/*
 * Returns one integer read from the database by running the scalar function [dbo].[Schema]() with
 * query options taken from the current cache scope.
 */
using System;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	/// <summary>
	///  Methods
	/// </summary>
	public static class Schema
	{
		// Methods
		public static Int32 Get(CacheBehavior behavior)
		{
			QueryOptions options;

			CacheScope.Process(out options);

			return Database.ExecuteScalar<Int32>(sqlGet, options);
		}

		// Internal constants
		private static readonly String sqlGet = "SELECT [dbo].[Schema]()";
	}
}
