/*
 * Holds a cache persistence flag, true by default, assignable only inside this assembly.
 */
namespace Galdezo.Config
{
	public class Cache
	{
		private bool persistent = true;

		public bool Persistent
		{
			get
			{
				return persistent;
			}
			internal set
			{
				persistent = value;
			}
		}
	}
}
