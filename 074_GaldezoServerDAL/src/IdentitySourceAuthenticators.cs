/*
 * Reads and writes identity source authenticator records through stored procedures, mapping each
 * result row's six columns into IdentitySourceAuthenticator objects. Get, List, Set and Remove go
 * straight to the database, while GetByParent normally answers from a shared dictionary keyed by
 * parent that _Synchronize rebuilds from the full list query through the CacheSynchronizer.
 * _Current uses the scoped cached copy when a CacheScope is active and falls back to the global
 * one otherwise. Every operation first calls CacheScope.Process to obtain the query options it
 * passes to Database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	public static class IdentitySourceAuthenticators
	{
		/// <summary>
		/// Snapshot of every authenticator keyed by Parent, built by _Synchronize and read only
		/// through _Current.
		/// </summary>
		private static readonly CacheSynchronizer<Dictionary<Guid, IdentitySourceAuthenticator>> _global;

		private static readonly String _set;
		private static readonly String _getByID;
		private static readonly String _getByParent;
		private static readonly String _listByParent;
		private static readonly String _list;
		private static readonly String _removeByID;

		static IdentitySourceAuthenticators()
		{
			_global = new CacheSynchronizer<Dictionary<Guid, IdentitySourceAuthenticator>>(_Synchronize);

			#region SQL

			_set = @"
EXEC @ID = [Identity.Source.Authenticator.Set] @ID, @Parent, @Authenticator, @Prefix, @Suffix;

RETURN;
";

			_getByID = @"
EXEC [Identity.Source.Authenticator.GetByID] @ID;

RETURN;
";

			_getByParent = @"
EXEC [Identity.Source.Authenticator.GetByParent] @Parent;

RETURN;
";

			_listByParent = @"
EXEC [Identity.Source.Authenticator.ListByParent] @ID;

RETURN;
";

			_list = @"
EXEC [Identity.Source.Authenticator.List];

RETURN;
";

			_removeByID = @"
EXEC [Identity.Source.Authenticator.RemoveByID] @ID;

RETURN;
";

			#endregion
		}

		#region Helpers

		private static Dictionary<Guid, IdentitySourceAuthenticator> _Current( CacheBehavior cacheBehavior)
		{
			// With no active CacheScope the null-conditional yields null, so the branch below
			// reads the global snapshot directly; the same fallback applies if the scope itself
			// returns null.
			Dictionary<Guid, IdentitySourceAuthenticator> retVal = CacheScope.Current?.Get( "Galdezo.Server.DAL.IdentitySourceAuthenticators", ref cacheBehavior, () => _global.Value( ref cacheBehavior));

			if (retVal == null)
			{
				retVal = _global.Value( cacheBehavior);
			}

			return retVal;
		}

		private static Dictionary<Guid, IdentitySourceAuthenticator> _Synchronize( Object context, Dictionary<Guid, IdentitySourceAuthenticator> objValue)
		{
			Dictionary<Guid, IdentitySourceAuthenticator> retVal = objValue;

			CacheScope.Process( out QueryOptions queryOptions);

			using (SqlDataReader dataReader = Database.Query( _list, QueryHint.Default, queryOptions | QueryOptions.None | QueryOptions.None))
			{
				// A new dictionary replaces objValue rather than editing it; the previous
				// snapshot's count only sets the initial capacity, so 40 entries before gives
				// capacity 40.
				retVal = new Dictionary<Guid, IdentitySourceAuthenticator>( objValue?.Count ?? 0);

				while (dataReader.Read())
				{
					// Columns are read by position: 0 ID, 1 Parent, 2 Authenticator, 3 and 4
					// nullable Prefix and Suffix, 5 timestamp version, so the procedure must
					// return them in that order.
					IdentitySourceAuthenticator data = new IdentitySourceAuthenticator( dataReader.GetGuid( 0))
					{
						Parent = dataReader.GetGuid( 1),
						Authenticator = dataReader.GetGuid( 2),

						Prefix = dataReader.IsDBNull( 3) ? null : dataReader.GetString( 3),
						Suffix = dataReader.IsDBNull( 4) ? null : dataReader.GetString( 4),

						ObjectVersion = dataReader.GetTimestamp( 5)
					};

					// Keyed by Parent rather than ID, so when two rows share a parent the later
					// row overwrites the earlier one.
					retVal[data.Parent] = data;
				}
			}

			return retVal;
		}

		private static IdentitySourceAuthenticator _InitializeFromDataReader( SqlDataReader dataReader, CacheAccess cacheAccess)
		{
			// Uses the same column layout as _Synchronize; the new object is passed through
			// InstanceSelf with the caller's access mode.
			IdentitySourceAuthenticator retVal = new IdentitySourceAuthenticator( dataReader.GetGuid( 0))
			{
				Parent = dataReader.GetGuid( 1),
				Authenticator = dataReader.GetGuid( 2),

				Prefix = dataReader.IsDBNull( 3) ? null : dataReader.GetString( 3),
				Suffix = dataReader.IsDBNull( 4) ? null : dataReader.GetString( 4),

				ObjectVersion = dataReader.GetTimestamp( 5)
			};

			return retVal.InstanceSelf<IdentitySourceAuthenticator>( cacheAccess);
		}

		#endregion

		#region Operations

		public static IdentitySourceAuthenticator Set( IdentitySourceAuthenticator data)
		{
			CacheScope.Process( out QueryOptions queryOptions);

			// Null Prefix or Suffix is sent as DBNull, because a parameter whose value is null
			// would not be sent to the procedure.
			SqlParameter[] queryParameters = new SqlParameter[] {
				new SqlParameter( "@ID", data.ID),
				new SqlParameter( "@Parent", data.Parent),
				new SqlParameter( "@Authenticator", data.Authenticator),
				new SqlParameter( "@Prefix", data.Prefix ?? Convert.DBNull),
				new SqlParameter( "@Suffix", data.Suffix ?? Convert.DBNull)
			};

			// The procedure's return value becomes the ID, so the caller's object holds the stored
			// ID afterwards, before its version is reset and it is committed.
			data.ID = Database.ExecuteScalar<Guid>( _set, queryOptions, queryParameters);

			data.ObjectVersion = 0;

			data.Commit();

			return data;
		}

		public static IdentitySourceAuthenticator Get( Guid id, CacheBehavior behavior, CacheAccess access)
		{
			CacheScope.Process( ref behavior, ref access, out QueryOptions options);

			// Returns null when the procedure yields no row for the ID.
			SqlDataReader dataReader = Database.Query( _getByID, QueryHint.SingleRow, options | QueryOptions.None, new SqlParameter( "@ID", id));

			using ( dataReader)
			{
				if (dataReader.Read())
				{
					return _InitializeFromDataReader( dataReader,  access);
				}
			}

			return null;
		}

		public static IdentitySourceAuthenticator GetByParent( Guid parent, CacheBehavior behavior, CacheAccess access)
		{
			CacheScope.Process( ref behavior, ref access, out QueryOptions options);

			// Bypass reads the single row from the database; any other behavior looks the parent
			// up in the cached snapshot, and a missing parent returns null on either path.
			if (behavior == CacheBehavior.Bypass)
			{
				SqlDataReader dataReader = Database.Query( _getByParent, QueryHint.SingleRow, options | QueryOptions.None, new SqlParameter( "@Parent", parent));

				using ( dataReader)
				{
					if (dataReader.Read())
					{
						return _InitializeFromDataReader( dataReader, access);
					}
				}
			}
			else
			{
				Dictionary<Guid, IdentitySourceAuthenticator> dictionary = _Current( behavior);

				if (dictionary.TryGetValue( parent, out IdentitySourceAuthenticator data))
				{
					// The cached entry is passed through Instance with the caller's access mode
					// before it is returned.
					return data.Instance<IdentitySourceAuthenticator>( access);
				}
			}

			return null;
		}

		/// <summary>
		/// As an iterator, Process and the query run only when enumeration starts, and the reader
		/// stays open until enumeration ends or the enumerator is disposed.
		/// </summary>
		public static IEnumerable<IdentitySourceAuthenticator> List( Guid id, CacheBehavior behavior, CacheAccess access)
		{
			SqlDataReader dataReader;

			CacheScope.Process( ref behavior, ref access, out QueryOptions options);

			dataReader = Database.Query( _listByParent, QueryHint.Default, options | QueryOptions.None, new SqlParameter( "@ID", id));

			using ( dataReader)
			{
				while (dataReader.Read())
				{
					yield return _InitializeFromDataReader( dataReader, access);
				}
			}
		}

		public static Boolean Remove( Guid id)
		{
			CacheScope.Process( out QueryOptions options);

			// Gives true when at least one row is affected, so an unknown ID gives false.
			return Database.Execute( _removeByID, options, new SqlParameter( "@ID", id)) > 0;
		}

		#endregion
	}
}
