namespace Galdezo.Cache
{
	/// <summary>
	/// Represents a cache region.
	/// </summary>
	public abstract class CacheBase
	{
		protected CacheBase()
		{
			CacheMaintainer.Register(this);
		}

		/// <summary>
		/// Called when due for inspection.
		/// </summary>
		protected internal abstract void Maintenance();

		/// <summary>
		/// The caches inherenet dirty flag. Returns true if the cache is dirty (i.e. nonempty), false otherwise.<br/>
		///
		/// Defaults to true.
		/// </summary>
		protected internal virtual bool Dirty
		{
			get { return true; }
		}

		/// <summary>
		/// A modifiable version of the dirty flag.<br/>
		/// <b>NOTE</b> make sure to provide the current ticker value if operating on explicit instances.
		/// <para>
		///	Default implementation of this point returns the regular static dirty flag (<see cref="Dirty"/>).
		/// </para>
		/// </summary>
		/// <param name="now">The (probable) time in milliseconds corresponding to the beginning of the check.</param>
		/// <returns></returns>
		protected internal virtual bool IsDirty(long now)
		{
			return Dirty;
		}
	}
}
