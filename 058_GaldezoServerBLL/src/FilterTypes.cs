namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Types of the filters the business layer creates itself.
	/// </summary>
	public static class FilterTypes
	{
		public const string Device = "device";
	}
}
