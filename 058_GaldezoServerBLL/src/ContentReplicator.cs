/*
 * Runs one background thread that repeatedly takes the next pending content state for this server
 * and starts a replication worker for it. When the refresh time passes, the thread builds a new
 * server ping token and resets this server's content states. It caps running workers at
 * Configuration.Contents.Concurrent and prunes finished ones only while waiting. Callers use
 * Start, then Stop to signal quit, then Wait to join the thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Galdezo.Logger;
using Galdezo.Server.Config;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	public static class ContentReplicator
	{
		/// <summary>
		/// Set to 3600; passed to the token call and also used as a count of seconds for the
		/// refresh time.
		/// </summary>
		private static readonly int ContentServerMinutes;
		/// <summary>
		/// MinValue forces a token refresh on the first loop pass.
		/// </summary>
		private static DateTime contentServerExpiryTime;
		private static readonly Thread contentServerThread;
		private static readonly EventWaitHandle contentServerQuit;
		/// <summary>
		/// Read and changed only by the replication thread.
		/// </summary>
		private static readonly List<ContentReplicationWorker> contentServerDownloads;
		private static string contentServer;
		private static Uri contentMirror;
		internal static Uri Mirror { get => contentMirror; set => contentMirror = value; }
		internal static string ServerName => contentServer;

		static ContentReplicator()
		{
			ContentServerMinutes = 60 * 60;
			contentServerExpiryTime = DateTime.MinValue;
			contentServerThread = new Thread( ContentServerThreadProc );
			// Manual reset, so once Stop sets it, every later WaitOne returns true and the loop
			// ends.
			contentServerQuit = new EventWaitHandle( false, EventResetMode.ManualReset );
			contentServerDownloads = new List<ContentReplicationWorker>( 8 );
			contentServer = null;
		}

		public static void Start()
		{
			contentServerThread.Start();
		}

		public static void Stop()
		{
			try
			{
				contentServerQuit.Set();
			}
			catch
			{
			}
		}

		public static void Wait()
		{
			try
			{
				contentServerThread.Join();
			}
			catch
			{
			}
		}

		private static ContentReplicationWorker NextContent()
		{
			// Null means no pending content for this server, which sends the loop into its idle
			// wait.
			DAL.ContentState content = ContentStates.Fetch( Database.ServerID );

			return content != null ? new ContentReplicationWorker( content ) : null;
		}

		private static void ContentServerThreadProc()
		{
			Random random = new Random( DateTime.UtcNow.Millisecond );

			while( !contentServerQuit.WaitOne( 0 ) )
				try
				{
					DateTime now = DateTime.UtcNow;

					if( now >= contentServerExpiryTime )
					{
						contentServer = @"_ping/" + Database.System.Tokens.Server( Database.Server, ContentServerMinutes );
						// The next refresh comes 3600 - 60 = 3540 seconds after now.
						contentServerExpiryTime = now.Add( TimeSpan.FromSeconds( ContentServerMinutes - 60 ) );
						ContentStates.Reset( Database.ServerID );
					}

					ContentReplicationWorker download;
					bool busy = contentServerDownloads.Count >= Configuration.Contents.Concurrent;

					if( busy || ( download = NextContent() ) == null )
					{
						// Busy waits 250 ms; idle waits a random time, e.g. Interval 5 gives 5000
						// to 5999 ms, since Next's upper bound is exclusive. A quit signal during
						// either wait breaks the loop.
						if( contentServerQuit.WaitOne( busy ? 250 : random.Next( Configuration.Contents.Interval * 1000, ( Configuration.Contents.Interval + 1 ) * 1000 ) ) )
							break;

						// Walks backward so RemoveAt does not shift items that have not been
						// checked yet.
						for( int i = contentServerDownloads.Count - 1; i >= 0; i-- )
						{
							download = contentServerDownloads[ i ];

							if( download.IsFinished )
								contentServerDownloads.RemoveAt( i );
						}

						continue;
					}

					// Added before starting so it counts toward the concurrency limit on the next
					// pass.
					contentServerDownloads.Add( download );
					download.start();
				}
				catch( Exception e )
				{
					LogManager.Write( LogLevel.Error, "Unable to replicate content from servers. Exception: {0}", e.ToString() );
					// The pause keeps a failure that keeps repeating from spinning the loop.
					Thread.Sleep( 2000 );
				}
		}
	}
}
