namespace Galdezo.Server.Connector
{
	public enum ConnectorDirection
	{
		Pull,
		Push
	}
}
