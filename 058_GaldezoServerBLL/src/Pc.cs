namespace Galdezo.Server.BLL
{
	/// <summary>
	/// A privilege component: the entity type a role privilege applies to and the access it needs there.
	/// </summary>
	internal sealed class Pc
	{
		internal string Type { get; }

		internal string Access { get; }

		internal Pc(string type, string access)
		{
			Type = type;
			Access = access;
		}
	}
}
