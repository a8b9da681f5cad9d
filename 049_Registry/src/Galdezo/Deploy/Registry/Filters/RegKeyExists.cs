/*
 * Filter that expands variables in the configured key path and answers "True" or "False",
 * depending on whether the key can be opened for reading.
 */
using Microsoft.Win32;

namespace Galdezo.Deploy.Registry.Filters;

public class RegKeyExists : FilterHandler<RegKeyExists.Data>
{
	public class Data
	{
		public string key;
	}

	public override object Execute(DeployContext context, Filter filter, Data data, VariableSet variables, ExecuteContext executeContext)
	{
		using RegistryKey registryKey = RegistryHelper.OpenKey(variables.Parse(data.key));
		return (registryKey != null).ToString();
	}
}
