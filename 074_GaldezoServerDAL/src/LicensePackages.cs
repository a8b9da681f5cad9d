using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Galdezo.Cache;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
	/// <summary>Links between licenses (the link's parent) and the packages they cover.</summary>
	public static class LicensePackages
	{
		private static readonly string AddCommand = "INSERT INTO [dbo].[LicensePackages] ([Parent], [Package]) VALUES (@Parent, @Package)";
		private static readonly string RemoveCommand = "DELETE FROM [dbo].[LicensePackages] WHERE [Parent] = @Parent AND [Package] = @Package";
		private static readonly string ListLicensesCommand = "SELECT [Parent] FROM [dbo].[LicensePackages] WHERE [Package] = @Package";
		private static readonly string ListPackagesCommand = "SELECT [Package] FROM [dbo].[LicensePackages] WHERE [Parent] = @Parent";

		public static void Add(LicensePackage data)
		{
			CacheScope.Process(out var options);
			Database.Execute(AddCommand, options, new SqlParameter("@Parent", data.Parent), new SqlParameter("@Package", data.Package));
			data.Commit();
		}

		public static bool Remove(LicensePackage data)
		{
			CacheScope.Process(out var options);
			return Database.Execute(RemoveCommand, options, new SqlParameter("@Parent", data.Parent), new SqlParameter("@Package", data.Package)) > 0;
		}

		/// <summary>The licenses that cover <paramref name="package"/>.</summary>
		public static IEnumerable<License> ListLicenses(Guid package, CacheBehavior behavior)
		{
			foreach (var id in Links(ListLicensesCommand, new SqlParameter("@Package", package)))
			{
				var license = Licenses.Get(id, behavior, CacheAccess.Default);
				if (license != null)
					yield return license;
			}
		}

		/// <summary>The packages that <paramref name="license"/> covers.</summary>
		public static IEnumerable<Package> ListPackages(Guid license, CacheBehavior behavior)
		{
			foreach (var id in Links(ListPackagesCommand, new SqlParameter("@Parent", license)))
			{
				var package = Packages.Get(id, behavior, CacheAccess.Default);
				if (package != null)
					yield return package;
			}
		}

		private static List<Guid> Links(string query, SqlParameter parameter)
		{
			CacheScope.Process(out var options);
			var ids = new List<Guid>();
			using (var reader = Database.Query(query, QueryHint.SingleResultSet, options, parameter))
				while (reader.Read())
					ids.Add(reader.GetGuid(0));
			return ids;
		}
	}
}
