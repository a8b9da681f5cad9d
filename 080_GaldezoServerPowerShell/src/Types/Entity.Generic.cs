
/*
 * Adds a read-only typed ID, set once by the constructor, to the entity base.
 */
namespace Galdezo.Server.PowerShell.Types
{
	using API = Galdezo.API.Server.V3;
	public abstract class Entity<TID> : Entity
	{
		private readonly TID _ID;

		public TID ID
		{
			get { return _ID; }
		}

		protected Entity(TID id)
		{
			_ID = id;
		}
	}
}
