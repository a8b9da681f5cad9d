
/*
 * Read-only view of an API entity reference that passes the ID, type and name straight through and
 * converts the icon once at construction.
 */
namespace Galdezo.Server.PowerShell.Types
{
	using API = Galdezo.API.Server.V3;
	public class EntityRef
	{
		private readonly API.EntityRef _EntityRef;
		private readonly Content _Icon;

		public System.Guid ID
		{
			get { return _EntityRef.ID; }
		}

		public API.EntityType Type
		{
			get { return _EntityRef.Type; }
		}

		public string Name
		{
			get { return _EntityRef.Name;  }
		}

		public Content Icon
		{
			get { return _Icon; }
		}

		internal EntityRef(API.EntityRef entityRef)
		{
			_EntityRef = entityRef;
			_Icon = Content.fromApi(entityRef.Icon);
		}

		/// <summary>
		/// Returns null for a null reference instead of letting the constructor throw on
		/// entityRef.Icon.
		/// </summary>
		internal static EntityRef FromEntityRef(API.EntityRef entityRef)
		{
			if (entityRef == null)
				return null;
			return new EntityRef(entityRef);
		}
	}
}
