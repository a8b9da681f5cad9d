/*
 * Downloads the OfflineUI archive into the cache folder when a newer copy exists, then asks the
 * agent to reload its web server. It first tries the content referenced by the zone's OfflineUI
 * setting through the API. It falls back to the zone's server pool when there is no reference, the
 * fetch throws or EnsureFetched returns false. Freshness is judged by comparing UTC last write
 * times, and the whole check-and-write runs under one static lock.
 */
using Galdezo.API.ServerAgent.V1;
using Galdezo.Agent.Config;
using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Json.Db;
using Galdezo.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using ContentRef = Galdezo.API.ServerAgent.V1.ContentRef;

namespace Galdezo.Agent.BLL.TaskHandlers;

public sealed class OfflineUIFetch : Task
{
	private const int BufferSize = 327680;
	private readonly Zone _zone;


	public OfflineUIFetch(ExecuteContext context, Zone zone):
		base(context, null)
	{
		this._zone = zone;
		this.Context.Progress.Action = "Preparing OfflineUI download";
	}


	protected override Dictionary<string, object> Execute()
	{
		Progress progress = this.Context.Progress;
		string filePath = Path.Combine(Configuration.CachePath, "OfflineUI.zip");
		Servers.ContentPayload payload;

		// The lock object is static, so fetches from different instances in the process never
		// write the archive at the same time.
		lock (syncRoot)
		{
			if (!Directory.Exists(Configuration.CachePath))
			{
				Directory.CreateDirectory(Configuration.CachePath);
			}

			progress.Action = "Checking for OfflineUI file changes";
			payload = null;
			// A missing file gives null, which never equals the fetched file's time, so on the API
			// path a first run always opens the content stream.
			DateTime? localWriteTime = File.Exists(filePath) ? File.GetLastWriteTimeUtc(filePath) : null;
			ContentRef contentRef = this._zone.Settings.GetValue<ContentRef>("OfflineUI", CacheBehavior.Valid);

			if ( contentRef != null )
			{
				LogManager.Write( LogLevel.Debug, "Fetching new OfflineUI file from API" );

				try
				{
					EnvironmentContextToken environmentContextToken = EnvironmentContextToken.Get(this._zone);
					ExecuteContext executeContext = new ExecuteContext(environmentContextToken, null, null, false,
					                                                   ExecuteContextStage.Production,
					                                                   null,
					                                                   TriggerEvent.None);
					Content content = this._zone.Contents.Get(environmentContextToken, EntityRef.Create(contentRef));

					if ( content.EnsureFetched(executeContext, true) )
					{
						FileInfo info = new FileInfo(content.FilePath);
						DateTime updateWriteTime = info.LastWriteTimeUtc;

						// Equal write times mean the cached copy is current, and Stream.Null then
						// marks that no update is needed.
						payload = new Servers.ContentPayload(localWriteTime == updateWriteTime ? Stream.Null : content.OpenStream(executeContext), content.Size, info.LastWriteTimeUtc);
					}
				}
				catch (Exception exception)
				{
					LogManager.Write( LogLevel.Error, "Failed to fetch new OfflineUI file from API", exception );
				}
			}

			if (payload == null)
			{
				LogManager.Write( LogLevel.Debug, "Fetching OfflineUI file defaults from upstream servers" );
				payload = this._zone.ServerPool.GetContentPayload( localWriteTime );
			}

			if (payload.Stream == Stream.Null)
			{
				LogManager.Write( LogLevel.Info, "OFFLINEUI => No updates found!" );
				return null;
			}

			LogManager.Write( LogLevel.Info, $"OFFLINEUI => File update found with size {payload.Length}!" );

			progress.Action = "Updating OfflineUI file";
			// An unknown length makes the progress total long.MaxValue.
			progress.Total  = payload.Length.GetValueOrDefault(long.MaxValue);

			using (Stream stream = payload.Stream)
			{
				// FileMode.Create truncates any existing archive, and FileShare.None blocks other
				// opens while it is rewritten.
				using (FileStream fileStream = File.Open(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					byte[] buffer = new byte[327680];
					int read;

					// Copies up to 327680 bytes (320 KB) per read and adds each chunk's size to
					// progress, until Read returns zero.
					while ((read = stream.Read(buffer, 0, 327680)) != 0)
					{
						fileStream.Write(buffer, 0, read);
						progress.Increase(read);
					}
				}

				try
				{
					// Stamping the source's modification time lets the next run's write-time
					// comparison match.
					if ( payload.LastModified != null )
					{
						File.SetLastWriteTimeUtc( filePath, payload.LastModified.Value );
					}
				}
				catch {}
			}

			progress.Complete();

			LogManager.Write( LogLevel.Info, "OFFLINEUI => Update done!");

			// The delegate is read once into a local, so a concurrent change cannot null it
			// between the check and the call.
			Agent.ReloadWebServerDecl localWebServerVar = Agent.ReloadWebServer;
			if (localWebServerVar != null)
			{
				localWebServerVar();
			}
		}
		return null;
	}

	private static readonly object syncRoot = new object();
}
