/*
 * Filter that expands variables in the key path and value name and returns the value's string
 * form. It returns null when the key or value is missing or reading fails.
 */
namespace Galdezo.Deploy.Registry.Filters;

public class RegValue : FilterHandler<RegValue.Data>
{
	public class Data
	{
		public string key;

		public string name;
	}

	public override object Execute(DeployContext context, Filter filter, Data data, VariableSet variables, ExecuteContext executeContext)
	{
		try
		{
			return RegistryHelper.GetValue(variables.Parse(data.key), variables.Parse(data.name))?.ToString();
		}
		catch
		{
			return null;
		}
	}
}
