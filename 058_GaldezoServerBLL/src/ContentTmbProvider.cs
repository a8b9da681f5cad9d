namespace Galdezo.Server.BLL
{
	using Cache;
	using Common;
	using global::System;
	using global::System.IO;
	using Tmb;

	/// <summary>
	/// Represents a TMB provider.
	/// </summary>
	class ContentTmbProvider : TmbChannelProvider
	{
		/// <summary>
		/// The associated zone identifier.
		/// </summary>
		private readonly Guid zid;

		/// <summary>
		/// Initialize a new instance of the <see cref="ContentTmbProvider"/> class.
		/// </summary>
		/// <param name="zid">The zone to receive.</param>
		internal ContentTmbProvider(Guid zid)
		{
			this.zid = zid;
		}

		/// <summary>
		/// Creates a new stream.
		/// </summary>
		/// <param name="connection">The TMB connection to receive.</param>
		/// <param name="type">The channel type.</param>
		/// <param name="name">The channel name.</param>
		/// <returns>Returns a stream.</returns>
		public override Stream Create(TmbConnection connection, string type, string name)
		{
			if (!string.Equals(type, "content", StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}
			var param = name.Split(':');

			// Parse id
			if (Guid.TryParse(param[0], out var id))
			{
				var zone = Database.System.Zones.Get(EnvironmentContext.System, this.zid, CacheBehavior.Fresh);
				var item = zone?.Contents.Get(EnvironmentContext.System, id, CacheBehavior.Fresh);
				var stream = item?.Open();

				if (stream != null)
				{
					// Calculate ranged stream
					if (param.Length > 1)
					{
						// Parse start range
						if (param[1].Length == 0 || !long.TryParse(param[1], out var start))
						{
							start = 0L;
						}

						// Parse end range
						if (param.Length == 2 || !long.TryParse(param[2], out var end))
						{
							end = item.Size;
						}

						// Sanity check
						if (end > item.Size || start < 0L)
						{
							return null;
						}

						// Sanity check
						if (start > end)
						{
							return null;
						}

						// Create ranged stream
						stream = new SegmentStream(stream, start, end);
					}

					// Return stream
					return stream;
				}
			}

			// Invalid name
			return null;
		}
	}
}
