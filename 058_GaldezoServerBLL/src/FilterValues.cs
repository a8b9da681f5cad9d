namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Values of the filters the business layer creates itself.
	/// </summary>
	public static class FilterValues
	{
		public const string Offline = "offline";
	}
}
