namespace Galdezo.Cache
{
	/// <summary>
	/// How current a cached value must be. The members are ordered: a lower member asks for newer
	/// data, and a value fetched under one member satisfies every later member.
	/// </summary>
	public enum CacheBehavior
	{
		/// <summary>Take the behavior of the current cache scope.</summary>
		Default = 0,
		/// <summary>Skip the cache and read the database directly.</summary>
		Bypass,
		/// <summary>No scope caching; the shared cache synchronizes before it answers.</summary>
		Off,
		/// <summary>Synchronize before the value is returned.</summary>
		Fresh,
		/// <summary>Return the value while it is inside the refresh interval.</summary>
		Valid,
		/// <summary>Return the value while it is inside the stale time.</summary>
		Stale,
		/// <summary>Return whatever is held, even when expired.</summary>
		Expired,
	}
}
