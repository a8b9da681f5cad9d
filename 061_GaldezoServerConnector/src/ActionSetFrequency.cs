namespace Galdezo.Server.Connector
{
	public enum ActionSetFrequency
	{
		Always,
		OncePerUser,
		OncePerDevice,
		None
	}
}
