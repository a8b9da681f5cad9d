/*
 * Maps workspace credentials to stored procedures. WorkspaceCredential carries the row's values,
 * and WorkspaceCredentials runs the set, get, list and remove procedures through Database, with
 * query options taken from CacheScope. Reads build ReadOnly objects in Materialize, which derives
 * ObjectVersion from two timestamp columns and passes the object through InstanceSelf with the
 * caller's cache access. Set stamps the current CacheTicker value as the version and then commits.
 * The static constructor fills the SQL texts before any member runs.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL {
	public class WorkspaceCredential : DataObject<Guid> {

		private Guid parent;
		public Guid Parent { get { return this.parent; } set { this.parent = value; } }

		private string name;
		public string Name { get { return this.name; } set { this.name = value; } }

		private string username;
		/// <summary>
		/// Filled from result column 2 on read; Set does not send this value.
		/// </summary>
		public virtual string TemplateUsername { get { return this.username; } set { this.username = value; } }

		private string usernameNative;
		public string Username { get { return this.usernameNative; } set { this.usernameNative = value; } }

		private string passwordNative;
		public string Password { get { return this.passwordNative; } set { this.passwordNative = value; } }

		public WorkspaceCredential () : base (DataObjectState.New, SequentialGuid.NewGuid ()) {
		}

		public WorkspaceCredential (Guid id) : base (DataObjectState.ReadOnly, id) {
		}

	}
	
	public static class WorkspaceCredentials {
		
		private static readonly string SqlSET;
		public static void Set (WorkspaceCredential data) {
			
			QueryOptions options;
			CacheScope.Process (out options);
			// Username goes out as DBNull when null, under the @Username parameter name; zero
			// affected rows throws DalException, so the version stamp and Commit run only after a
			// write that changed a row.
			if (Database.Execute (SqlSET, options,
				new SqlParameter (Variables.ID, data.ID),
				new SqlParameter (Variables.Parent, data.Parent),
				new SqlParameter (Variables.TemplateUsername, data.Username ?? (object) DBNull.Value),
				new SqlParameter (Variables.Password, data.Password)) == 0)
				throw new DalException ("NO ROWS WHERE AFFECTED");
			
			data.ObjectVersion = (UInt64) CacheTicker.Current;
			data.Commit ();
		}
		
		private static readonly string SqlGET;
		public static WorkspaceCredential Get (Guid parent, Guid id, global::Galdezo.Cache.CacheBehavior behavior, global::Galdezo.Cache.CacheAccess access) {
			
			QueryOptions options;
			// CacheScope may rewrite the caller's behavior and access before use; the resulting
			// access is what Materialize receives.
			CacheScope.Process (ref behavior, ref access, out options);
			using (SqlDataReader reader = Database.Query (SqlGET, QueryHint.Default, options | QueryOptions.ReadOnly,
				new SqlParameter (Variables.Parent, parent),
				new SqlParameter (Variables.ID, id)))
				if (reader.Read ())
					return Materialize (reader, parent, access);
			
			return null;
		}
		
		private static readonly string SqlGET_LIST;
		/// <summary>
		/// As an iterator this runs lazily: the query starts on the first MoveNext, and the reader
		/// is disposed when enumeration ends or the enumerator is disposed.
		/// </summary>
		public static IEnumerable <WorkspaceCredential> List (Guid parent, global::Galdezo.Cache.CacheBehavior behavior, global::Galdezo.Cache.CacheAccess access) {
			
			QueryOptions options;
			CacheScope.Process (ref behavior, ref access, out options);
			using (SqlDataReader reader = Database.Query (SqlGET_LIST, QueryHint.Default, options | QueryOptions.ReadOnly,
				new SqlParameter (Variables.Parent, parent)))
				while (reader.Read ())
					yield return Materialize (reader, parent, access);
		}
		
		private static WorkspaceCredential Materialize (SqlDataReader reader, Guid parent, global::Galdezo.Cache.CacheAccess access) {
			// Columns 0 to 2 are read without null checks and must be non-null; columns 3 and 4
			// may be null.
			WorkspaceCredential res = new WorkspaceCredential (reader.GetGuid (0)) {
				Parent = parent,
				Name = reader.GetString (1),
				TemplateUsername = reader.GetString (2),
				Username = !reader.IsDBNull (3) ? reader.GetString (3) : null,
				Password = !reader.IsDBNull (4) ? reader.GetString (4) : null
			};
			
			// A null column 5 counts as 0, leaving the version equal to column 6 alone.
			res.ObjectVersion = (reader.IsDBNull (5) ? 0 : reader.GetTimestamp (5)) + reader.GetTimestamp (6);
			return res.InstanceSelf<WorkspaceCredential> (access);
		}
		
		private static readonly string SqlREMOVE;
		/// <summary>
		/// Returns true when the procedure reports at least one affected row.
		/// </summary>
		public static bool Remove (Guid parent, Guid id) {
			
			QueryOptions options;
			CacheScope.Process (out options);
			return Database.Execute (SqlREMOVE, options,
				new SqlParameter (Variables.Parent, parent),
				new SqlParameter (Variables.ID, id)) > 0;
		}

		static WorkspaceCredentials () {
			SqlSET =
@"
	EXEC spWorkspaceCredentialSet @WorkspaceCredentialID, @WorkspaceID, @Username, @Password
";

			SqlGET =
@"
	EXEC rcWorkspaceCredentialGet @WorkspaceID, @WorkspaceCredentialID
";
			
			SqlGET_LIST =
@"
	EXEC rcWorkspaceCredentialList @WorkspaceID
";

			// The batch disables all triggers on the table around the removal and re-enables them
			// afterwards.
			SqlREMOVE =
@"
	DISABLE TRIGGER ALL ON tblWorkspaceCredential
	EXEC spWorkspaceCredentialRemove @WorkspaceID, @WorkspaceCredentialID
	ENABLE TRIGGER ALL ON tblWorkspaceCredential
";

		}

		/// <summary>Parameter names of the workspace credential procedures.</summary>
		private static class Variables {
			internal const string ID = "@WorkspaceCredentialID";
			internal const string Parent = "@WorkspaceID";
			internal const string TemplateUsername = "@Username";
			internal const string Password = "@Password";
		}
	}
}
