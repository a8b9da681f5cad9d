using System;
using System.Xml.Serialization;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Cache;

namespace Galdezo.Server.BLL
{
	#region Entities
	using Galdezo.Server.DAL;

	#pragma warning disable 1591
	#pragma warning disable 0612
	public class Report : Entity<Guid>
	{
		#region Relations
		#region Properties
		public override Guid ID
		{
			get { return Guid.Empty; }
		}
		
		public override IEntity Parent
		{
			get { return null; }
		}
		#endregion
		#endregion

	}

	#pragma warning restore 0612
	#pragma warning restore 1591
	#endregion
}
