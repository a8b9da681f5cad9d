/*
 * Holds per-state content sync counts, total and used storage sizes and a last-update time for
 * exposure as a REST resource; every value starts at zero or DateTime.MinValue and is settable
 * only here or in subclasses.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using System;

namespace Galdezo.Server.BLL
{
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	[RestResource]
	public class ContentSyncStatus
	{
		public int Queued { get; protected set; } = 0;
		public int InProgress { get; protected set; } = 0;
		public int Available { get; protected set; } = 0;
		public int Unavailable { get; protected set; } = 0;
		public int Total { get; protected set; } = 0;
		public long TotalSize { get; protected set; } = 0;
		public long UsedSize { get; protected set; } = 0;
		public DateTime UpdatedAt { get; protected set; } = DateTime.MinValue;
	}
}
