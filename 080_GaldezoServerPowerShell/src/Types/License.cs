/*
 * Two read-only views of licensing data from the API. License is an entity keyed by Guid whose raw
 * object comes back through GetLicense, which Entity.GetID relies on. GaldezoLicense is a plain
 * wrapper with no ID, no Entity base and no accessor back to its API object; it reports state,
 * counts and dates.
 */
using System;

namespace Galdezo.Server.PowerShell.Types
{
	using API = Galdezo.API.Server.V3;
	public class License : Entity<Guid>
	{
		private readonly API.License _License;

		public string Name
		{
			get { return _License.Name; }
		}

		public API.LicenseType Type
		{
			get { return _License.Type; }
		}

		public API.LicenseUnit Unit
		{
			get { return _License.Unit; }
		}

		/// <summary>
		/// Passed through as text; the wrapper does no numeric parsing.
		/// </summary>
		public string Cost
		{
			get { return _License.Cost; }
		}

		public int Count
		{
			get { return _License.Count; }
		}

		public bool Enforce
		{
			get { return _License.Enforce; }
		}

		public string Description
		{
			get { return _License.Description; }
		}

		public string LicenseKey
		{
			get { return _License.LicenseKey; }
		}

		internal License(API.License license) : base(license.ID)
		{
			_License = license;
		}

		internal API.License GetLicense()
		{
			return _License;
		}
	}

	public class GaldezoLicense
	{
		private readonly API.GaldezoLicense _License;

		public string Name
		{
			get { return _License.Name; }
		}

		public API.GaldezoLicenseState State
		{
			get { return _License.State; }
		}

		public string Type
		{
			get { return _License.Type; }
		}

		public string VirtualHost
		{
			get { return _License.VirtualHost; }
		}

		public DateTime? Expires
		{
			get { return _License.Expires; }
		}

		public string PurchasedType
		{
			get { return _License.PurchasedType; }
		}

		public int BillableCount
		{
			get { return _License.BillableCount; }
		}

		public int PurchasedCount
		{
			get { return _License.PurchasedCount; }
		}

		public int ExcludedCount
		{
			get { return _License.ExcludedCount; }
		}

		public API.GaldezoLicenseOverUsage OverUsage
		{
			get { return _License.OverUsage; }
		}

		public DateTime? BillableRefreshedAt
		{
			get { return _License.BillableRefreshedAt; }
		}

		/// <summary>
		/// Entity.NewEntity has no branch for API.GaldezoLicense, so such objects pass through it
		/// unwrapped.
		/// </summary>
		internal GaldezoLicense(API.GaldezoLicense license)
		{
			_License = license;
		}
	}
}
