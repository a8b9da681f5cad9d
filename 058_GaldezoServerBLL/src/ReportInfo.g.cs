using System;
using System.Xml.Serialization;
using Galdezo.Rest;
using Galdezo.Common;

namespace Galdezo.Server.BLL
{
	#region Models
	#pragma warning disable 1591
	[RestResource(Type=RestResourceType.Complex)]
	public class ReportInfo
	{
		#region Properties
		[RestProperty]
		public ReportInfoStatus Status { get; internal set; }
		
		[RestProperty]
		public string ExternalUrl { get; internal set; }
		
		[RestProperty]
		public DateTime? SynchronizedAt { get; internal set; }
		
		[RestProperty]
		public DateTime? SynchronizeAt { get; internal set; }
		
		[RestProperty]
		public string SynchronizeResult { get; internal set; }

		[RestProperty]
		public bool Configurable { get; internal set; }
		#endregion

		internal ReportInfo()
		{
		}
		#region Methods
		#endregion
	}
	#pragma warning restore 1591
	#endregion
}
