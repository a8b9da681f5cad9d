/*
 * Synchronizes one identity source of a zone as a task. Create queues it with the source's ID.
 * Execute looks the source up and requires it to be enabled, then calls RefreshIntrinsics. It then
 * fetches the source again and calls Synchronize on that second instance, reporting 5, 10, 20 and
 * 30 percent along the way.
 */
using System;

using Galdezo.Common;
using Galdezo.Json;

namespace Galdezo.Server.BLL.TaskHandlers
{
	public class IdentitySourceSync : Task
	{
		#region Classes

		[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
		private class Input
		{
			[JsonProperty(Required = true)]
			internal Guid identitySource;
		}

		#endregion

		#region Constructors

		public IdentitySourceSync(DAL.Task data) : base(data)
		{
		}

		#endregion

		#region Methods

		internal static IdentitySourceSync Create(
			EnvironmentContext Context, IdentitySource IdentitySource
		)
		{
			return (IdentitySource.Parent as Zone).Tasks.Create<IdentitySourceSync>(Context,
				"Synchronize identity source: " + IdentitySource.Name + "",
				new Input { identitySource = IdentitySource.ID }
			);
		}

		/// <summary>
		/// Executes the task.
		/// </summary>
		protected override void Execute()
		{
			var _input = JsonSerializer.FromString<Input>(data.Settings);

			Update(5);

			var _zone = Find<Zone>();
			if (_zone == null)
			{
				throw new InvalidOperationException("could not lookup zone");
			}

			// A missing source and a disabled one both end the task with an exception before
			// anything is refreshed.
			var _source = _zone.IdentitySources.Get(_input.identitySource, Cache.CacheBehavior.Valid, Cache.CacheAccess.Read);
			if (_source == null)
			{
				throw new InvalidOperationException("could not retrieve identity source");
			}

			if (!_source.Enabled)
			{
				throw new InvalidOperationException("identity source must be enabled");
			}

			Update(10);
			_source.RefreshIntrinsics();

			Update(20);

			// The second lookup, made after the refresh, is the instance that gets synchronized;
			// if it is gone, the task fails.
			var _cached = _zone.IdentitySources.Get(_input.identitySource, Cache.CacheBehavior.Valid, Cache.CacheAccess.Read);
			if (_cached == null)
			{
				throw new InvalidOperationException("could not retrieve identity source");
			}

			Update(30);
			_cached.Synchronize();

			Completed();
		}

		#endregion
	}
}
