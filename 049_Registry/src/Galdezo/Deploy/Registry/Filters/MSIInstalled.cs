/*
 * Device-level filter that reports whether an uninstall registry entry exists for a product code.
 * It answers with the string "True" or "False", or null when the code does not parse as a GUID. It
 * looks first under the native uninstall key and then under the WOW6432Node view used by 32-bit
 * programs on 64-bit Windows.
 */
using System;
using Microsoft.Win32;

namespace Galdezo.Deploy.Registry.Filters;

public class MSIInstalled : FilterHandler<MSIInstalled.Data>
{
	public class Data
	{
		public string productCode;
	}

	public override FilterContext Context => FilterContext.Device;

	public override object Execute(DeployContext context, Filter filter, Data data, VariableSet variables, ExecuteContext executeContext)
	{
		if (!Guid.TryParse(variables.Parse(data.productCode), out var result))
		{
			return null;
		}
		// The key name is the GUID in its default hyphenated form without braces, followed by
		// "_is1". A code written with braces still resolves to the same key.
		using (RegistryKey registryKey = RegistryHelper.OpenKey("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + result.ToString() + "_is1"))
		{
			if (registryKey != null)
			{
				return true.ToString();
			}
		}
		using RegistryKey wow64Key = RegistryHelper.OpenKey("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432NODE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + result.ToString() + "_is1");
		return (wow64Key != null).ToString();
	}
}
