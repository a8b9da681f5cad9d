namespace Galdezo.Server.Connector
{
	public enum FilterOperator
	{
		Equal,
		NotEqual,
		Contains,
		NotContains,
		StartsWith,
		EndsWith,
		GreaterThan,
		LessThan
	}
}
