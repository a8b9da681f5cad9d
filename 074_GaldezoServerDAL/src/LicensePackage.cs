using System;

namespace Galdezo.Server.DAL
{

	/// <summary>
	/// Combination of license and package
	/// </summary>
	public class LicensePackage : Galdezo.DAL.DataObject
	{
		Guid pParent;
		Guid pPackage;

		/// <summary>
		/// Every new instance starts in the New state, so it is treated as a record not yet stored.
		/// </summary>
		public LicensePackage() : base(Galdezo.DAL.DataObjectState.New)
		{
		}

		/// <summary>
		/// Id of assigned license
		/// </summary>
		public Guid Parent
		{
			get {
				return pParent;
			}
			// The setter assigns the field directly and does not mark the object as changed.
			set {
				this.pParent = value;
			}
		}

		/// <summary>
		/// Id of assigned package
		/// </summary>
		public Guid Package
		{
			get {
				return pPackage;
			}
			set {
				this.pPackage = value;
			}
		}
	}
}
