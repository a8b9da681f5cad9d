/*
 * Holds two catalog flags, both assignable only inside this assembly.
 */
namespace Galdezo.Config
{
	public class Catalog
	{
		private bool sidemenu = true;
		/// <summary>
		/// Starts false, unlike SideMenu, which starts true.
		/// </summary>
		private bool enabled;

		public bool SideMenu
		{
			get
			{
				return sidemenu;
			}
			internal set
			{
				sidemenu = value;
			}
		}

		public bool Enabled
		{
			get
			{
				return enabled;
			}
			internal set
			{
				enabled = value;
			}
		}
	}
}
