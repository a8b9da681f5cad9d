/*
 * Holds a branding name and icon, which only this assembly can assign.
 */
namespace Galdezo.Config
{
	public class Branding
	{
		private string name = a.ce("", 62010);
		/// <summary>
		/// Icon stays null until assigned.
		/// </summary>
		private string icon;

		public string Name
		{
			get
			{
				return name;
			}
			internal set
			{
				name = value;
			}
		}

		public string Icon
		{
			get
			{
				return icon;
			}
			internal set
			{
				icon = value;
			}
		}
	}
}
