/*
 * Represents a stored content blob and serves its bytes. State reports the stored value, but a
 * non-Available state gives way to a running replication task's state when one exists. OpenStream
 * first calls RefreshState, which demotes Available to Checking when the blob is gone. It then
 * reads locally, from a memory copy for small blobs, or from the replicator.
 */
using System;
using System.IO;
using Galdezo.DAL;

namespace Galdezo.Satellite.BLL
{
	public class Content : Entity<Guid, DAL.Content>
	{
		private byte[] _memoryCache;

		protected override AuthorizationType Authorization => AuthorizationType.Self;

		/// <summary>
		/// This is non-null only when content caching is configured and the size is at most 1048576
		/// bytes, and a non-null value is what turns on the in-memory copy.
		/// </summary>
		private readonly Object _cacheSynchronization;
		private readonly Object _stateSynchronization = new Object();

		private readonly String _hash;
		[Galdezo.Rest.RestProperty]
		public String Hash => _hash;
		[Galdezo.Rest.RestProperty]
		public Int64 Size => data.Size;

		[Galdezo.Rest.RestProperty]
		public ContentState State
		{
			get
			{
				var state = data.State;
				if (state == (byte) ContentState.Available)
					return (ContentState) state;
				var replicator = ContentReplicator.FindTask(this);
				if (replicator == null)
					return (ContentState) state;
				return replicator.State;
			}

			internal set
			{
				lock (_stateSynchronization)
				{
					var instance = data.Instance<DAL.Content>(Galdezo.Cache.CacheAccess.Default);
					instance.State = (byte) value;
					DAL.Contents.Modify(instance);
				}
			}
		}

		public override Entity Parent => null;

		internal Content(DAL.Content data) : base(data)
		{
			// The hash is hex with no dashes, so bytes 0x0A,0xFF give "0AFF".
			_hash = data.Hash != null ? BitConverter.ToString(data.Hash).Replace("-", "") : null;
			_cacheSynchronization = Config.Configuration.Contents.Cache && data.Size <= 1048576 ? new Object() : null;
		}
		
		internal ContentState RefreshState()
		{
			var state = State;
			if (state != ContentState.Available) return state;
			if (Contents.Exists(data.ID)) return state;
			// The check is repeated under the lock so that only a caller still seeing the blob
			// absent writes the Checking state.
			lock (_stateSynchronization)
			{
				state = State;
				if (state != ContentState.Available) return state;
				if (Contents.Exists(data.ID)) return state;
				state = ContentState.Checking;
				State = ContentState.Checking;
			}
			return state;
		}

		internal Stream OpenStream()
		{
			var state = RefreshState();
			switch (state)
			{
				case ContentState.Available:
					if (_cacheSynchronization != null)
					{
						var memory = _memoryCache;
						if (memory == null)
						{
							lock (_cacheSynchronization)
							{
								// Another thread may have filled the cache while this one waited
								// for the lock.
								if (_memoryCache == null)
								{
									using (var stream = Contents.Stream(data.ID))
									{
										// A length that differs from the recorded size raises
										// FileLoadException instead of caching a wrong copy.
										if (stream.Length != data.Size)
											throw new FileLoadException();
										memory = new Byte[data.Size];
										stream.Read(memory, 0, memory.Length);
									}
									_memoryCache = memory;
								}
								else
								{
									memory = _memoryCache;
								}
							}
						}
						return new MemoryStream(memory);
					}
					return Contents.Stream(data.ID);
				case ContentState.Missing:
				case ContentState.Unavailable:
				case ContentState.Downloading:
					return ContentReplicator.GetContentStream(data.ID);
				default:
					// Any other state, such as Checking, has no readable source.
					throw new FileNotFoundException();
			}
		}
	}
}
