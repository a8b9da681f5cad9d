namespace Galdezo.Cache
{
	/// <summary>
	/// How a cached object is handed out.
	/// </summary>
	public enum CacheAccess
	{
		/// <summary>Take the access of the current cache scope.</summary>
		Default = 0,
		/// <summary>No cache scope; objects are handed out as writable copies.</summary>
		Off,
		/// <summary>The shared cached instance is handed out, read only.</summary>
		Read,
		/// <summary>A writable copy of the cached instance is handed out.</summary>
		ReadWrite,
	}
}
