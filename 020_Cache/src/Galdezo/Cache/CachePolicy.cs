/*
 * Keeps cache timings as whole milliseconds behind TimeSpan properties, storing the stale point as
 * refresh plus grace so that moving Refresh keeps the grace.
 */
using System;


namespace Galdezo.Cache
{
	public class CachePolicy
	{
		internal int refreshMs;
		internal int expiresMs;
		internal int staleAfterMs; // Refresh plus stale grace period

		public TimeSpan Refresh
		{
			get
			{
				return TimeSpan.FromMilliseconds( refreshMs );
			}
			set
			{
				int v = (int)value.TotalMilliseconds;
				// Keeps the grace: refresh 300000 with stale 301000, set to 60000, gives 61000.
				staleAfterMs = v + (staleAfterMs - refreshMs);
				refreshMs = v;
			}
		}

		public TimeSpan Expires
		{
			get
			{
				return TimeSpan.FromMilliseconds( expiresMs );
			}
			set
			{
				expiresMs = (int)value.TotalMilliseconds;
			}
		}

		public TimeSpan Stale
		{
			get
			{
				return TimeSpan.FromMilliseconds( staleAfterMs - refreshMs );
			}
			set
			{
				// The grace is added to the current refresh.
				staleAfterMs = refreshMs + (int)value.TotalMilliseconds;
			}
		}

		public CachePolicy() : this( TimeSpan.FromMinutes( 5 ), TimeSpan.FromMinutes( 15 ) )
		{
		}

		public CachePolicy( TimeSpan refresh, TimeSpan expires )
		{
			refreshMs = (int)refresh.TotalMilliseconds;
			expiresMs = (int)expires.TotalMilliseconds;
			// The default grace is one second.
			staleAfterMs = refreshMs + 1000;
		}
	}
}
