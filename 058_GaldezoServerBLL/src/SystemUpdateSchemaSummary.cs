/*
 * Holds a database name and two integers as REST properties that only this assembly can set.
 */
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	[RestResource]
	public class SystemUpdateSchemaSummary
	{
		[RestProperty]
		public string Database { get; internal set; }

		[RestProperty]
		public int Current { get; internal set; }

		[RestProperty]
		public int Target { get; internal set; }
	}
}
