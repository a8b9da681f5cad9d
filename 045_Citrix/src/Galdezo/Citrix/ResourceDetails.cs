namespace Galdezo.Citrix
{
	/// <summary>
	/// Level of detail asked for when listing resources (sent as "getRequest").
	/// </summary>
	public enum ResourceDetails
	{
		Default
	}
}
