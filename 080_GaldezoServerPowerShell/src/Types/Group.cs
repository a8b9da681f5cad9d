using API = Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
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
