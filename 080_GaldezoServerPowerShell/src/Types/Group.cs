
/*
 * Extends the identity wrapper with a description, reading both levels from the same API group
 * object.
 */
namespace Galdezo.Server.PowerShell.Types
{
	using API = Galdezo.API.Server.V3;
	public class Group : Identity
	{
		private readonly API.Group _Group;

		public string Description
		{
			get { return _Group.Description; }
		}

		internal Group(API.Group group) : base(group)
		{
			_Group = group;
		}
	}
}
