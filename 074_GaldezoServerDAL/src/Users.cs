/*
 * Static data-access methods for the [dbo].[User] table, each of which first calls
 * CacheScope.Process to get query options and then runs a parameterized SQL statement through
 * Database. Reads pass each row to Load, which builds a User from seven columns in fixed order and
 * hands it to InstanceSelf with the chosen cache access. Add and Modify call Commit on the User
 * only after the database reports affected rows. Password hashes are compared only inside SQL, and
 * the SELECT statements never return the Password column.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace Galdezo.Server.DAL
{
	public static class Users
	{
		private static readonly string AddCommand = @"
INSERT INTO [dbo].[User](
	[ID],
	[Parent],
	[Username],
	[Password],
	[DisplayName],
	[Mail]
) VALUES(
	@ID,
	@Parent,
	@Username,
	@Password,
	@DisplayName,
	@Mail
)";

		/// <summary>
		/// Inserts the user and throws DalUnexpectedException if no row was written. The loop body
		/// runs once, leaving by break or throw. ObjectVersion is then set to 0 before Commit.
		/// </summary>
		public static void Add(User data)
		{
			while (true)
			{
				CacheScope.Process(out var options);

				if (Database.Execute(AddCommand, options,
					new SqlParameter("@ID", data.ID),
					new SqlParameter("@Parent", (object)data.Parent),
					new SqlParameter("@Username", data.Username),
					new SqlParameter("@Password", (object)data.Password ?? SqlBinary.Null),
					new SqlParameter("@DisplayName", (object)data.DisplayName ?? DBNull.Value),
					new SqlParameter("@Mail", (object)data.Mail ?? DBNull.Value)) == 0)
					throw new DalUnexpectedException();
				data.ObjectVersion = 0UL;
				break;
			}

			data.Commit();
		}

		private static readonly string AuthenticateCommand = @"
SELECT [ID],[Parent],[Username],[DisplayName],[Mail],[ResetPassword],[Timestamp] FROM [dbo].[User] WHERE
	[Parent] = @Parent AND
	[Username] = @Username AND
	[Password] = @Password";

		/// <summary>
		/// Returns the user whose parent, username and stored hash all match, loaded with
		/// CacheAccess.Read. Returns null when nothing matches, which covers a wrong hash.
		/// </summary>
		public static User Authenticate(Guid parent, string username, byte[] hash)
		{
			CacheScope.Process(out var options);

			using (var reader = Database.Query(AuthenticateCommand, QueryHint.Default, options,
				new SqlParameter("@Parent", parent),
				new SqlParameter("@Username", username),
				new SqlParameter("@Password", hash)))
				if (reader.Read())
					return Load(reader, CacheAccess.Read);
			return null;
		}

		private static readonly string GetCommand = @"
SELECT [ID],[Parent],[Username],[DisplayName],[Mail],[ResetPassword],[Timestamp] FROM [dbo].[User] WHERE
	[ID] = @ID";

		public static User Get(Guid id, CacheBehavior behavior, CacheAccess access)
		{
			// Process takes behavior and access by ref, so the access given to Load may differ
			// from the caller's.
			CacheScope.Process(ref behavior, ref access, out var options);

			using (var reader = Database.Query(GetCommand, QueryHint.Default, options | QueryOptions.ReadOnly,
				new SqlParameter("@ID", id)))
				if (reader.Read())
					return Load(reader, access);
			return null;
		}

		private static readonly string GetByUsernameCommand = @"
SELECT [ID],[Parent],[Username],[DisplayName],[Mail],[ResetPassword],[Timestamp] FROM [dbo].[User] WHERE
	[Parent] = @Parent AND
	[Username] = @Username";

		public static User Get(Guid parent, string username, CacheBehavior behavior, CacheAccess access)
		{
			CacheScope.Process(ref behavior, ref access, out var options);

			using (var reader = Database.Query(GetByUsernameCommand, QueryHint.Default, options | QueryOptions.ReadOnly,
				new SqlParameter("@Parent", parent),
				new SqlParameter("@Username", username)))
				if (reader.Read())
					return Load(reader, access);
			return null;
		}

		private static readonly string ListCommand = @"
SELECT [ID],[Parent],[Username],[DisplayName],[Mail],[ResetPassword],[Timestamp] FROM [dbo].[User] WHERE
	[Parent] = @Parent";

		/// <summary>
		/// Because this is an iterator, the query runs only when enumeration starts. The reader
		/// stays open until enumeration ends or the enumerator is disposed.
		/// </summary>
		public static IEnumerable<User> List(Guid parent, CacheBehavior behavior, CacheAccess access)
		{
			CacheScope.Process(ref behavior, ref access, out var options);

			using (var reader = Database.Query(ListCommand, QueryHint.Default, options | QueryOptions.ReadOnly,
				new SqlParameter("@Parent", parent)))
				while (reader.Read())
					yield return Load(reader, access);
		}

		/// <summary>
		/// The column indexes must match the SELECT order: ID, Parent, Username, DisplayName, Mail,
		/// ResetPassword, Timestamp. Password is never read here. The caller gets whatever
		/// InstanceSelf returns for the given access.
		/// </summary>
		private static User Load(SqlDataReader reader, CacheAccess access)
		{
			var data = new User(reader.GetGuid(0));

			data.Parent = reader.GetGuid(1);
			data.Username = reader.GetString(2);
			data.DisplayName = reader.IsDBNull(3) ? null : reader.GetString(3);
			data.Mail = reader.IsDBNull(4) ? null : reader.GetString(4);
			data.ResetPassword = reader.GetBoolean(5);
			data.ObjectVersion = reader.GetTimestamp(6);

			return data.InstanceSelf<User>(access);
		}

		private static readonly string UpdateCommand = @"
UPDATE [dbo].[User] SET {0} WHERE [ID] = @ID";

		/// <summary>
		/// Writes only changed Username, DisplayName, Password and Mail. For example, changes
		/// {"Mail"} yields a single assignment. With no changes, or when no row matches the ID, it
		/// returns without Commit, so the object keeps its pending changes.
		/// </summary>
		public static void Modify(User data)
		{
			var changes = data.Changed();

			while (true)
			{
				if (changes.Count == 0) return;

				// The {0} in UpdateCommand is where the assignments added below go.
				var command = new QueryBuilder(UpdateCommand,
					new SqlParameter("@ID", data.ID));

				if (changes.Contains("Username"))
					command.AddValue("Username", data.Username);
				if (changes.Contains("DisplayName"))
					command.AddValue("DisplayName", data.DisplayName ?? (object)DBNull.Value);
				if (changes.Contains("Password"))
					command.AddValue("Password", (object)data.Password ?? SqlBinary.Null);
				if (changes.Contains("Mail"))
					command.AddValue("Mail", (object)data.Mail ?? DBNull.Value);

				CacheScope.Process(out var options);

				if (Database.Execute(command.ToString(), options, command.Parameters) == 0)
					return;
				break;
			}

			data.Commit();
		}

		private static readonly string RemoveCommand = @"
DELETE FROM [dbo].[User] WHERE
	[ID] = @ID";

		/// <summary>
		/// Returns false when no row had that ID.
		/// </summary>
		public static bool Remove(Guid id)
		{
			CacheScope.Process(out var options);

			return Database.Execute(RemoveCommand, options,
				new SqlParameter("@ID", id)) > 0;
		}

		private static readonly string ResetCommand = @"
UPDATE [dbo].[User] SET
	[Password] = NULL,
	[ResetPassword] = 1
OUTPUT inserted.[ID]
WHERE
	[Parent] = @Parent AND
	[Username] = @Username AND
	[Password] = @Password";

		/// <summary>
		/// Clears the password and sets ResetPassword only when parent, username and current hash
		/// match. The OUTPUT clause returns the affected ID as the scalar.
		/// </summary>
		public static Guid? Reset(Guid parent, string username, byte[] hash)
		{
			CacheScope.Process(out var options);

			return Database.ExecuteScalar<Guid?>(ResetCommand, options,
				new SqlParameter("@Parent", parent),
				new SqlParameter("@Username", username),
				new SqlParameter("@Password", hash));
		}

		private static readonly string ChangePasswordCommand = @"
UPDATE [dbo].[User] SET
	[Password] = @New,
	[ResetPassword] = 0
WHERE
	[ID] = @ID AND
	[Password] = @Current";

		/// <summary>
		/// Stores the new hash and clears ResetPassword where both the ID and the current hash
		/// match. Returns true only if a row changed.
		/// </summary>
		public static bool ChangePassword(Guid id, byte[] password, byte[] current = null)
		{
			CacheScope.Process(out var options);

			return Database.Execute(ChangePasswordCommand, options,
				new SqlParameter("@ID", id),
				new SqlParameter("@Current", (object)current ?? SqlBinary.Null),
				new SqlParameter("@New", password)) > 0;
		}
	}
}
