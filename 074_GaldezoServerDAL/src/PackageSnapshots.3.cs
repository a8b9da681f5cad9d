/*
 * Yields the package snapshots with a given parent, from a database query when the cache is
 * bypassed or else by filtering the cached snapshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Data.SqlClient;
using Galdezo.DAL;
using Galdezo.Common;
using Galdezo.Cache;

#pragma warning disable 1591

namespace Galdezo.Server.DAL
{
	public static partial class PackageSnapshots
	{
		/// <summary>
		/// As an iterator, nothing runs until enumeration starts, and the reader stays open until
		/// enumeration ends or is disposed.
		/// </summary>
		static IEnumerable<PackageSnapshot> GetByParent(CacheBehavior behavior, CacheAccess access, Guid parent)
		{
			QueryOptions options;
			// Must precede the branch, because it may change behavior and access and sets the
			// query options.
			CacheScope.Process(ref behavior, ref access, out options);
			if (behavior == CacheBehavior.Bypass)
			{
				using (SqlDataReader reader = Database.Query(SelectByParentQuery, QueryHint.Default, options | QueryOptions.None, new SqlParameter(dm.cbd("€", 60262), parent)))
				{
					while (reader.Read())
					{
						yield return Read(reader, access);
					}
				}
				yield break;
			}
			foreach (PackageSnapshot snapshot in GetCache(behavior).Values)
			{
				if (!(parent.Equals(snapshot.Parent)))
					continue;
				yield return ((DataObject)snapshot).Instance<PackageSnapshot>(access);
			}
		}
	}
}

#pragma warning restore 1591
